/*
 * Rebuilds a box mesh along a rod between two shapes, or out to the finger while a rod is being
 * drawn, choosing ends from pins, shape centres or the finger. UpdatePlacement, RefreshHeight and
 * RefreshPins all rebuild it. The hinge methods only set the hinged flag. DeleteRod waits one
 * frame and then passes both shapes and the rod type to GearsManager.SetShapesConnectedState.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// A rod between two shapes of a gears design: a base rod (meshing gears, no body), a joining
/// rod (two gears on one axle, drawn pin to pin) or a hinged rod (a gear and a part).
/// </summary>
public class ConnectingRod : MonoBehaviour
{
    public enum ConnectionType
    {
        baseRod,
        joiningRod,
        hingedRod
    }

    public ConnectionType connectionType = ConnectionType.joiningRod;
    public ViewShape viewOne;
    public ViewShape viewTwo;
    public GameObject startPin;
    public GameObject endPin;
    public Vector3 fingerPosition;
    public float thickness = 1f;
    public bool centred;
    public bool hinged;

    public bool Contains(ViewShape a, ViewShape b)
    {
        // Order does not matter: (a, b) and (b, a) both match.
        return (viewOne == a && viewTwo == b) || (viewOne == b && viewTwo == a);
    }

    public bool ContainsSingle(ViewShape v)
    {
        return viewOne == v || viewTwo == v;
    }

    Vector3 End(GameObject pin, ViewShape view, Vector3 fallback)
    {
        // When centred, a shape's centre is used even if it has a pin.
        if (centred && view != null) return view.transform.position;
        // Otherwise the end is the pin, then the shape, then the fallback position.
        return pin != null ? pin.transform.position : view != null ? view.transform.position : fallback;
    }

    // A box from one end to the other (the finger while the rod is being drawn).
    public void RefreshMesh()
    {
        // Base rods never get a mesh.
        if (connectionType == ConnectionType.baseRod) return;
        // With neither viewTwo nor endPin, the far end follows the finger.
        Vector3 a = End(startPin, viewOne, fingerPosition), b = viewTwo == null && endPin == null ? fingerPosition : End(endPin, viewTwo, fingerPosition);
        if (viewOne != null && viewTwo != null)
        {
            // Over both shapes' bounds the start takes the lowest min z. The end takes the highest
            // max z only for a joining rod whose ends share x and y, which makes a straight axle;
            // any other rod keeps the start's z. Ends at (0,0) with min z of -1 and -2 and max z
            // of 3 and 4 give z from -2 to 4, a rod 6 long.
            float z0 = Mathf.Min(viewOne.GetBound(false).min.z, viewTwo.GetBound(false).min.z);
            float z1 = Mathf.Max(viewOne.GetBound(false).max.z, viewTwo.GetBound(false).max.z);
            a.z = z0;
            b.z = connectionType == ConnectionType.joiningRod && (b - a).x == 0 && (b - a).y == 0 ? z1 : z0;
        }
        transform.position = (a + b) / 2f;
        // The mesh's local z runs from a to b. Ends that coincide use identity, since LookRotation
        // needs a non-zero direction.
        transform.rotation = a == b ? Quaternion.identity : Quaternion.LookRotation(b - a);
        // Bits 0, 1 and 2 of i pick the corner's sign on x, y and z. Thickness 1 and ends 6 apart
        // give h 0.5 and l 3, a 1 by 1 by 6 box centred on the midpoint.
        float h = thickness / 2f, l = (b - a).magnitude / 2f;
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -l : l);
        Mesh mesh = new Mesh();
        mesh.name = "Rod";
        mesh.vertices = v;
        // Twelve triangles, two for each of the six faces.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        MeshFilter mf = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        if (GetComponent<BoxCollider>() == null) gameObject.AddComponent<BoxCollider>();
        // The old mesh is destroyed before being replaced, so rebuilds do not pile up meshes.
        if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
        mf.sharedMesh = mesh;
    }

    public void UpdatePlacement(bool centreToCentre)
    {
        // The choice is stored in centred so later rebuilds keep it.
        centred = centreToCentre;
        RefreshMesh();
    }

    public void RefreshHeight()
    {
        RefreshMesh();
    }

    public void RefreshPins()
    {
        RefreshMesh();
    }

    public void AddHingeJoints()
    {
        hinged = true;
    }

    public void RemoveAllConfigJoints(bool keepHinge)
    {
        // Hinged stays true only if it already was and keepHinge is set.
        hinged = keepHinge && hinged;
    }

    public IEnumerator DeleteRod()
    {
        // Waits one frame before GearsManager is told.
        yield return null;
        GearsManager.Instance.SetShapesConnectedState(true, viewOne, viewTwo, false, connectionType);
    }
}
