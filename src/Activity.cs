/*
 * One recorded user action, built by one of three constructors: typed text (usedInput set), a
 * touch inside a module, or a touch that presses or releases. Every form keeps the game screen
 * size and the time; fields a constructor doesn't set keep their defaults, so moduleNum stays -1
 * outside the module form.
 */
using UnityEngine;

public class Activity
{
    public Vector2 gameScreenSize;
    public Vector2 localTouchPos;
    public Vector2 touchPos;
    public string input;
    public bool usedInput;
    public int moduleNum = -1;
    public float time;
    public bool pressed;
    public bool unpressed;

    public Activity(Vector2 gameScreenSize, string input, float time)
    {
        this.gameScreenSize = gameScreenSize;
        this.input = input;
        this.time = time;
        usedInput = true;
    }

    public Activity(Vector2 gameScreenSize, Vector2 localTouchPos, Vector2 touchPos, int moduleNum, float time)
    {
        this.gameScreenSize = gameScreenSize;
        this.localTouchPos = localTouchPos;
        this.touchPos = touchPos;
        this.moduleNum = moduleNum;
        this.time = time;
    }

    public Activity(Vector2 gameScreenSize, Vector2 localTouchPos, Vector2 touchPos, float time, bool pressed, bool unpressed)
    {
        this.gameScreenSize = gameScreenSize;
        this.localTouchPos = localTouchPos;
        this.touchPos = touchPos;
        this.time = time;
        this.pressed = pressed;
        this.unpressed = unpressed;
    }
}
