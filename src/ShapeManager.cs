/*
 * Holds the shape editor's shared state: the lists of shapes, data shapes and selected shapes,
 * undo and redo states, selection bounds, UI references and tuning values, all read and written by
 * the other members of this partial class. Awake registers the instance, starts in roving-controls
 * mode and restores the saved colour palette; Start tunes particles for low-memory devices.
 * Palette colours go to PlayerPrefs through SaveLocalColour and come back through
 * LoadLocalColourPalette under the same button-name keys. Bending works on the first selected
 * shape: ToggleBendMode adds the modifier, the Adjust methods write its parameters (0 angle, 1 and
 * 2 centre offset), and SetupBendModifier pushes them onto the MegaBend components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vectrosity;
using VacuumShaders.TextureAdjustments;
using BabylonExport.Entities;
using ProtoBuf;
using System.Linq;
using Debug = UnityEngine.Debug;

public partial class ShapeManager : MonoBehaviour {

	public GameObject editorSkybox;

	public bool showLogo;
	public bool logoPositionSet = false;

	/// <summary>
	/// Start overwrites this with 20, so the inspector value only holds until Start runs.
	/// </summary>
	public float globalShapeScalingFactor = 1f;
	public float globalShapeExtrudeAmount = 1.6f;
	public int subdivisionAmountForModifiers = 16;

	public float minimumShapeScale = 1f;
	public float maximumShapeScale = 200f;

	public float defaultShapeMetallic = 0.165f;
	public float defaultShapeSmoothness = 0.35f;
	public float defaultShapeNormalStrength = 0.75f;

	public float shapeArrowMoveAmount = 1f;

	/// <summary>
	/// Searched in order by GetShapeById; each entry is expected to carry a ViewShape.
	/// </summary>
	public List<GameObject> shapes = new List<GameObject>();
	public List<DataModelShape> dataShapes = new List<DataModelShape>();
	/// <summary>
	/// The bend methods act on element 0 only, so they need at least one selected shape.
	/// </summary>
	public List<GameObject> selectedShapes = new List<GameObject>();

	public ParticleSystem explodeParticle;

	public GameObject[] particlesToRemoveOnMobile;

	public ParticleSystem smokeBulkParticle;

	public GameObject attachmentPointPrefab;
	public GameObject selectedAttachmentPoint;
	public bool colorWasSetSinceSelection;

	public string lastEditedDesignId = string.Empty;

	/// <summary>
	/// Passed as the time argument to SaveChanges when LockShapes saves a design.
	/// </summary>
	private float currentTime;
	public float CurrentTime {
		get {
			return currentTime;
		}
		set {
			currentTime = value;
		}
	}

	public Bounds currentSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);
	public Bounds currentLocalBounds = new Bounds(Vector3.zero, Vector3.zero);
	public Quaternion currentSelectionRotation = new Quaternion(0, 0, 0, 1);

	public Bounds previousSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);
	public Bounds unSnappedSelectionBounds = new Bounds(Vector3.zero, Vector3.zero);
	public Quaternion previousSelectionRotation = new Quaternion(0, 0, 0, 1);
	public Vector3 previousLocalPosition = Vector3.zero;
	public Vector3 previousScale = Vector3.zero;

	public List<DesignEditorState> undoStates = new List<DesignEditorState>();
	public List<DesignEditorState> redoStates = new List<DesignEditorState>();

	public LoadingIndicator loadingIndicator;

	public Transform canvas;
	public Transform boardOverlays;

	public UIToggle trucksCheckbox;
	public UIButtonSelectable button3DView;

	public Material snapTargetMaterial;
	public Material silhouettedDiffuseMaterial;

	/// <summary>
	/// Subtracted with the bend centre parameters from the shape's position to place the centre
	/// icon: a shape at (5, 20, 0) with parameters (2, 3) puts the icon at (3, 6, 0).
	/// </summary>
	private Vector3 bendCenterOffset = new Vector3(0f, 11f, 0f);



	[HideInInspector]
	public bool isEditorEnabled = false;

	public Vector3 scalePreviousRight = Vector3.zero;
	public Vector3 scalePreviousRightTop = Vector3.zero;

	GameObject currentLayer;

	public UILabel labelLayerCount;
	public GameObject shapeButton;
	public GameObject layersButton2;
	public GameObject layersGrid;
	public UIScrollView layersDraggablePanel;
	public static UploadProgressBar progressBar;
	[HideInInspector]
	public bool isMultiSelect;

	public GameObject scrollViewShapes3DPanel;
	public GameObject scrollViewModelsPanel;

	public UIButtonSelectable undoButton;
	public UIButtonSelectable redoButton;

	public bool newDrawnShape;

	public UIButtonSelectable groupButton;
	public UIButtonSelectable ungroupButton;
	public ColorPicker shaperCustomColorPicker;

	[HideInInspector]
	public bool isTextSelected;
	[HideInInspector]
	public GameObject selectedText;

	public GameObject Text3d;
	[HideInInspector]
	public bool hideShapeControls;

	public GameObject menuIcon;
	public GameObject menuBooleanIcon;
	public GameObject bendIcon;
	public GameObject intersectIcon;
	public GameObject subtractIcon;
	public GameObject snappingIcon;
	public GameObject groupIcon;
	public GameObject optionScaleIcon;
	public GameObject applyBooleanIcon;
	public GameObject flipIcon;
	public GameObject duplicateIcon;
	public GameObject captureIcon;
	public GameObject deleteIcon;
	public GameObject rotateIcon;
	public GameObject scaleIcon;
	public GameObject shearIcon;
	public GameObject extrudeIcon;
	public GameObject raiseIcon;
	public Material selectionLineMaterial;
	public Material subtractionLineMaterial;
	public float selectionLineWidth;
	public GameObject panelManipulationControl;
	public GameObject bendCenterIcon;
	public GameObject moveHintIcon;
	public ParticleSystem groundParticle;
	public ParticleSystem boltParticle;

	#region MULTISELECT

	#region PROPERTIES
	private EnuManipulationMode _mode;
	/// <summary>
	/// The setter toggles membership rather than assigning: setting a mode already in _modes
	/// removes it, setting it again adds it back, and EvaluateMode runs each time; the getter
	/// returns _mode, which this setter does not write.
	/// </summary>
	public EnuManipulationMode mode {
		get {return _mode;}
		set {
			if (_modes.Contains(value)) {
				_modes.Remove(value);
			} else {
				_modes.Add(value);
			}
			EvaluateMode();
		}
	}
	#endregion

	#region ACCESSORS
	public GameObject _menu;
	public GameObject _menuItemParent;
	public GameObject _menuBoolean;
	public GameObject _menuBooleanItemParent;
	public GameObject _delete;
	public GameObject _rotate;
	public GameObject _bend;
	public GameObject _intersect;
	public GameObject _subtract;
	public GameObject _flip;
	public GameObject _duplicate;
	public GameObject _capture;
	public GameObject _snapping;
	public GameObject _group;
	public GameObject _scale;
	private UISprite scaleSprite;
	public GameObject _shear;
	public GameObject _bendCenter;
	public GameObject _hintLeft;
	public GameObject _hintRight;
	public GameObject _hintUp;
	public GameObject _hintDown;
	public GameObject[] _attachmentPoints;
	public bool _menuShowing;
	private bool _menuBooleanShowing;
	#endregion

	#region FIELDS
	public Color platformColor;
	public Color platformColorDiffuse;

	public Color platformColorDiffuseFastest;

	public Color[] platformColorsWindows;

	private VectorLine _3DlinesX;
	private VectorLine _3DlinesY;
	private VectorLine _3DlinesZ;
	private VectorLine _3DlinesPreviousX;
	private VectorLine _3DlinesPreviousY;
	#endregion
	#endregion

	DesignInfo editCanvasSaveInfo;


	[HideInInspector]
	public bool needsASnapshot;

	public bool viewRotatedSinceSave;

    public bool bIsWaitingForMissingMeshes;
    public bool bWaitingToGoToEditor;

	[HideInInspector]
	public long lastChangeSaveTime = 0;

	public GameObject ButtonMaximise;

	private ShapeActionType _currentShapeAction;
	private ShapeActionType _lastShapeActionForDisplay;

	[HideInInspector]
	public ActionType actionType;
	public bool anyActionMade;
	public bool uiActionMade;
	private Vector3 shapesNormalizedPivot;
	private Vector3 selectionActionPivot;

	public Vector3 selectionTopLeftNormalised;
	public Vector3 selectionControlsUpNormalised;
	public Vector3 selectionControlsRightNormalised;
	public Vector3 selectionControlsForwardNormalised;

	public const float DEFAULT_ZOOM_FACTOR = 4f;
	public UIButtonSelectable buttonZoomIn;
	public UIButtonSelectable buttonZoomNormal;

	public UIButtonSelectable button3DZoomIn;
	public UIButtonSelectable button3DZoomNormal;

	public Material materialMaker3DObject;
	public Material wireframeMaterialMaker3DObject;
	public Material wireframeMaterialInGroup;
	public Material wireframeMaterialNotInGroup;
	public Material wireframeInsideObject;
	public Material wireframeInsideBlocker;
	public Color colorMaker3DObject;
	public GameObject Maker3DTextGO;
	public GameObject Maker3DInput;
	public GameObject scrollViewStickerSheet;
	public GameObject scrollViewGalleryStickerSheet;

	private bool isLoading;

	public bool editColourVisible;
	public bool shaperTutorialActive;

	public GameObject rotationHandlePrefab;
	public GameObject rotationHandles;
	public bool rotationHandlesOn;

	public GameObject saveIcon;
	public GameObject messagePanel;
	public UILabel messageLabel;
	public UISprite messageSprite;

	public bool shouldStackOnOtherShapes;
	private bool _usedScale;
	private bool _usedShear;
	private bool _usedRotate;
	private bool _usedExtrude;
	private bool _usedRaise;
	private bool _usedFlip;
	private bool _usedSnap;

	public bool groupingActive;
	public bool booleanModeActive;
    public bool errorInCSG;

    private Dictionary<int, string> _initialGroups = new Dictionary<int, string>();
    private Dictionary<int, bool> _initialKings = new Dictionary<int, bool>();
	private List<GameObject> _initialShapes = new List<GameObject>();

	private List<DataModelShape> shapesToGenerateByBoolean = new List<DataModelShape>();
    private List<int> shapeIDsCreatedByBoolean = new List<int>();
    public List<string> groupsAffectedByBoolean = new List<string>();

    private ViewShape _lastSelectedShape;

    public Color linecolor = new Color32(50, 223, 227, 255);
	public Color snapColor = new Color(0.9529412f, 0.47058824f, 0.1254902f);
	public float maximumShapeHeight = 50f;
	public float minimumShapeHeight = 1.6f;

	/// <summary>
	/// Starts empty; Awake adds RovingControls straight to the list, bypassing the mode setter and
	/// its EvaluateMode call.
	/// </summary>
	private List<EnuManipulationMode> _modes = new List<EnuManipulationMode>();
	private float currentControlScaler = 1f;
	public List<string> missingMeshes = new List<string>();

	[HideInInspector]
	public List<GameObject> unselectedObjectsMoving = new List<GameObject>();

	public float shakeMagnitude = 5f;

	#region CONSTANTS

	public float zoomMax = 10f;
	public float zoomMin = 0.05f;
	public float zoomInStep = 1f;

	public float addAngle = 180f;

	public float paddingMaker3D = 10f;
	public float paddingNormal = 0.1f;

	private float surfaceThicknessThreshold = 0.001f;
	#endregion

	#region ENUM

	public enum EnuManipulationMode {
		ManipulationControls,
		RovingControls,
		Both,
		Attachment,
		MultiSelect
	}
	#endregion

	public string shapeToAdd = string.Empty;

	#region MonoBehaviour FUNCTIONS

	/// <summary>
	/// Returns null when no layer is current, and also when the current layer has no ViewShape.
	/// </summary>
	public ViewShape GetSelectedShape () {
		if (currentLayer != null) {
			return currentLayer.GetComponent<ViewShape>();
		}
		return null;
	}

	public ShapeActionType currentShapeAction {
		get {
			return _currentShapeAction;
		}

		set {
			// Camera orbit, pan, zoom and image capture are not recorded as the last displayed
			// action, so the display keeps the last editing action across camera moves. For
			// example Scale, then CameraOrbit, then Move leaves the last displayed action as Scale
			// after both later sets.
			if (_currentShapeAction != ShapeActionType.CameraOrbit &&
			    _currentShapeAction != ShapeActionType.CameraPan &&
			    _currentShapeAction != ShapeActionType.CameraZoom &&
				_currentShapeAction != ShapeActionType.CaptureImages) {
				_lastShapeActionForDisplay = _currentShapeAction;
			}

			_currentShapeAction = value;
		}
	}

	private void Awake () {
		// If the scene navigation was manually made, this class should not be invoked
		if (ReferenceManagerSplash.Instance == null &&
			(SceneManager.GetActiveScene().name == "Maker3DStart" || SceneManager.GetActiveScene().name == "Maker3DEditor")) {
			return;
		}

		Instance = this;
		// Added directly to the list, not through the mode setter, so EvaluateMode is not called
		// here.
		_modes.Add(EnuManipulationMode.RovingControls);

		// Grab a reference to the main color picker
		shaperCustomColorPicker = ReferenceManagerStart.Instance.colorPicker;

		LoadLocalColourPalette();
	}

	public string GetFriendlyModuleName(EnuDesignType designType) {
		// A raw value of 0 is treated as Shaper as well, so an unset design type still gets the
		// Shaper name.
		if (designType == EnuDesignType.Shaper || (int)designType == 0) {
			return "Shaper";
		} else if (designType == EnuDesignType.Voxel) {
			return "Blocker";
		} else if (designType == EnuDesignType.Avatar) {
			return "Character";
		} else if (designType == EnuDesignType.Gears) {
			return "Cogger";
		} else {
			// Any type without a friendly name falls back to its enum name.
			return designType.ToString();
		}
	}

	/// <summary>
	/// Marks every shape in the design as locked, then saves the design with the current time.
	/// </summary>
	public void LockShapes (DesignInfo designInfo) {
		foreach (DataModelShape shape in designInfo.shapeList) {
			shape.modelBase.locked = true;
		}

		HandleSocialEvents.Instance.SaveChanges(designInfo, false, CurrentTime, false, false);
	}

  public bool IsShapeLocked (DesignInfo design, DataModelShape shape) {
    // The stored locked flag only counts while a challenge is active; with no ChallengeManager or
    // no active challenge every shape reports unlocked.
    if (shape.modelBase.locked && ChallengeManager.Instance != null && ChallengeManager.Instance.activeChallenge != null) {
      return true;
    }

    return false;
  }

	/// <summary>
	/// Buttons are matched to saved values by GameObject name, so two buttons with the same name
	/// share one saved colour.
	/// </summary>
	private void LoadLocalColourPalette () {
		// Load local colour palette
		for (int i = 0; i < ReferenceManagerStart.Instance.paletteButtons.Length; i ++) {
			string buttonName = ReferenceManagerStart.Instance.paletteButtons[i].name;

			// Only a saved colour triggers a restore; a button with no colour key keeps its
			// current material even when material keys exist.
			if (PlayerPrefs.HasKey("ShaperColour_" + buttonName)) {
				int package = PlayerPrefs.GetInt("ShaperColour_" + buttonName);

				// Load all properly
				ReferenceManagerStart.Instance.paletteButtons[i].metallic = PlayerPrefs.GetFloat("ShaperMetallic_" + buttonName, defaultShapeMetallic);
				ReferenceManagerStart.Instance.paletteButtons[i].smoothness = PlayerPrefs.GetFloat("ShaperSmoothness_" + buttonName, defaultShapeSmoothness);
				ReferenceManagerStart.Instance.paletteButtons[i].normalStrength = PlayerPrefs.GetFloat("ShaperNormalStrength_" + buttonName, defaultShapeNormalStrength);

				// Reading Renderer.material gives this button its own material instance, so the
				// changes below touch no other button.
				Material buttonMat = ReferenceManagerStart.Instance.paletteButtons[i].gameObject.GetComponent<Renderer>().material;
				buttonMat.color = ColorPicker.IntToColor(package);
				buttonMat.SetFloat("_Metallic", ReferenceManagerStart.Instance.paletteButtons[i].metallic);
				buttonMat.SetFloat("_Glossiness", ReferenceManagerStart.Instance.paletteButtons[i].smoothness);
				buttonMat.SetFloat("_BumpScale", ReferenceManagerStart.Instance.paletteButtons[i].normalStrength);
			}
		}		
	}

	/// <summary>
	/// Writes the same key names LoadLocalColourPalette reads, keyed by the current colour button's
	/// name; the colour comes from that button's material and the three floats from the sliders.
	/// </summary>
	public void SaveLocalColour () {
		string buttonName = ReferenceManagerStart.Instance.currentColor.name;
		PlayerPrefs.SetInt("ShaperColour_" + buttonName, ColorPicker.ColorToInt(ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color));
		PlayerPrefs.SetFloat("ShaperMetallic_" + buttonName, ReferenceManagerStart.Instance.sliderMetallic.value);
		PlayerPrefs.SetFloat("ShaperSmoothness_" + buttonName, ReferenceManagerStart.Instance.sliderSmoothness.value);
		PlayerPrefs.SetFloat("ShaperNormalStrength_" + buttonName, ReferenceManagerStart.Instance.sliderNormalStrength.value);

		// If this is a voxel design then we can use the voxel palette in the pallette button too
		if (Instance.GetDesign().designType == EnuDesignType.Voxel) {
			Singleton<World>.Instance.modifyTerrain.SelectColour(ReferenceManagerStart.Instance.currentColor, true);
		}
	}

	public void UpdateColourPicker (Color col) {
		shaperCustomColorPicker.activeColor = col;
		shaperCustomColorPicker.PointAtActiveColor();
		shaperCustomColorPicker.RefreshCursor();
	}

	void Start () {
		globalShapeScalingFactor = 20f;

		// Remove particles on low end devices
		if (PerfManager.Instance.IsLowMemoryDevice()) {
			foreach (GameObject g in particlesToRemoveOnMobile) {
				Destroy(g.gameObject);
			}

			smokeBulkParticle.emission.SetBurst(0, new ParticleSystem.Burst(0, 20, 1, 0.01f));
			explodeParticle.emission.SetBurst(0, new ParticleSystem.Burst(0, 20, 1, 0.01f));
		}
	}

	/// <summary>
	/// With destroy set, the GameObject of the camera VectorLine reports after the SetCamera call
	/// is destroyed.
	/// </summary>
	public static void SetVectorLineCamera (Camera cam, bool destroy = false) {
		VectorLine.SetCamera(cam);
		if (destroy) {
			Destroy(VectorLine.GetCamera().gameObject);
		}
	}

	/// <summary>
	/// Clearing the reference lets the next ShowLoadingIndicator create a fresh indicator.
	/// </summary>
	public void HideLoadingIndicator () {
		if (loadingIndicator) {
			loadingIndicator.DeleteMe();
			loadingIndicator = null;
		}
	}

	public void ShowLoadingIndicator (bool blackWithNoSpinner = false) {
		if (!loadingIndicator) {
			loadingIndicator = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject).GetComponent<LoadingIndicator>();
			// Width is scaled so that the height is 768 units; the integer arithmetic truncates,
			// so a 1920 by 1080 screen gives 1920 * 768 / 1080 = 1365.
			loadingIndicator.SetSize(new Vector3((float)(Screen.width * 768 / Screen.height),768f,1f));
		}
		// This also applies to an indicator that already exists, so a spinner shown earlier can be
		// removed by a later call.
		if (blackWithNoSpinner) {
			UISprite background = loadingIndicator.transform.Find("Background (Overlay)").GetComponent<UISprite>();
			// Only the RGB becomes black; the background keeps its alpha.
			background.color = new Color(0f,0f,0f,background.color.a);
			Transform spinner = loadingIndicator.transform.Find("Sprite(LoadingIndicator)");
			if (spinner != null) {
				Destroy(spinner.gameObject);
			}
		}
	}
	#endregion

	/// <summary>
	/// Linear search returning the first shape with a matching ID, or null if none matches.
	/// </summary>
	public GameObject GetShapeById (int shapeId) {
		foreach (GameObject shape in shapes) {
			if (shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID == shapeId) {
				return shape;
			}
		}
		return null;
	}

	/// <summary>
	/// Adds a MegaBend to the shape and to each direct child, confined to the shape's own width
	/// centred on zero: bounds 10 wide give a region from -5 to 5. SetupBendModifier then applies
	/// whatever bend parameters are stored.
	/// </summary>
	private void InitialiseBend (ViewShape viewShape) {
		MegaBend newBend = viewShape.gameObject.AddComponent<MegaBend>();
		Bounds b = viewShape.GetBound(false);
        float halfWidth = b.size.x / 2;
        newBend.from = -halfWidth;
        newBend.to = halfWidth;
		newBend.doRegion = true;
		foreach (Transform shape in viewShape.transform) {
			MegaBend childBend = shape.gameObject.AddComponent<MegaBend>();
			childBend.from = newBend.from;
			childBend.to = newBend.to;
			childBend.doRegion = true;
		}
		SetupBendModifier(viewShape);
	}

	/// <summary>
	/// Maps the slider's 0 to 1 value to degrees, so 0.25 becomes 90, and copies it to every direct
	/// child's bend.
	/// </summary>
	public void AdjustBendAngle () {
		float currentValue = UIProgressBar.current.value;
		MegaBend mb = selectedShapes[0].GetComponent<MegaBend>();
		if (mb != null) {
			mb.angle = currentValue * 360;
		}
		// Each direct child needs its own MegaBend, as InitialiseBend adds them.
		foreach (Transform shape in selectedShapes[0].transform) {
			MegaBend childBend = shape.gameObject.GetComponent<MegaBend>();
			childBend.angle = mb.angle;
		}

		ViewShape viewShape = selectedShapes[0].GetComponent<ViewShape>();
		List<float> modifierParams = viewShape.GetModifierParams(DataModel.ModifierType.Bend);
		// Parameter 0 holds the angle; it is stored so SetupBendModifier and the reopened slider
		// show the same bend.
		modifierParams[0] = mb.angle;
		selectedShapes[0].GetComponent<ViewShape>().SetModifierParams(DataModel.ModifierType.Bend, modifierParams, 0f);
		// The bend changes the shape's extent, so the selection bounds are recomputed.
		CalculateBounds();

		anyActionMade = true;
	}

	/// <summary>
	/// Moves the bend centre by the mouse delta, stored in parameters 1 and 2, and repositions the
	/// centre icon.
	/// </summary>
	public void AdjustBendCenter (Vector3 currentMousePos, Vector3 previousMousePos) {
		Vector3 delta = currentMousePos - previousMousePos;
		ViewShape vs = selectedShapes[0].GetComponent<ViewShape>();
		List<float> modifierParams = vs.GetModifierParams(DataModel.ModifierType.Bend);
		float x = modifierParams[1];
		float y = modifierParams[2];
		// The delta is subtracted from the stored centre: parameters (0, 0) with a move of +3 in x
		// and -2 in y become (-3, 2).
		x -= delta.x;
		y -= delta.y;
        modifierParams[1] = x;
        modifierParams[2] = y;
        vs.SetModifierParams(DataModel.ModifierType.Bend, modifierParams, 0f);
        SetupBendModifier(vs);
        // Because the stored centre is subtracted again here, the icon shifts by the same delta as
        // the mouse, +3 in x and -2 in y in the example above, so it tracks the drag.
        _bendCenter.transform.position = selectedShapes[0].transform.position - bendCenterOffset - new Vector3(x, y, 0);

		anyActionMade = true;
	}

	/// <summary>
	/// Opens or closes the bend slider panel; opening prepares the slider, the centre icon and the
	/// modifier, and closing destroys the icon.
	/// </summary>
	public void ToggleBendMode () {
		GameObject bendSliderPanel = ReferenceManagerStart.Instance.bendShapePanel;
		bendSliderPanel.SetActive(!bendSliderPanel.activeSelf);

		if (bendSliderPanel.activeSelf) {
			UISlider bendSlider = bendSliderPanel.GetComponentInChildren<UISlider>();
			EventDelegate newBendDele = new EventDelegate(this, "AdjustBendAngle");
			// The Contains check keeps AdjustBendAngle from being added to the slider's handlers
			// again on each opening.
			if (bendSlider && !bendSlider.onChange.Contains(newBendDele)) {
				EventDelegate.Add(bendSlider.onChange, AdjustBendAngle);
			}
			if (_bendCenter == null) {
				_bendCenter = CreateManipulationControl(bendCenterIcon, "BendCenterIcon");
			}

			ViewShape selectedShape = selectedShapes[0].GetComponent<ViewShape>();
			// A shape without a bend gets the modifier and fresh MegaBend components; one that
			// already has a bend has its slider and icon set from the stored parameters.
			if (!selectedShape.dataModelShape.modelBase.modifiers.Contains(DataModel.ModifierType.Bend)) {
				// Add a bend modifier if not already present
				selectedShape.AddModifier(DataModel.ModifierType.Bend);
				InitialiseBend(selectedShape);
			} else {
				List<float> modifierParams = selectedShape.GetModifierParams(DataModel.ModifierType.Bend);
				// Dividing by 360 reverses the mapping in AdjustBendAngle, so a stored 90 degrees
				// shows as 0.25.
				bendSlider.value = modifierParams[0] / 360;
				_bendCenter.transform.position = selectedShapes[0].transform.position - bendCenterOffset - new Vector3(modifierParams[1], modifierParams[2], 0f);
			}
		} else {
			if (_bendCenter != null) {
				Destroy(_bendCenter);
				_bendCenter = null;
			}
		}

		anyActionMade = true;
	}

	public void ToggleMenu () {
		// Nothing toggles when the menu object is missing, but uiActionMade is still set.
		if ((bool)(_menu)) {
			_menuShowing = !_menuShowing;
			SetActiveManipulationControls(true);
			StartCoroutine(SetIconState());
		}
		uiActionMade = true;
	}

	public void ToggleMenuBoolean () {
		if ((bool)(_menuBoolean)) {
			_menuBooleanShowing = !_menuBooleanShowing;
			SetActiveManipulationControls(true);
			StartCoroutine(SetIconState());
		}
		uiActionMade = true;
	}

  /// <summary>
  /// In help mode the help movie plays and nothing is toggled or marked as an action.
  /// </summary>
  public void ToggleIntersectMode() {
    if (HelpManager.Instance.helping) {
      HelpManager.Instance.PlayMovie("BooleanIntersect");
      return;
    }

    ToggleBoolean(DataModel.ModifierType.BooleanIntersect);
    anyActionMade = true;
  }

  /// <summary>
  /// In help mode the help movie plays and nothing is toggled or marked as an action.
  /// </summary>
  public void ToggleSubtractMode() {
    if (HelpManager.Instance.helping) {
      HelpManager.Instance.PlayMovie("BooleanSubtract");
      return;
    }

    ToggleBoolean(DataModel.ModifierType.BooleanSubtract);
    anyActionMade = true;
  }


	/// <summary>
	/// Applies a shape's stored bend (parameter 0 the angle, 1 and 2 the centre offset) to its
	/// bend modifiers, its own and its children's, and reruns the modifiers.
	/// </summary>
	void SetupBendModifier (ViewShape viewShape) {
		if (!viewShape.dataModelShape.modelBase.modifiers.Contains(DataModel.ModifierType.Bend))
			return;
		List<float> modifierParams = viewShape.GetModifierParams(DataModel.ModifierType.Bend);
		// Too few stored parameters leave the existing bend components untouched and the modifiers
		// are not rerun.
		if (modifierParams == null || modifierParams.Count < 3)
			return;
		// GetComponentsInChildren includes the shape itself and all its active descendants, so
		// every MegaBend below the shape gets the same angle and offset.
		foreach (MegaBend bend in viewShape.GetComponentsInChildren<MegaBend>()) {
			bend.angle = modifierParams[0];
			bend.Offset = new Vector3(modifierParams[1], modifierParams[2], 0f);
		}
		viewShape.ProcessMegafiers(false);
	}
}
