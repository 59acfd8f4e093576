/*
 * Gathers start-scene widgets in one scene-filled component that other classes reach through
 * Instance, which Awake sets. It also adds a few small behaviours to them. It stores the selected
 * palette swatch and places an edit icon over it, and it turns palette colliders on or off. It
 * switches the voxel panel between tools and colours, and it selects one blocker-mode button while
 * deselecting the rest. Fields marked NonSerialized hold runtime choices and are not filled from
 * the scene.
 */
using UnityEngine;

/// <summary>
/// Scene references of the start scene (palette, tabs, panels, editor buttons) that other classes
/// reach through Instance. The scene fills the fields.
/// </summary>
public class ReferenceManagerStart : MonoBehaviour
{
    public static ReferenceManagerStart Instance;

    public PaletteColor[] paletteButtons;
    public UIButton[] bgColorButtons;
    /// <summary>
    /// Set by SetCurrentColor; because it is NonSerialized, it starts null each run and is never
    /// saved with the scene.
    /// </summary>
    [System.NonSerialized] public Transform currentColor;
    /// <summary>
    /// Mirrors the icon's active state as last set by ShowHideColorEditIcon.
    /// </summary>
    public bool colorEditIconShowing;
    public GameObject colorEditIcon;
    public Color origColor;
    /// <summary>
    /// A runtime choice only, like currentColor, and not stored with the scene.
    /// </summary>
    [System.NonSerialized] public UIButton selectedBgColorButton;
    public ColorPicker colorPicker;
    public ColorPicker backgroundCustomColorPicker;
    public GameObject backgroundCustomColorPanel;
    public GameObject shaperCustomColorPickerPanel;
    public UISlider sliderMetallic;
    public UISlider sliderSmoothness;
    public UISlider sliderNormalStrength;
    public UIViewport viewportColorOptions;
    public Transform voxelColorTopLeft;
    public Transform voxelColorBottomRight;
    public Transform shaperColorTopLeft;
    public Transform shaperColorBottomRight;
    public GameObject voxelColourPanel;
    public GameObject voxelToolPanel;

    public UIButton toolsTabButton;
    public UIButton challengeTabButton;
    public UIButton workspaceTabButton;
    public UIButton printerTabButton;
    public GameObject tabButtonParent;
    public GameObject[] tabShields;
    public GameObject workspacePanel;
    public GameObject challengePanel;
    public GameObject printerPanel;
    public GameObject blockSizePanel;
    public GameObject heroPanel;
    public GameObject materialPropertiesPanel;
    public GameObject normalPropertyPanel;
    public GameObject bendShapePanel;
    public GameObject freeDesignPanel;
    public GameObject panelShield;
    public GameObject helpButton;
    public GameObject UIPanelAvatar;
    public GameObject buttonAttributes;
    public GameObject completeAvatarButton;
    public GameObject[] completeChallenge3DPanelObjects;
    public GameObject competitionSortButtons;
    public GameObject blockerUIDimensionInfo;
    public GameObject challengeMarkButton;
    public GameObject watchChallengeVideoEditorButton;
    public GameObject isoMyDesigns;
    public GameObject flashObject;
    public UILabel challengeTitleLabel;
    public UILabel challengeDescriptionLabel;
    public UILabel[] finishLabels;
    public UISprite[] finishSprites;
    public UIInput polaroidTitleInput;
    public UIInput polaroidDescriptionInput;
    public Color polaroidOverlayColour;
    public SpeechBubble speechBubbleMyDesigns;
    public SampleWebView webView;

    public Camera homePageCamera;
    public Camera uiBarsHomeScreenCamera;
    public Camera uiBarsEditorScreenCamera;
    public Camera otherUICamera;

    public PanelSlider slidePanel3D;
    public PanelSlider slidePanelDoodler;
    public PanelSlider slidePanelVoxel;
    public GameObject shape3DGridScrollBar;
    public GameObject shape3DInShapePanelGrid;
    public GameObject shape3DInToyDesignerGrid;
    public GameObject shape3DInVoxelGrid;

    public UIButtonSelectable plateVisibilityButton;
    public UIButtonSelectable dimensionsButton;
    public UIButtonSelectable addStartPointButton;
    public UIButtonSelectable addEndPointButton;
    public UIButtonSelectable selectableAdd;
    public UIButtonSelectable selectableSubtract;
    public UIButtonSelectable selectablePaint;
    public UIButtonSelectable selectableBoxAdd;
    public UIButtonSelectable selectableBoxSubtract;
    public UIButtonSelectable selectableBoxPaint;
    public UIButtonSelectable selectableFillPaint;
    public UIButtonSelectable selectableFace;
    public UIButtonSelectable selectableCamera;

    public GameObject toonCountdownPrefab;
    public Transform toonCountdownParent;
    /// <summary>
    /// Runtime-only reference, excluded from serialization like the other NonSerialized fields.
    /// </summary>
    [System.NonSerialized] public GameObject toonCountdownObject;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Stores the chosen swatch and then asks for the edit icon, which appears only when the swatch
    /// is non-null.
    /// </summary>
    public void SetCurrentColor(Transform colour, bool instant = false)
    {
        currentColor = colour;
        ShowHideColorEditIcon(true);
    }

    public void ShowHideColorEditIcon(bool show)
    {
        // A null currentColor forces false, so the icon never shows without a swatch to sit over;
        // for example, SetCurrentColor(null) hides it.
        colorEditIconShowing = show && currentColor != null;
        if (colorEditIcon != null)
        {
            colorEditIcon.SetActive(colorEditIconShowing);
            if (colorEditIconShowing)
            {
                // The position is copied once when the icon is shown, so the icon does not follow
                // the swatch if the swatch moves later.
                colorEditIcon.transform.position = currentColor.position;
            }
        }
    }

    public void SetColourColliderState(bool on)
    {
        // A null paletteButtons array or a null entry throws here; swatches without a Collider are
        // skipped.
        foreach (PaletteColor button in paletteButtons)
        {
            Collider c = button.GetComponent<Collider>();
            if (c != null)
            {
                c.enabled = on;
            }
        }
    }

    public void SwitchVoxelPanel(bool tools)
    {
        // The two panels always get opposite states; for example, tools=true shows the tool panel
        // and hides the colour panel.
        if (voxelToolPanel != null) voxelToolPanel.SetActive(tools);
        if (voxelColourPanel != null) voxelColourPanel.SetActive(!tools);
    }

    public void SelectedBlockerMode(UIButtonSelectable button)
    {
        // Nine mode buttons; any slot the scene left null is skipped below.
        UIButtonSelectable[] modes = { selectableAdd, selectableSubtract, selectablePaint, selectableBoxAdd, selectableBoxSubtract, selectableBoxPaint, selectableFillPaint, selectableFace, selectableCamera };
        foreach (UIButtonSelectable mode in modes)
        {
            if (mode != null)
            {
                // Only the matching button is selected; passing null, or a button outside this
                // list, deselects all nine.
                mode.ChangeSelection(mode == button);
            }
        }
    }
}
