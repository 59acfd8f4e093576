using SmartLocalization;
using UnityEngine;

/// <summary>
/// The text panel of the editor: shown while a text layer is selected, its field holds the
/// layer's text and typing writes it back to the layer.
/// </summary>
public class TextPanelState : MonoBehaviour
{
    public static TextPanelState Instance;

    public GameObject panel;
    public UnityEngine.UI.InputField inputField;
    public bool chineseFontsUsed;

    GameObject _layer;

    void Awake()
    {
        Instance = this;
    }

    public void OnLayerSelect(GameObject layer, bool selected)
    {
        _layer = selected ? layer : null;
        panel.SetActive(_layer != null);
        ViewShape vs = _layer != null ? _layer.GetComponent<ViewShape>() : null;
        if (vs != null && vs.dataModelShape != null) inputField.text = vs.dataModelShape.modelBase.text ?? string.Empty;
    }

    public void OnTextChanged()
    {
        ViewShape vs = _layer != null ? _layer.GetComponent<ViewShape>() : null;
        if (vs == null || vs.dataModelShape == null) return;
        vs.dataModelShape.modelBase.text = inputField.text;
        ShapeManager.Instance.anyActionMade = true;
    }

    public void OnLanguageChanged(LanguageManager languageManager)
    {
        if (_layer != null) OnLayerSelect(_layer, true);
    }
}
