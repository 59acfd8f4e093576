using UnityEngine;

/// <summary>
/// The photo editor popup: the photo is dragged and pinched within a square frame; accepting
/// crops the framed part and adds it to the selected design as its photo. It is open while
/// enabled (Instance is null otherwise).
/// </summary>
public class ImageEditor : MonoBehaviour
{
    public static ImageEditor Instance;

    public UITexture photo;
    public int outputSize = 512, thumbnailSize = 128;
    public float minZoom = 1f, maxZoom = 4f;

    Texture2D _texture;
    Vector2 _offset;
    float _zoom = 1f;
    Rect _rect = new Rect(0f, 0f, 1f, 1f);

    void Awake()
    {
        Instance = this;
        if (_texture == null && transform.parent == null) gameObject.SetActive(false);
    }

    void OnEnable()
    {
        Instance = this;
    }

    void OnDisable()
    {
        if (Instance == this) Instance = null;
    }

    public void SetTexture(Texture2D texture)
    {
        _texture = texture;
        _offset = Vector2.zero;
        _zoom = 1f;
        gameObject.SetActive(true);
        Refresh();
    }

    // The frame shows a square of the photo: 1/zoom of its shorter side, moved by the offset (in UV).
    void Refresh()
    {
        if (_texture == null) return;
        float side = Mathf.Min(_texture.width, _texture.height) / _zoom;
        Vector2 size = new Vector2(side / _texture.width, side / _texture.height);
        _offset = new Vector2(Mathf.Clamp(_offset.x, 0f, 1f - size.x), Mathf.Clamp(_offset.y, 0f, 1f - size.y));
        _rect = new Rect(_offset.x, _offset.y, size.x, size.y);
        if (photo == null) return;
        photo.mainTexture = _texture;
        photo.uvRect = _rect;
    }

    public void OnBackgroundDragged(GameObject go, Vector2 delta)
    {
        if (_texture == null) return;
        _offset -= new Vector2(delta.x / Screen.width, delta.y / Screen.height) / _zoom;
        Refresh();
    }

    public void OnPinchOccurred(float amount, bool zoomAtCentre)
    {
        _zoom = Mathf.Clamp(_zoom * (1f + amount * 0.01f), minZoom, maxZoom);
        Refresh();
    }

    public void OnAcceptButtonClicked(GameObject go)
    {
        DesignInfo design = DesignManager.Instance.selectedDesign;
        if (_texture != null && design != null)
            SocialManager.Instance.AddDesignPhoto(design.globalUID, Crop(outputSize).EncodeToJPG(), Crop(thumbnailSize).EncodeToJPG(), HandleSocialEvents.Instance.gameObject);
        OnCancelButtonClicked(go);
    }

    Texture2D Crop(int size)
    {
        Rect r = _rect;
        Texture2D result = new Texture2D(size, size, TextureFormat.RGB24, false);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
                result.SetPixel(x, y, _texture.GetPixelBilinear(r.x + r.width * (x + 0.5f) / size, r.y + r.height * (y + 0.5f) / size));
        }
        result.Apply();
        return result;
    }

    public void OnCancelButtonClicked(GameObject go)
    {
        _texture = null;
        gameObject.SetActive(false);
    }
}
