using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The colour wheel: the active colour (hue and saturation on the wheel, brightness on the
/// slider), the listeners told when the user picks a colour, and the eyedropper that samples
/// a colour from the design.
/// </summary>
public class ColorPicker : MonoBehaviour
{
    public static ColorPicker Instance;
    public static bool isEyeDropperEnabled;

    public Color activeColor = Color.white;
    public Transform cursor;
    public UIWidget preview;
    public UISlider brightnessSlider;
    public GameObject dropperButton;
    public float wheelRadius = 100f;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    void Awake()
    {
        Instance = this;
    }

    public static Color IntToColor(int rgb)
    {
        return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }

    public static int ColorToInt(Color c)
    {
        Color32 c32 = c;
        return (c32.r << 16) | (c32.g << 8) | c32.b;
    }

    // The cursor sits at the colour's hue (angle) and saturation (distance from the centre).
    public void PointAtActiveColor()
    {
        float h, s, v;
        Color.RGBToHSV(activeColor, out h, out s, out v);
        cursor.localPosition = Quaternion.Euler(0f, 0f, h * 360f) * Vector3.right * s * wheelRadius;
    }

    public void RefreshCursor()
    {
        float h, s, v;
        Color.RGBToHSV(activeColor, out h, out s, out v);
        if (brightnessSlider != null) brightnessSlider.value = v;
        if (preview != null) preview.color = activeColor;
    }

    // A click or drag on the wheel at a point local to it.
    public void OnWheelPoint(Vector2 local)
    {
        float h = Mathf.Repeat(Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg / 360f, 1f);
        float s = Mathf.Clamp01(local.magnitude / wheelRadius);
        SetColor(Color.HSVToRGB(h, s, brightnessSlider != null ? brightnessSlider.value : 1f));
    }

    // NGUI's press and drag on the wheel's collider pick the colour under the pointer.
    void OnPress(bool pressed)
    {
        if (pressed) OnDrag(Vector2.zero);
    }

    void OnDrag(Vector2 delta)
    {
        OnWheelPoint(transform.InverseTransformPoint(UICamera.lastWorldPosition));
    }

    public void OnBrightnessChanged()
    {
        float h, s, v;
        Color.RGBToHSV(activeColor, out h, out s, out v);
        SetColor(Color.HSVToRGB(h, s, brightnessSlider.value));
    }

    public void SetColor(Color c)
    {
        activeColor = c;
        PointAtActiveColor();
        RefreshCursor();
        EventDelegate.Execute(onChange);
    }

    // The shape picker's choice: the current palette button and the selected shapes take it, and the palette is saved.
    public void ApplyToPalette()
    {
        if (!ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf) return;
        Transform button = ReferenceManagerStart.Instance.currentColor;
        button.GetComponent<Renderer>().material.color = activeColor;
        ShapeManager.Instance.SetMaker3DColor(activeColor, button.GetComponent<PaletteColor>());
        ShapeManager.Instance.SaveLocalColour();
    }

    public static void EnableOrDisableDropper(bool enable)
    {
        isEyeDropperEnabled = enable;
        if (Instance != null && Instance.dropperButton != null) Instance.dropperButton.SetActive(!enable);
    }

    // The colour of the shape under the pointer becomes the active colour, and the dropper is put away.
    public static IEnumerator GetColorSample(Vector2 position)
    {
        yield return new WaitForEndOfFrame();
        RaycastHit hit;
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        if (cam != null && Physics.Raycast(cam.ScreenPointToRay(position), out hit) && hit.collider.GetComponentInParent<Renderer>() != null && Instance != null)
        {
            Instance.SetColor(hit.collider.GetComponentInParent<Renderer>().material.color);
        }
        EnableOrDisableDropper(false);
    }
}
