// Stand-in for Gear Factory's GFGear: gear contact, alignment and pin state (the app's own members, e.g. view, go in a partial of its own).
using System.Collections.Generic;
using UnityEngine;

public partial class GFGear : MonoBehaviour
{
    public bool CCW;
    public int toothCountBeforeMove = -1;
    public GameObject pin;
    public Vector3 pinBase;
    public Vector3 pinTop;
    public Vector3 pinGearSize;

    public GFGearGen gearGen
    {
        get { return GetComponent<GFGearGen>(); }
    }

    public float OuterRadius
    {
        get { return gearGen == null ? 0f : (gearGen.radius + gearGen.tipLength) * transform.lossyScale.x; }
    }

    // Gears on one axle (the same x and y) turn together, they don't mesh.
    public bool isTouching(GFGear other)
    {
        if (other == null || other == this) return false;
        Vector3 d = other.transform.position - transform.position;
        return (Mathf.Abs(d.x) >= 0.01f || Mathf.Abs(d.y) >= 0.01f) && d.magnitude < OuterRadius + other.OuterRadius;
    }

    public List<GFGear> GetTouchingGears()
    {
        List<GFGear> list = new List<GFGear>();
        foreach (GFGear g in FindObjectsOfType<GFGear>())
        {
            if (isTouching(g))
            {
                list.Add(g);
            }
        }
        return list;
    }

    public void MatchRotation(GFGear other)
    {
        transform.rotation = other.transform.rotation;
    }

    public void SetPinReferences()
    {
        Transform t = transform.Find("pin") ?? transform.Find("Pin");
        pin = t != null ? t.gameObject : null;
    }

    public void UpdatePinDimensions(Vector3 basePosition, Vector3 topPosition, Vector3 gearSize)
    {
        pinBase = basePosition;
        pinTop = topPosition;
        pinGearSize = gearSize;
        if (pin != null)
        {
            pin.transform.localPosition = basePosition;
        }
    }
}
