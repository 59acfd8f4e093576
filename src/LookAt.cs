using UnityEngine;

/// <summary>
/// Turns a character in the hub world to face a point on its own level while looking is on.
/// </summary>
public class LookAt : MonoBehaviour
{
    public bool looking;
    public Vector3 lookAtTargetPosition;
    public float turnSpeed = 5f;

    void Update()
    {
        if (!looking)
        {
            return;
        }
        Vector3 direction = lookAtTargetPosition - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Mathf.Clamp01(turnSpeed * Time.deltaTime));
        }
    }
}
