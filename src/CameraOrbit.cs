using UnityEngine;

/// <summary>
/// Orbits a camera around its target: yaw and pitch (pitch kept within the limits), distance,
/// and a pan shift of the pivot; a default view can be stored and returned to.
/// </summary>
public class CameraOrbit : MonoBehaviour
{
    public Transform target;
    public float distance = 10f;
    public float minDistance = 0.5f, maxDistance = 500f;
    public float xSpeed = 12f, ySpeed = 12f;
    public float yMinLimit = -89f, yMaxLimit = 89f;
    public Vector3 totalPositionShift;

    float _x, _y;
    float _defaultX, _defaultY, _defaultDistance;
    Vector3 _defaultShift;

    void Awake()
    {
        if (target == null)
        {
            target = new GameObject(name + " Target").transform;
            target.position = transform.position + transform.forward * distance;
        }
        UpdateInternalValues();
        UpdateDefaultPosition();
    }

    Vector3 Pivot
    {
        get { return target.position + totalPositionShift; }
    }

    // Reads angles and distance back from where the camera is now.
    public void UpdateInternalValues()
    {
        Vector3 angles = transform.eulerAngles;
        _x = angles.y;
        _y = Mathf.DeltaAngle(0f, angles.x);
        float d = (Pivot - transform.position).magnitude;
        if (d > 0.0001f) distance = d;
    }

    public void UpdateExternalValues()
    {
        _y = Mathf.Clamp(_y, yMinLimit, yMaxLimit);
        distance = Mathf.Clamp(distance, minDistance, maxDistance);
        Quaternion rotation = Quaternion.Euler(_y, _x, 0f);
        transform.rotation = rotation;
        transform.position = Pivot + rotation * new Vector3(0f, 0f, -distance);
    }

    public void DoOrbit(Vector2 delta)
    {
        _x += delta.x * xSpeed * 0.02f;
        _y -= delta.y * ySpeed * 0.02f;
        UpdateExternalValues();
    }

    // The content follows the finger, so the pivot moves against the shift.
    public void DoPan(Vector3 positionShift)
    {
        totalPositionShift -= positionShift;
        UpdateExternalValues();
    }

    public void DoZoom(float amount)
    {
        distance *= Mathf.Clamp(1f - amount, 0.1f, 10f);
        UpdateExternalValues();
    }

    public void SetTargetPosition(Vector3 position, float newDistance, TweenTransform tween = null)
    {
        if (tween != null) tween.enabled = false;
        totalPositionShift = position - target.position;
        distance = newDistance;
        UpdateExternalValues();
    }

    public void SetAngles(float yaw, float pitch)
    {
        _x = yaw;
        _y = pitch;
        UpdateExternalValues();
    }

    public void UpdateDefaultPosition()
    {
        _defaultX = _x;
        _defaultY = _y;
        _defaultDistance = distance;
        _defaultShift = totalPositionShift;
    }

    public void ResetView(TweenTransform tween)
    {
        if (tween != null) tween.enabled = false;
        _x = _defaultX;
        _y = _defaultY;
        distance = _defaultDistance;
        totalPositionShift = _defaultShift;
        UpdateExternalValues();
    }

    public void BirdsEyeView(TweenTransform tween)
    {
        if (tween != null) tween.enabled = false;
        _x = 0f;
        _y = yMaxLimit;
        totalPositionShift = Vector3.zero;
        UpdateExternalValues();
    }

    // The platform's bound bars show only while the camera is above the platform.
    public void HandleDesignBoundsVisibilty()
    {
        if (ReferenceManagerEditor.Instance == null || ReferenceManagerEditor.Instance.baseBoundsBars == null) return;
        bool above = Vector3.Dot(transform.position - target.position, target.up) > 0f;
        foreach (GameObject bar in ReferenceManagerEditor.Instance.baseBoundsBars)
        {
            if (bar != null) bar.SetActive(above);
        }
    }
}
