using UnityEngine;

/// <summary>
/// Scene references of the splash scene (cameras, hero, editor elements) that other classes reach
/// through Instance. The scene fills the fields.
/// </summary>
public class ReferenceManagerSplash : MonoBehaviour
{
    public static ReferenceManagerSplash Instance;

    public Camera editorShapesCamera;
    public Camera home3DSceneCamera;
    public Camera popupsCamera;
    public Camera loginScreenCamera;
    public Camera designBoundsCamera;
    public Camera manipulationControlsCamera;
    public Hero editorHero;
    public GameObject cameraCubeController;
    public GradientBackground home3DSceneBackground;
    public RenderHeads.Media.AVProMovieCapture.CaptureBase movieBase;
    public MicInput micInput;
    public Transform heroSpawnTransform;
    public GameObject logoPlane;
    public Transform editorBottomRight;
    public Transform fullScreenBottomRight;
    public GameObject poweredBySprite;
    public UILabel editorShieldLabel;
    public UISprite editorShieldSprite;
    public GameObject inEditorElements;

    void Awake()
    {
        Instance = this;
    }
}
