using UnityEngine;

/// <summary>
/// The displayed rocket's idle flight: it bobs up and down and turns slowly about its axis
/// (DesignDisplay switches it off while the rocket is rebuilt).
/// </summary>
public class rocket_flight : MonoBehaviour
{
    public float bobHeight = 2f;
    public float bobSpeed = 1.5f;
    public float spinSpeed = 20f;
    Vector3 _basePosition;

    void OnEnable()
    {
        _basePosition = transform.localPosition;
    }

    void Update()
    {
        transform.localPosition = _basePosition + Vector3.up * Mathf.Sin(Time.time * bobSpeed) * bobHeight;
        transform.Rotate(0f, spinSpeed * Time.deltaTime, 0f);
    }
}
