/*
 * Shows the selection's width, height and depth in three input fields and applies a size typed
 * into any of them. Awake reads the unit preference and registers a submit callback on each field.
 * UpdateNow hides the fields unless the manager is enabled and something is selected, and
 * otherwise formats ShapeManager's current selection bounds. OnSizeTyped parses the typed text and
 * converts inches to millimetres. It then records an undo step, extrudes for depth or scales for
 * width and height, recalculates the bounds and redraws the fields.
 */
using System.Globalization;
using UnityEngine;

/// <summary>
/// The size read-outs of the selection (width, height, depth; 1 unit is 1 mm, shown in inches
/// when imperial units are on) and the sizes typed into them.
/// </summary>
public class DimensionsManager : MonoBehaviour
{
    public static DimensionsManager Instance;

    public UIInput widthInput;
    public UIInput heightInput;
    public UIInput depthInput;
    public bool _enabled;
    public bool usingImperialSystem;
    public float inchToMM = 25.4f;
    public float mmToInch = 1f / 25.4f;

    void Awake()
    {
        Instance = this;
        // A missing preference reads as 0, so metric is the default until the preference is set to
        // 1.
        usingImperialSystem = PlayerPrefs.GetInt("UseImperialUnits", 0) == 1;
        // OnSizeTyped passes the field's name to ScaleShape, so these names are what ScaleShape
        // receives for width and height.
        widthInput.name = "DimensionLabelWidth";
        heightInput.name = "DimensionLabelHeight";
        depthInput.name = "DimensionLabelDepth";
        EventDelegate.Add(widthInput.onSubmit, () => OnSizeTyped(widthInput));
        EventDelegate.Add(heightInput.onSubmit, () => OnSizeTyped(heightInput));
        EventDelegate.Add(depthInput.onSubmit, () => OnSizeTyped(depthInput));
    }

    public void SetAllActive(bool active)
    {
        widthInput.gameObject.SetActive(active);
        heightInput.gameObject.SetActive(active);
        depthInput.gameObject.SetActive(active);
    }

    public void SetEnabled(bool enable)
    {
        _enabled = enable;
        UpdateNow();
    }

    public void UpdateNow()
    {
        // With nothing selected or the manager disabled, the fields are hidden and their values
        // are left as they were.
        bool show = _enabled && ShapeManager.Instance != null && ShapeManager.Instance.selectedShapes.Count > 0;
        SetAllActive(show);
        if (!show) return;
        Vector3 size = ShapeManager.Instance.currentSelectionBounds.size;
        widthInput.value = Format(size.x);
        heightInput.value = Format(size.y);
        depthInput.value = Format(size.z);
    }

    string Format(float mm)
    {
        // Example: a size of 25.4 reads "1.00\"" in imperial and "25.4mm" in metric. The invariant
        // culture keeps a dot as the decimal separator, so OnSizeTyped can parse the text back.
        return usingImperialSystem ? (mm * mmToInch).ToString("F2", CultureInfo.InvariantCulture) + "\"" : mm.ToString("F1", CultureInfo.InvariantCulture) + "mm";
    }

    // A typed width or height scales the selection about its centre; a typed depth extrudes it.
    void OnSizeTyped(UIInput input)
    {
        float size;
        // The unit suffixes that Format adds are removed, so a shown value such as "25.4mm" parses
        // again when it is resubmitted.
        string text = input.value.Replace("mm", string.Empty).Replace("\"", string.Empty).Trim();
        // Unparsable, zero or negative input, or an empty selection, changes nothing and restores
        // the shown values.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out size) || size <= 0f || ShapeManager.Instance.selectedShapes.Count == 0)
        {
            UpdateNow();
            return;
        }
        // Example: 2 typed in imperial mode becomes 50.8 mm before it is applied.
        if (usingImperialSystem) size *= inchToMM;
        // The undo step is recorded before the shapes change, so undo returns them to their
        // previous size.
        ShapeManager.Instance.AddSelectedAndChildrenToUndo(DataModel.UndoRedoType.Manipulate);
        if (input == depthInput)
            ShapeManager.Instance.ExtrudeShape(Vector3.zero, Vector3.zero, size);
        else
            ShapeManager.Instance.ScaleShape(Vector3.zero, Vector3.zero, false, true, size, input.name);
        ShapeManager.Instance.CalculateBounds();
        UpdateNow();
    }
}
