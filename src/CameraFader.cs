/*
 * Runs one camera zoom at a time as a coroutine, easing position and orthographic size linearly
 * over the given seconds.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Moves an orthographic camera to a target while its size goes from one value to another.
/// </summary>
public class CameraFader : MonoBehaviour
{
    public static CameraFader Instance;

    void Awake()
    {
        Instance = this;
    }

    public void ZoomCamera(Camera cam, Transform target, float time, float fromSize, float toSize)
    {
        ZoomCamera(cam, target.position, time, fromSize, toSize);
    }

    public void ZoomCamera(Camera cam, Vector3 target, float time, float fromSize, float toSize)
    {
        // A new zoom cancels any running one on this component.
        StopAllCoroutines();
        StartCoroutine(Zoom(cam, target, time, fromSize, toSize));
    }

    IEnumerator Zoom(Camera cam, Vector3 target, float time, float fromSize, float toSize)
    {
        Vector3 start = cam.transform.position;
        // Keeps the camera's depth; only x and y move.
        target.z = start.z;
        for (float t = 0f; t < time; t += Time.deltaTime)
        {
            float k = t / time;
            cam.transform.position = Vector3.Lerp(start, target, k);
            cam.orthographicSize = Mathf.Lerp(fromSize, toSize, k);
            yield return null;
        }
        // The loop ends with k below 1, so the end is set exactly; a time of zero or less jumps
        // straight there.
        cam.transform.position = target;
        cam.orthographicSize = toSize;
    }
}
