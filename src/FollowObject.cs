using UnityEngine;

/// <summary>
/// Keeps this object on its target's position and rotation every frame.
/// </summary>
public class FollowObject : MonoBehaviour
{
    public GameObject target;

    void LateUpdate()
    {
        if (target == null) return;
        transform.position = target.transform.position;
        transform.rotation = target.transform.rotation;
    }
}
