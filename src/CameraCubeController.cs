using UnityEngine;

/// <summary>
/// The view cube: a click on a face turns the editor camera to look at that face, a drag
/// orbits the camera, and the cube turns with the camera.
/// </summary>
public class CameraCubeController : MonoBehaviour
{
    public static CameraCubeController Instance;

    public Transform cube;

    static readonly string[] faces = { "front", "back", "left", "right", "top", "bottom" };
    static readonly Vector2[] angles = { new Vector2(0f, 0f), new Vector2(180f, 0f), new Vector2(90f, 0f), new Vector2(-90f, 0f), new Vector2(0f, 89f), new Vector2(0f, -89f) };

    void Awake()
    {
        Instance = this;
    }

    CameraOrbit Orbit
    {
        get { return ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>(); }
    }

    public void MouseClick(string faceName)
    {
        string lower = faceName.ToLowerInvariant();
        for (int i = 0; i < faces.Length; i++)
        {
            if (!lower.Contains(faces[i])) continue;
            Orbit.SetAngles(angles[i].x, angles[i].y);
            FollowCamera();
            return;
        }
    }

    public void MouseDrag(Vector2 delta)
    {
        Orbit.DoOrbit(delta);
        FollowCamera();
    }

    void FollowCamera()
    {
        if (cube != null) cube.rotation = Quaternion.Inverse(ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation);
    }
}
