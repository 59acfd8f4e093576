/*
 * Holds editor-scene references that other classes read through the static Instance, which Awake
 * sets. Awake also takes the doodler painter from DoodlerIO when one exists. Start gives the
 * splash scene's editor camera a CameraOrbit aimed at cameraOrbitTargetPlatform, plus a
 * TweenTransform.
 */
using UnityEngine;

/// <summary>
/// Scene references of the editor: platform, lighting and the per-module root objects.
/// </summary>
public class ReferenceManagerEditor : MonoBehaviour
{
    public static ReferenceManagerEditor Instance;

    public Renderer platformBaseRenderer;
    public GameObject platformRoot;
    public GameObject platformObject;
    public GameObject simplePlatformObject;
    public Light platformLight;
    public GameObject directionalLighting;
    public GameObject[] baseBoundsBars;
    public GameObject avatarObject;
    public GameObject voxelObject;
    public GameObject doodlerObject;
    public PaintCurveMeshComponent doodlerPainter;
    public Collider hitboxCollider;
    public Transform cameraOrbitTargetPlatform;

    void Awake()
    {
        Instance = this;
        // The order of Awake calls across objects is not fixed, so this works only if DoodlerIO
        // has already set its Instance; otherwise the field keeps its serialized value.
        if (DoodlerIO.Instance != null) doodlerPainter = DoodlerIO.Instance.painter;
    }

    void Start()
    {
        Camera cam = ReferenceManagerSplash.Instance != null ? ReferenceManagerSplash.Instance.editorShapesCamera : null;
        // Because of this check, a later Start does not add a second pair of components to the
        // same camera.
        if (cam != null && cam.GetComponent<CameraOrbit>() == null)
        {
            cam.gameObject.AddComponent<CameraOrbit>().target = cameraOrbitTargetPlatform;
            cam.gameObject.AddComponent<TweenTransform>();
        }
    }
}
