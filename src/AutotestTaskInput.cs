using System;
using UnityEngine;

/// <summary>
/// A test bot step that types one of its texts into an input and submits it.
/// </summary>
public class AutotestTaskInput : AutotestTask
{
    public UIInput input;
    public string[] texts = { "test" };

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        UIInput target = input != null ? input : GetComponent<UIInput>();
        string text = texts[UnityEngine.Random.Range(0, texts.Length)];
        if (logger != null) logger.Log("input " + name + ": " + text);
        AutotestController.Instance.MoveFingerPointerToPosition(target.transform.position, () =>
        {
            target.value = text;
            target.Submit();
            completion();
        });
    }
}
