using System;
using UnityEngine;

/// <summary>
/// A test bot step on a UI object: the finger moves to the object and clicks it. The controller
/// runs the active task of highest priority.
/// </summary>
public class AutotestTask : MonoBehaviour
{
    public int priority;

    public virtual void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        if (logger != null) logger.Log("click " + name);
        AutotestController.Instance.MoveFingerPointerToPosition(transform.position, () =>
        {
            gameObject.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
            completion();
        });
    }
}
