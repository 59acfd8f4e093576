/*
 * Drives an on-device test bot in one of two modes, chosen once at startup: replaying a recorded
 * activity log from persistent data, or repeatedly running the highest-priority AutotestTask in
 * the scene. Live testing loops in a coroutine that waits for each task's completion callback and
 * periodically re-rolls SocialManager's simulated offline state. Replay first parses the whole log
 * into Activity entries. It then plays them one at a time through DoSimulateTask, which animates
 * an instantiated finger pointer and injects text input or touches. Pausing stops the live loop
 * and freezes any finger movement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Random = UnityEngine.Random;

public class AutotestController : MonoBehaviour {
    public GameObject testControlsRoot;
    public GameObject testControlsButtonsRoot;
    public GameObject fingerPrefab;
    /// <summary>
    /// When false, InitialiseTestbot returns without doing anything.
    /// </summary>
    public bool testingEnabled = true;
    /// <summary>
    /// Extra seconds added per replayed line: the nth line, counting from 0, has its recorded time
    /// shifted by n times this value, which lengthens every gap between moves by this amount.
    /// </summary>
    public float delayInReplayer = 1.0f;
    /// <summary>
    /// Seconds the live loop waits before each attempt to pick and run a task.
    /// </summary>
    public float timeBetweenClicks = 1.0f;
    /// <summary>
    /// Duration of each finger move; during replay it is rewritten before every step to the time
    /// gap between consecutive activities.
    /// </summary>
    public float fingerPointerMoveTime = 1.0f;
    private Transform _fingerPointer;
    private Animator _fingerAnim;
    public AutotestTaskLogin loginTestTask;
    public AutotestTaskInput autotestTaskInput;
    /// <summary>
    /// While true the live loop skips running tasks but still counts down towards connection
    /// changes.
    /// </summary>
    public bool creatingUser = false;
    private bool _initialised = false;
    private bool _testing = false;
    private bool _replaying = false;
    /// <summary>
    /// Set by PauseAutotests; it stops finger movement and suppresses the move's completion
    /// callback.
    /// </summary>
    private bool _pause = false;
    public AutotestLogger logger = null;
    /// <summary>
    /// Parsed replay queue; the head entry is the one DoSimulateTask plays, and it is removed only
    /// after it completes.
    /// </summary>
    List<Activity> _activities = new List<Activity>();
    /// <summary>
    /// Loop passes left before the simulated connection state is re-rolled; it starts at 100 and is
    /// reset to between 100 and 200.
    /// </summary>
    private int stepsUntilConnectionChange = 100;
    public static AutotestController Instance { get; private set; }

    void Awake() {
        // The static accessor points to whichever instance ran Awake most recently.
        Instance = this;
    }

    public void InitialiseTestbot() {
        // Runs once. An activity log left in persistent data is replayed; otherwise the live test
        // loop starts.
        if (_initialised || !testingEnabled) return;
        _initialised = true;
        // The mere presence of the log file selects replay mode; its contents are read later in
        // DoActivityLog.
        _replaying = File.Exists(Application.persistentDataPath + "/activity_log.txt");
        Debug.Log("initialising testbot as " + (_replaying ? "replay bot!" : "test bot"));
        _fingerPointer = Instantiate(fingerPrefab, testControlsRoot.transform).transform;
        _fingerAnim = _fingerPointer.GetComponent<Animator>();
        if (_replaying) {
            // Both coroutines are started by name, which is what lets PauseAutotests stop
            // DoAutotesting with StopCoroutine by name.
            StartCoroutine("DoActivityLog");
        } else {
            _testing = true;
            StartCoroutine("DoAutotesting");
        }
    }

    IEnumerator DoAutotesting() {
        while (true) {
            Application.runInBackground = true;
            yield return new WaitForSeconds(timeBetweenClicks);
            // Tasks are skipped while a user is being created or while SocialManager reports a
            // login or logout in progress.
            if (!creatingUser && !SocialManager.Instance.m_bLoggingInOutInProgress) {
                var tests = FindObjectsOfType<AutotestTask>();
                if (tests.Length > 0) {
                    // Highest priority wins; OrderByDescending is stable, so among equal
                    // priorities the first one returned by FindObjectsOfType is chosen.
                    var task = tests.OrderByDescending(item => item.priority).First();
                    var waitingOnTask = true;
                    task.DoAutotestTask(() => { waitingOnTask = false; }, logger);
                    // Yields frame by frame until the task invokes its callback, so only one task
                    // runs at a time.
                    while (waitingOnTask) {
                        yield return null;
                    }
                }
            }
            // The countdown runs once per loop pass, whether or not a task ran.
            if (stepsUntilConnectionChange <= 0) {
                // The float draw cast to int gives 0 to 4 (5 only at the inclusive upper bound); 0
                // to 3 select both-fail simulation at 100, 90, 50 or 10 percent, and anything else
                // turns simulation off.
                int rnd = (int)Random.Range(0f, 5f);
                if (rnd == 0) {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 100;
                } else if (rnd == 1) {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 90;
                } else if (rnd == 2) {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 50;
                } else if (rnd == 3) {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.BothFail;
                    SocialManager.Instance.simulatedOfflineFailChance = 10;
                } else {
                    SocialManager.Instance.simulatedOfflineType = SimluatedOfflineType.None;
                    SocialManager.Instance.simulatedOfflineFailChance = 0;
                }
                // The next change comes after 100 to 200 further passes; a draw of 42.7, for
                // example, gives 142.
                stepsUntilConnectionChange = 100 + (int)Random.Range(0f, 100f);
                Debug.Log("Okay. Your new connection state is: " + SocialManager.Instance.simulatedOfflineType + " with chance: " + SocialManager.Instance.simulatedOfflineFailChance + " for the next: " + stepsUntilConnectionChange);
            } else {
                stepsUntilConnectionChange--;
            }
        }
    }

    IEnumerator DoActivityLog() {
        int count = 0;
        // Each line starts with the recorded screen size as W:H, followed by comma-separated
        // fields in one of the three layouts checked below. A field that fails to parse throws,
        // which ends the coroutine before anything plays.
        var reader = new StreamReader(Application.persistentDataPath + "/activity_log.txt");
        while (!reader.EndOfStream) {
            var line = reader.ReadLine();
            // Only lines that are exactly empty are skipped.
            if (line == string.Empty) {
                continue;
            }
            var lineSplit = Regex.Split(line, ",");
            var gameScreenStringSplit = lineSplit[0].Split(':');
            var gameScreenXString = gameScreenStringSplit[0];
            var gameScreenYString = gameScreenStringSplit[1];
            var gameScreenSize = new Vector2(float.Parse(gameScreenXString), float.Parse(gameScreenYString));

            Activity activity = null;
            // Text entry layout is input:<text>,<time>, where everything after the first colon is
            // the text.
            if (lineSplit[1].StartsWith("input:")) {
                var input = lineSplit[1].Substring(lineSplit[1].IndexOf(':') + 1);
                var time = float.Parse(lineSplit[2]);
                // For example, the third line (count 2) recorded at 0.5 s with delayInReplayer 1
                // becomes 2.5 s.
                time += count * delayInReplayer;
                activity = new Activity(gameScreenSize, input, time);
            } else if (lineSplit[1].StartsWith("module:")) {
                // Module press layout is module:<n>,<x>:<y>,<time>; the touch is converted the
                // same way as a plain touch, but DoSimulateTask injects no touch for it.
                var module = int.Parse(lineSplit[1].Substring(lineSplit[1].IndexOf(':') + 1));
                var touchStringSplit = lineSplit[2].Split(':');
                var xString = touchStringSplit[0];
                var yString = touchStringSplit[1];
                var touchPos = new Vector2(float.Parse(xString), float.Parse(yString));
                // Converts the recorded screen point to an offset from the recorded screen's
                // centre, scaled by 768 over the current screen height. For example, a 1024:768
                // recording with a touch at 612:384 on a 1536-high screen gives (100,0) times 0.5,
                // that is (50,0).
                var unit = 768.0f / Screen.height;
                var halfWidth = -(gameScreenSize.x / 2.0f);
                var halfHeight = -(gameScreenSize.y / 2.0f);
                var unscaledLocalPos = new Vector2(halfWidth + float.Parse(xString), halfHeight + float.Parse(yString));
                unscaledLocalPos *= unit;
                var time = float.Parse(lineSplit[3]);
                time += count * delayInReplayer;
                activity = new Activity(gameScreenSize, unscaledLocalPos, touchPos, module, time);
            } else {
                // Plain touch layout is <x>:<y>,<time>,<pressed>,<unpressed>, with both flags read
                // by bool.Parse.
                var touchStringSplit = lineSplit[1].Split(':');
                var xString = touchStringSplit[0];
                var yString = touchStringSplit[1];
                var touchPos = new Vector2(float.Parse(xString), float.Parse(yString));
                var unit = 768.0f / Screen.height;
                var halfWidth = -(gameScreenSize.x / 2.0f);
                var halfHeight = -(gameScreenSize.y / 2.0f);
                var unscaledLocalPos = new Vector2(halfWidth + float.Parse(xString), halfHeight + float.Parse(yString));
                unscaledLocalPos *= unit;
                var time = float.Parse(lineSplit[2]);
                time += count * delayInReplayer;
                var pressed = bool.Parse(lineSplit[3]);
                var unpressed = bool.Parse(lineSplit[4]);
                activity = new Activity(gameScreenSize, unscaledLocalPos, touchPos, time, pressed, unpressed);
            }
            _activities.Add(activity);
            count++;
        }
        reader.Close();
        _replaying = true;
        // The first move takes one second; later moves take the gap between activity times.
        fingerPointerMoveTime = 1.0f;
        // Activities play strictly in sequence: the next one starts only after the current one's
        // completion callback.
        while (_activities.Count > 0) {
            var currActivity = _activities[0];
            var waitingOnTask = true;
            DoSimulateTask(() => { waitingOnTask = false; });
            while (waitingOnTask) {
                yield return null;
            }
            // Set before the head is removed, from the next entry's time minus the current one's.
            // Times 2.5 and 4.0 give a 1.5 s move, and after the last entry the value becomes 0.
            fingerPointerMoveTime = (_activities.Count > 1) ? (_activities[1].time - currActivity.time) : 0.0f;
            _activities.RemoveAt(0);
        }
        _replaying = false;
    }

    public void DoSimulateTask(Action completion) {
        // Requires a non-empty queue; it always plays the head entry and leaves removal to the
        // caller.
        var activity = _activities[0];
        if (activity.usedInput) {
            // Text input waits out the move time without moving the pointer, then writes the text
            // into the selected UIInput and submits it. With no selection, only the callback runs.
            WaitTime(fingerPointerMoveTime, () => {
                if (UIInput.selection != null) {
                    UIInput.selection.value = activity.input;
                    UIInput.selection.Submit();
                    if ((bool)UIInput.selection) {
                        UIInput.selection.HideTouchScreenKeyboard();
                    }
                }
                completion.Invoke();
            });
        } else if (activity.moduleNum != -1) {
            MoveFingerPointerToPosition(activity.localTouchPos, () => {
                _fingerAnim.enabled = true;
                _fingerAnim.Play("press");
                completion.Invoke();
            });
        } else {
            MoveFingerPointerToPosition(activity.localTouchPos, () => {
                // A press injects a touch-down into the popups camera and a mouse-down into
                // DesktopInputManager at the recorded screen position, then shows the pointer's
                // second child. A release does the reverse. With neither flag set, only the move
                // happens.
                if (activity.pressed) {
                    ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>().SimulateTouchOnScreen(activity.touchPos, true, false);
                    DesktopInputManager.Instance.OnMouse1Down(activity.touchPos, 0);
                    _fingerAnim.enabled = false;
                    _fingerPointer.GetChild(0).gameObject.SetActive(false);
                    _fingerPointer.GetChild(1).gameObject.SetActive(true);
                } else if (activity.unpressed) {
                    ReferenceManagerSplash.Instance.popupsCamera.GetComponent<UICamera>().SimulateTouchOnScreen(activity.touchPos, false, true);
                    DesktopInputManager.Instance.OnMouse1Up(activity.touchPos, 0);
                    _fingerAnim.enabled = false;
                    _fingerPointer.GetChild(0).gameObject.SetActive(true);
                    _fingerPointer.GetChild(1).gameObject.SetActive(false);
                }
                completion.Invoke();
            });
        }   
    }

    public void WaitTime(float delay, Action completion) {
        StartCoroutine(DoWaitTime(delay, completion));
    }

    IEnumerator DoWaitTime(float delay, Action completion) {
        yield return new WaitForSeconds(delay);
        completion.Invoke();
    }

    public void MoveFingerPointerToPosition(Vector3 toPosition, Action completion) {
        StartCoroutine(DoMoveFinger(toPosition, completion));
    }

    IEnumerator DoMoveFinger(Vector3 toPosition, Action completion) {
        // Live testing moves in world space and replay in the pointer's local space; replay
        // targets are local positions such as localTouchPos.
        var fromPosition = _testing ? _fingerPointer.position : _fingerPointer.localPosition;
        var startTime = Time.time;
        // With a move time of 0 the loop body never runs, so the division never sees zero. In
        // replay the pointer then stays where it was, since only live testing snaps it to the
        // target afterwards.
        while (Time.time - startTime < fingerPointerMoveTime && !_pause) {
            if (_testing) {
                _fingerPointer.position = Vector3.Lerp(fromPosition, toPosition, (Time.time - startTime) / fingerPointerMoveTime);
            } else if (_replaying) {
                _fingerPointer.localPosition = Vector3.Lerp(fromPosition, toPosition, (Time.time - startTime) / fingerPointerMoveTime);
            }
            yield return null;
        }
        // While paused the completion is not invoked, so a caller polling for it keeps waiting.
        if (!_pause) {
            if (_testing) {
                _fingerPointer.position = toPosition;
                _fingerAnim.Play("press");
            }
            completion.Invoke();
        }
    }

    public void PauseAutotests() {
        // Only the live loop is stopped; a running replay keeps going, but its finger moves stop
        // completing while _pause is set.
        StopCoroutine("DoAutotesting");
        _pause = true;
    }

    public void PlayAutotests() {
        _pause = false;
        StartCoroutine("DoAutotesting");
    }

    public void CreatedTestbot() {
        PlayerPrefs.SetString("TestBotName", SocialManager.Instance.m_sUsername);
        // The name is saved to PlayerPrefs before the login task's coroutine starts.
        StartCoroutine(loginTestTask.CreatedTestbot());
    }

    public void SaveActivityLog() {
    }

    public void RemoveActivityLogAndRestart() {
        // Once the log is deleted, File.Exists in a later InitialiseTestbot is false, so that run
        // starts live testing instead of replay.
        PauseAutotests();
        File.Delete(Application.persistentDataPath + "/activity_log.txt");
    }
}
