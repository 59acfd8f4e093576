using UnityEngine;

/// <summary>
/// The 3D skateboard view: pinching zooms the camera to the board, panning turns the board.
/// The deck's texture receives the design.
/// </summary>
public class SkateboardTouchActions : MonoBehaviour
{
    public static SkateboardTouchActions Instance;

    [SerializeField] MeshRenderer _deckRenderer;
    public Transform board;
    public Camera boardCamera;
    public int deckTextureSize = 1280;
    public float minDistance = 2f, maxDistance = 20f, degreesPerPixel = 0.3f;

    void Awake()
    {
        Instance = this;
        if (board == null) board = _deckRenderer.transform;
    }

    // The deck's texture is made when first asked for, big enough for the design placed on it.
    public MeshRenderer deckRenderer
    {
        get
        {
            if (_deckRenderer.material.mainTexture as Texture2D == null) _deckRenderer.material.mainTexture = new Texture2D(deckTextureSize, deckTextureSize);
            return _deckRenderer;
        }
    }

    public void OnPinchOccurred(float amount, bool atCentre)
    {
        if (boardCamera == null) return;
        Vector3 toBoard = board.position - boardCamera.transform.position;
        float distance = Mathf.Clamp(toBoard.magnitude * (1f - amount * 0.001f), minDistance, maxDistance);
        boardCamera.transform.position = board.position - toBoard.normalized * distance;
    }

    public void OnPanAroundOccurred(Vector3 positionShift)
    {
        board.Rotate(Vector3.up, -positionShift.x * degreesPerPixel, Space.World);
        board.Rotate(Vector3.right, positionShift.y * degreesPerPixel, Space.World);
    }
}
