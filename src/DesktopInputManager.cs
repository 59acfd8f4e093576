/*
 * Turns pointer, touch, pinch and rotate gestures from IT_Gesture, plus keys and the scroll wheel
 * polled each frame, into actions on the editor's shape, voxel, mesh-import, shape-capture,
 * image-editor, skateboard and iso-world views. A press (OnMouse1Down) looks at what the cursor
 * hit and chooses an action, which it stores in ShapeManager.Instance.currentShapeAction. OnDrag
 * projects each screen move onto a plane and dispatches on that action. OnMouse1Up handles taps on
 * handle icons and tap-selection, then resets the press state. Fields such as
 * isMouse1DownOnCanvas, isDragStarted, isMFAction, mouseDownLocation and mouseDownTime carry
 * information from press to drag to release, so the handlers rely on running in that order. Update
 * handles keyboard shortcuts, hold-to-electrify or delete, wheel zoom, and dropping camera pan or
 * zoom once the modifier key is released.
 */
using COMMON;
using COMMON.ChallengeAction;
using COMMON.Constants;
using DataModel;
using DataModel.ChallengeReward;
using DataModel.Directives;
using PicaVoxel;
using SmartLocalization;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class DesktopInputManager : MonoBehaviour
{
    /// <summary>
    /// Singleton reference assigned in Awake; if several instances wake, the last one to wake
    /// overwrites it.
    /// </summary>
    public static DesktopInputManager Instance;

    /// <summary>
    /// Pixel radius around the press point inside which movement still counts as a tap. It is
    /// compared squared (100) against sqrMagnitude to avoid a square root. For example, a move of 6
    /// px across and 8 px up gives 36 + 64 = 100, which is not below 100, so Update and OnMouse1Up
    /// no longer treat it as a tap, and the drag-start check in OnDrag needs more than 100.
    /// </summary>
    private static float MAX_DRAG_THRESHOLD_FOR_TAP = 10f;
    /// <summary>
    /// Seconds that a qualifying hold in Update must last before the shape under the cursor is
    /// deleted; mouseDownTime is then reset, so holding on repeats the deletion every further 1.5
    /// s.
    /// </summary>
    private static float MAX_TIME_FOR_TAP = 1.5f;

	public float wheelScalingFactor = 1f;
	/// <summary>
	/// Scales pinch values in OnPinch before they reach ShapeManager or the image editor; for the
	/// image editor the value is also negated.
	/// </summary>
	public float zoomMultiplier = 1f;

    /// <summary>
    /// Set once a drag with a non-camera action passes the tap radius, or on the first camera-orbit
    /// drag, and cleared by OnDragEnd. While it is set, OnMouse1Up treats the release as the end of
    /// a drag rather than as a tap.
    /// </summary>
    public bool isDragStarted;
	/// <summary>
	/// Set by OnDragMF on each pan drag. It is cleared on multi-finger drag end, mouse-3 up, and
	/// when a release ends a camera pan or zoom. In OnDrag it triggers the count of recent touches.
	/// </summary>
	public bool isDragMFStarted;
	/// <summary>
	/// Marks that a pinch, twist or pan happened during the current press, so OnMouse1Up skips
	/// tap-selection and OnDrag skips voxel sculpting; OnMouse1Down clears it at the end of most of
	/// its paths.
	/// </summary>
	bool isMFAction;
	/// <summary>
	/// Sticky flag: it is OR-ed with "more than one touch" on every press over the canvas and
	/// cleared by Update only when no touches remain. While it is set, the hold-to-electrify and
	/// hold-to-delete logic is skipped.
	/// </summary>
	bool multipleTouchSinceTouchStarted;

    /// <summary>
    /// Set on every press and cleared on every release, before any early return in either handler.
    /// </summary>
    public bool isMouse1Down;
	/// <summary>
	/// True when the press began on the editor canvas and may become a tap-selection. Scroll and
	/// double-click zoom also set it around their zoom calls, because OnPinch only zooms the shape
	/// view when this flag is set or the importer or capture view is active.
	/// </summary>
	public bool isMouse1DownOnCanvas;
	/// <summary>
	/// True when the press is on the skateboard 3D view; OnPinch then forwards pinches to
	/// SkateboardTouchActions.
	/// </summary>
	bool isMouse1DownOn3DView;
	/// <summary>
	/// Set by a mouse-3 press on the canvas or the skateboard 3D view and by OnDragMF. While either
	/// mouse-3 flag is set, OnDrag hands the movement to OnDragMF, and OnPanAround picks the canvas
	/// or skateboard pan from them.
	/// </summary>
	bool isMouse3DownOnCanvas;
	bool isMouse3DownOn3DView;
    /// <summary>
    /// Set when the press hits a transform whose name contains "cameracube". The first drag then
    /// sets isDraggingCameraCube, which stops the release from also firing a cube click; OnMouse1Up
    /// resets both flags.
    /// </summary>
    bool isClickingCameraCube;
    bool isDraggingCameraCube;

    /// <summary>
    /// Time.time of the last press over the canvas. It is used for double-click detection, as the
    /// hold duration passed to ElectrifyShape, and for the hold-to-delete timer.
    /// </summary>
    public float mouseDownTime;
    bool isDoubleClick;
    /// <summary>
    /// Maximum gap in seconds between two canvas presses for the second to count as a double-click;
    /// presses at 10.00 s and 10.20 s differ by 0.20, which is within 0.25.
    /// </summary>
    public static float mouseDoubleClickThreshold = 0.25f;
    /// <summary>
    /// Screen position of the press, used as the origin for every tap-radius check. It is not
    /// updated when ShapeManager is absent or a gear is being adjusted.
    /// </summary>
    Vector2 mouseDownLocation;
    /// <summary>
    /// Updated on each press, mouse-3 press and accepted drag step; Update reads it for the hold
    /// checks and the delete position.
    /// </summary>
    Vector2 lastMousePos;
    public Vector2 LastMousePosition
    {
        get
        {
            return lastMousePos;
        }
    }
    /// <summary>
    /// World point hit by the press ray. The axis-rotation drags in OnDrag use it as the origin of
    /// their camera-facing plane.
    /// </summary>
    public Vector3 lastMousePositionOnCanvas;

    /// <summary>
    /// Converts scroll-wheel units to pinch magnitude: a wheel step of 0.1 becomes OnPinch(-25).
    /// </summary>
    float pinchStep = 250f;

    void Awake ()
	{
		Instance = this;
	}

    protected void OnEnable()
    {
        // In the "Maker3DStart" and "Maker3DEditor" scenes, when ReferenceManagerSplash has no
        // instance yet, the method returns before subscribing, so this component receives no
        // gesture events there.
        if (ReferenceManagerSplash.Instance == null)
        {
            if (SceneManager.GetActiveScene().name == "Maker3DStart" || SceneManager.GetActiveScene().name == "Maker3DEditor")
            {
                return;
            }
        }

        // Single-pointer drags come through OnDrag(DragInfo), which rebuilds the previous position
        // and calls the core OnDrag.
        IT_Gesture.onDraggingE += OnDrag;
        IT_Gesture.onDraggingEndE += OnDragEnd;

        // Multi-finger drags go straight to OnDragMF, which pans the camera.
        IT_Gesture.onMFDraggingE += OnDragMF;
        IT_Gesture.onMFDraggingEndE += OnDragMFEnd;
        
        // Mouse-button events arrive with a position only; the overloads below forward them with
        // id 0 to the shared handlers.
        IT_Gesture.onMouse1UpE += OnMouse1Up;//Vector2 position
        IT_Gesture.onMouse1DownE += OnMouse1Down;//Vector2 position

        IT_Gesture.onMouse3UpE += OnMouse3Up;//Vector2 position
        IT_Gesture.onMouse3DownE += OnMouse3Down;

        // Touches reuse the mouse-1 handlers with their fingerId, so touch and mouse share one
        // press and release path.
        IT_Gesture.onTouchDownE += OnTouchDown;
        IT_Gesture.onTouchUpE += OnTouchUp;

        IT_Gesture.onPinchE += OnPinch;
        IT_Gesture.onRotateE += OnRotate;
    }

    void OnTouchDown(Touch touch)
    {
        OnMouse1Down(touch.position, touch.fingerId);
    }

    void OnTouchUp(Touch touch)
    {
        OnMouse1Up(touch.position, touch.fingerId);
    }

    void OnMouse1Down(Vector2 position)
    {
        OnMouse1Down(position, 0);
    }

    void OnMouse1Up(Vector2 position)
    {
        OnMouse1Up(position, 0);
    }

	/// <summary>
	/// Public entry that wraps the arguments in a DragInfo and runs them through the same
	/// conversion path as gesture drags.
	/// </summary>
	public void OnDrag (Vector2 currentPos, Vector2 delta)
	{
		DragInfo di = new DragInfo (currentPos, delta, 1);
		OnDrag (di);
	}
	
	void OnDrag (DragInfo dragInfo)
	{
        if (dragInfo != null)
        {
            // DragInfo carries the current position and the step delta. The previous position is
            // rebuilt as pos - delta, so the core OnDrag works with two absolute positions; for
            // example, pos (100, 50) with delta (4, -2) gives a previous position of (96, 52).
            OnDrag(dragInfo.pos, dragInfo.pos - dragInfo.delta, dragInfo.index, dragInfo.fingerCount);
        }
	}

	public void OnDragEnd (Vector2 currentPos, Vector2 delta)
	{
		DragInfo di = new DragInfo (currentPos, delta, 1);
		OnDragEnd (di);
	}
	
	/// <summary>
	/// Only the drag flag is cleared here; the chosen action and canvas flags stay in place until
	/// OnMouse1Up.
	/// </summary>
	void OnDragEnd (DragInfo dragInfo)
	{
        isDragStarted = false;
    }

	void OnDragMF (DragInfo dragInfo)
	{
		OnDragMF (dragInfo.pos, dragInfo.pos - dragInfo.delta, dragInfo.index);
	}
	
	/// <summary>
	/// Clearing the mouse-3 flags stops later single-finger drags from being sent to OnDragMF as
	/// pans.
	/// </summary>
	void OnDragMFEnd (DragInfo dragInfo)
	{
		isMouse3DownOnCanvas = false;
		isMouse3DownOn3DView = false;
		isDragMFStarted = false;
	}

	void OnPinch (PinchInfo pi)
	{
		OnPinch (pi.magnitude);
	}

	void OnRotate (RotateInfo ri)
	{
		OnRotate (ri.magnitude);
	}

	protected void Update ()
	{
		// Press-and-hold handling and keyboard shortcuts run only outside play mode and when no
		// image editor exists; the scroll and modifier handling further down runs regardless.
		if (GameMaker.Instance.gameState != GameState.Playing && ImageEditor.Instance == null) {

            // An open popup suppresses all hold and keyboard handling for this frame.
            if(PopupManager.Instance != null && (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null))
            {
                //don't process any input while the popup is active
            }
			else if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled) {
				// Hold-on-shape needs all of these: a canvas press, no drag started, not a locked
				// tutorial step, a pointer within 10 px of the press point, no second touch since
				// the press, shape editor off, grouping off, and the ToyDesigner module.
				if (isMouse1DownOnCanvas && !isDragStarted && !LightningLocked() &&
					(mouseDownLocation - lastMousePos).sqrMagnitude < MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP && !multipleTouchSinceTouchStarted
                        && !ShapeEditor.IsShapeEditorEnabled && !ShapeManager.Instance.groupingActive && DesignManager.Instance.currentModule == EnuDesignType.ToyDesigner) {
					Transform t;
					Vector3 position;
					// Only a hit that has a collider and is either a selected ViewShape or part of
					// a ConnectingRod is electrified; the held duration so far is passed in
					// seconds.
					if (ShapeManager.Instance.IsMouseOverCanvas ((Vector2)lastMousePos, out t, out position) && t != null && t.GetComponent<Collider> () != null) {
						GameObject g = t.GetComponent<Collider> ().gameObject;
                        bool isShape = (g.GetComponent<ViewShape>() != null && ShapeManager.Instance.selectedShapes.Contains(g)) || g.GetComponentInParent<ConnectingRod> () != null;
						if (isShape) {
							ShapeManager.Instance.ElectrifyShape (position, Time.time - mouseDownTime);
						}
					}
					
					//enough time has passed, delete the shape
					if (Time.time - mouseDownTime > MAX_TIME_FOR_TAP) {
						// This runs for any hold that passes the conditions above, whether or not
						// the hit was a shape. Resetting mouseDownTime restarts both the 1.5 s
						// timer and the duration reported to ElectrifyShape.
						ShapeManager.Instance.DeleteShapeAtMousePosition (lastMousePos);
						mouseDownTime = Time.time;
					}
				} else if (ShapeManager.Instance.groundParticle != null && ShapeManager.Instance.groundParticle.isPlaying) {
					ShapeManager.Instance.StopParticle ();
				}
				// The multi-touch flag persists across presses until every finger has lifted.
				if (Input.touchCount == 0) {
					multipleTouchSinceTouchStarted = false;
				}

				// Shortcuts are active only while the mesh importer panel, the shape explorer and
				// any popup tutorial are all closed.
				if (MeshImporter.Instance == null || !MeshImporter.Instance.panel.activeInHierarchy) 
				{
                    if (ShapeExplorer.Instance == null || !ShapeExplorer.Instance.rootObject.activeInHierarchy) 
					{
						if (!PopupTutorials.Instance.PopupTutorialActive) 
						{
							// Accepts either order of pressing: Control held then Z pressed, or Z
							// held then Control pressed. It therefore fires once on the frame the
							// combination completes, and only the left Control key counts.
							if ((Input.GetKeyDown (KeyCode.LeftControl) && Input.GetKey (KeyCode.Z)) ||
								(Input.GetKey (KeyCode.LeftControl) && Input.GetKeyDown (KeyCode.Z))) 
							{
                                // Voxel designs keep their undo history in modifyTerrain; every
                                // other design type uses ShapeManager's history.
                                if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                                {
                                    World.Instance.modifyTerrain.Undo(true);
                                  
                                }
                                else
                                {
                                    ShapeManager.Instance.Undo();
                                }
								
							}

							if ((Input.GetKeyDown (KeyCode.LeftControl) && Input.GetKey (KeyCode.Y)) ||
							    (Input.GetKey (KeyCode.LeftControl) && Input.GetKeyDown (KeyCode.Y))) 
							{
                                if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                                {
                                    World.Instance.modifyTerrain.Redo();
                                }
                                else
                                {
                                    ShapeManager.Instance.Redo();
                                }
							}

							// Left Control+A selects everything, and adding Left Shift deselects
							// everything instead.
							if (Input.GetKey (KeyCode.LeftControl) && Input.GetKeyDown (KeyCode.A)) 
							{
								if (!Input.GetKey (KeyCode.LeftShift)) 
								{
                                    DesignManager.Instance.GroupSelectAll();
                                }
                                else
                                {
                                    DesignManager.Instance.GroupDeselectAll();
                                }
								
							}

							// Delete, the arrow keys, Escape and Backspace are ignored while an
							// NGUI input or the text panel field has focus, so typing does not
							// edit or leave the design.
							if (UIInput.selection == null && !TextPanelState.Instance.inputField.isFocused && Input.GetKeyDown (KeyCode.Delete)) 
							{
								ShapeManager.Instance.DeleteShape (true, false);
							}
								
							if (UIInput.selection == null && !TextPanelState.Instance.inputField.isFocused) 
							{
								if (Input.GetKeyDown (KeyCode.LeftArrow) || Input.GetKeyDown (KeyCode.RightArrow) || Input.GetKeyDown (KeyCode.UpArrow) || Input.GetKeyDown (KeyCode.DownArrow)) 
								{
									// One transform undo entry is recorded per key press before
									// the move, so each arrow nudge can be undone on its own.
									ShapeManager.Instance.AddSelectedAndChildrenToUndo (UndoRedoType.TRANSFORM);
									if (Input.GetKeyDown (KeyCode.LeftArrow)) 
									{
										// Zero goes in the new-position slot and the offset in the
										// previous-position slot, matching the (new, previous)
										// order that OnDrag passes to MoveShape. Left and Right
										// use opposite x signs, and Up and Down use opposite y
										// signs.
										ShapeManager.Instance.MoveShape (Vector3.zero, new Vector3 (ShapeManager.Instance.shapeArrowMoveAmount, 0f, 0f), false);
									}
									if (Input.GetKeyDown (KeyCode.RightArrow)) 
									{
										ShapeManager.Instance.MoveShape(Vector3.zero, new Vector3 (-ShapeManager.Instance.shapeArrowMoveAmount, 0f, 0f), false);
									}
									if (Input.GetKeyDown (KeyCode.UpArrow)) 
									{
										ShapeManager.Instance.MoveShape(Vector3.zero, new Vector3 (0f, -ShapeManager.Instance.shapeArrowMoveAmount, 0f), false);
									}
									if (Input.GetKeyDown (KeyCode.DownArrow)) 
									{
										ShapeManager.Instance.MoveShape(Vector3.zero, new Vector3 (0f, ShapeManager.Instance.shapeArrowMoveAmount, 0f), false);
									}
								}
							}
                            // Escape closes the open popup, preferring CurrentPopup over
                            // currentTextPopup. With no popup open, it destroys any toon countdown
                            // object and then navigates back.
                            if (UIInput.selection == null && !TextPanelState.Instance.inputField.isFocused && Input.GetKeyDown(KeyCode.Escape))
                            {
                                if (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null)
                                {
                                    if(PopupManager.Instance.CurrentPopup)
                                    {
                                        Destroy(PopupManager.Instance.CurrentPopup.gameObject);
                                    }
                                    else
                                    {
                                        Destroy(PopupManager.Instance.currentTextPopup.gameObject);
                                    }
                                }
                                else
                                {
                                    if(ReferenceManagerStart.Instance.toonCountdownObject != null)
                                    {
                                        Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
                                    }
                                    LoginManager.Instance.OnBackButtonClicked(null);
                                }
                            }
                            // Backspace leaves the editor, but not while savingDesignInLeaveEditor
                            // is set, so a second leave is not started during the save.
                            if (!DesignManager.Instance.savingDesignInLeaveEditor && UIInput.selection == null && !TextPanelState.Instance.inputField.isFocused && Input.GetKeyDown(KeyCode.Backspace))
                            {
                                DesignManager.Instance.LeaveEditor();
                            }
                        }

					}
				}
                // Escape in the shape explorer navigates back; this check sits outside the nested
                // panel conditions above, so it runs even while the explorer blocks the other
                // shortcuts.
                if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy && Input.GetKeyDown(KeyCode.Escape)) {
					LoginManager.Instance.OnBackButtonClicked (null);
				}

			} else if (!ReferenceManagerStart.Instance.webView.visible) {
				// Outside the editor, and only while the web view is hidden, Escape, or Backspace
				// with no NGUI input selected, closes the open popup or else navigates back.
				if (LoginManager.Instance != null) {
	                if (Input.GetKeyDown(KeyCode.Escape) ||(Input.GetKeyDown(KeyCode.Backspace) && UIInput.selection == null)) {
                        if (PopupManager.Instance.CurrentPopup != null || PopupManager.Instance.currentTextPopup != null)
                        {
                            if (PopupManager.Instance.CurrentPopup)
                            {
                                Destroy(PopupManager.Instance.CurrentPopup.gameObject);
                            }
                            else
                            {
                                Destroy(PopupManager.Instance.currentTextPopup.gameObject);
                            }
                        }
                        else
                        {
                            LoginManager.Instance.OnBackButtonClicked(null);   
                        }
	                }
				}

				// Delete removes the selected gallery design only when its panel is shown and no
				// NGUI input has focus.
				if (SelectedGalleryItem.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeInHierarchy && !UICamera.inputHasFocus && Input.GetKeyDown (KeyCode.Delete)) {
		           DesignManager.Instance.DeleteDesignByUserRequest ();
				}
			}
		}

		// When the editor is off, the rest of Update is needed only for the image editor, a loaded
		// importer object or the shape-capture panel; otherwise it returns here.
		if (ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled) {
			if (ImageEditor.Instance == null && MeshImporter.Instance.CurrentObject == null && !ShapeCapture.Instance.rootPanel.activeSelf) {
				return;
			}
		}

		// Wheel zoom applies when one of these zoomable views is present: importer object, capture
		// panel, enabled editor camera, enabled skateboard camera, or the image editor.
		if (MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeSelf || (ReferenceManagerSplash.Instance.editorShapesCamera && ReferenceManagerSplash.Instance.editorShapesCamera.enabled)
            || (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled) || ImageEditor.Instance != null) 
		{
            // The wheel is ignored while the shape explorer or the level-up stinger is showing.
            if ((ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy) || LevelUpStinger.Instance.IsVisible)
            {
                return;
            }

            float scroll = Input.GetAxis ("Mouse ScrollWheel");
			if (scroll != 0f) 
			{
				if (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled) 
				{
					if (UICamera.hoveredObject.layer == LayerMask.NameToLayer ("3DScene")) 
					{
						// The wheel is scaled for the skateboard view and applied only when the
						// hovered UI object is on the "3DScene" layer; a scroll of -0.1 gives a
						// change of 250.
						float change = -scroll * 2500;
						SkateboardTouchActions.Instance.OnPinchOccurred (change, true);
					}
				} else if (ImageEditor.Instance != null) {
					// The image editor gets the negated wheel value times pinchStep; OnPinch
					// negates it again before passing it on.
					OnPinch (-scroll * pinchStep);
				} else if (MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeSelf || ReferenceManagerSplash.Instance.editorShapesCamera.enabled ) {
                    Transform t;
                    Vector3 position;
                    if (ShapeManager.Instance.IsMouseOverCanvas((Vector2)Input.mousePosition, out t, out position))
                    {
                        // The flag is raised just for this call because OnPinch zooms the shape
                        // view only when it is set. It is dropped afterwards, together with
                        // isMFAction that OnPinch sets, so a wheel zoom does not block the next
                        // tap-selection.
                        isMouse1DownOnCanvas = true;
                        OnPinch(-scroll * pinchStep);
                        isMouse1DownOnCanvas = false;
                        isMFAction = false;
                    }
				} 
			}
		}

		// Camera zoom lasts only while an Alt key is held, and camera pan only while a Control key
		// is held; these are the same modifiers that OnMouse1Down used to choose them.
		if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom && !Input.GetKey (KeyCode.LeftAlt) && !Input.GetKey (KeyCode.RightAlt)) {
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		}

		if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan && !Input.GetKey (KeyCode.LeftControl) && !Input.GetKey (KeyCode.RightControl)) {
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		}
	}

	/// <summary>
	/// True on steps 3 through 5 of the "Bug catcher" tutorial while it is active; step 2 or step 6
	/// returns false. Update uses it to block the hold-to-electrify and hold-to-delete logic.
	/// </summary>
	private bool LightningLocked ()
	{
		if (PopupTutorials.Instance != null && (PopupTutorials.Instance.PopupTutorialActive) && (PopupTutorials.Instance.ActiveTutorialName == "Bug catcher") && (PopupTutorials.Instance.ActiveTutorialStep > 2 && PopupTutorials.Instance.ActiveTutorialStep < 6)) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Chooses what the press will do. Over the canvas it checks, in order: double-click, level-up
	/// stinger, importer or capture, reward panel, skateboard view, and finally the editor handles
	/// and shapes. Otherwise it handles iso-world walking and doors, or clears the canvas flags.
	/// The choice is left in ShapeManager.Instance.currentShapeAction for OnDrag to read.
	/// </summary>
	public void OnMouse1Down (Vector2 position, int id)
	{
        Debug.Log("OnMouse1Down " + position + " id " + id + " touch count " + Input.touchCount);
        // Stored before any early return, so Update sees the latest press position even when
        // ShapeManager is absent.
        lastMousePos = position;
		isMouse1Down = true;
		// While a gear is being adjusted, the press leaves mouseDownLocation and the action
		// untouched, so the adjustment carries on.
		if (ShapeManager.Instance == null || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.AdjustGear) {
			return;
		}
		
		mouseDownLocation = position;
		
		// The action is cleared on every press; the branches below may set a new one, and a plain
		// press leaves it at None.
		ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		
		Transform t = null;
		Vector3 point = Vector3.zero;

        // The canvas path needs one of these views to be active and the press ray to hit the
        // canvas; IsMouseOverCanvas also supplies the hit transform t and the world point.
        if ((ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy || LevelUpStinger.Instance.IsVisible)
            && ShapeManager.Instance.IsMouseOverCanvas (position, out t, out point)) {
				bool multipleTouches = Input.touchCount > 1;
				multipleTouchSinceTouchStarted = multipleTouchSinceTouchStarted || multipleTouches;
				
				float clickTime = Time.time;
				// mouseDownTime is overwritten on every canvas press, so quick repeated presses
				// chain. Presses at 0.0, 0.2 and 0.4 s make the second and the third each count as
				// a double-click.
				isDoubleClick = clickTime - mouseDownTime <= mouseDoubleClickThreshold;
				mouseDownTime = clickTime;

                // Remembered so the following drag rotates the cube instead of the view, and so
                // double-click framing in voxel designs is skipped.
                if(t != null && t.name.Contains ("cameracube"))
                {
                    isClickingCameraCube = true;
                }

				// Every path inside this branch returns, so a double-click never sets an action
				// for a following drag. In non-voxel designs it centres on and selects the hovered
				// shape, resets 3D rotation when a rotate icon is hit, or zooms; in voxel designs
				// it frames the voxel selection.
				if (!multipleTouches && isDoubleClick) 
				{
					if (DesignManager.Instance.RecordingVideo) {
                        return;
                    }
					if (ShapeManager.Instance.GetDesign() == null || ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel) 
					{
						GameObject hoveredShape = ShapeManager.Instance.FindMouseHoveredShape (position);
						if (hoveredShape != null) {
							ShapeManager.Instance.CentreCameraOnShape (hoveredShape);
							ShapeManager.Instance.DeselectAllShapes ();
							ShapeManager.Instance.SelectShapeAtPosition (position, false, false);
						} else {
							if (t && (t.name == "RotateIcon" || t.name == "Rotate3DIcon")) {
								if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Voxel) {
									ShapeManager.Instance.Reset3DRotation (ShapeManager.Instance.selectedShapes [0]);
									isDoubleClick = false;
									return;
								}
							}
							if (ShapeManager.Instance.GetDesign() != null && !ShapeManager.Instance.groupingActive) {
								// The same temporary-flag pattern as the wheel: the flag is raised
								// only around ZoomEvent, and isMFAction and the action are cleared
								// afterwards.
								isMouse1DownOnCanvas = true;
								ShapeManager.Instance.ZoomEvent (true);
								isMouse1DownOnCanvas = false;
								isMFAction = false;
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
							}
						}
					} else if (ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel && !isClickingCameraCube) 
					{	//cant align camera to voxel selections in tutorials because the voxels don't go through the expected mouse down/drag processes
                        if(!GameMaker.Instance.activeGame || !GameMaker.Instance.activeGame.tutorial) 
                        {
						    // The selection is rebuilt from the voxels under the cursor. The
						    // camera then targets the centre of their world-space bounding box, at
						    // a distance equal to its diagonal. For voxels at (0,0,0) and (2,2,1)
						    // the centre is (1,1,0.5) and the distance is 3; with no voxels
						    // selected the view is reset.
						    if (ReferenceManagerStart.Instance.selectableCamera.isSelected || GameMaker.Instance.gameState == GameState.Playing) 
						    {
							    World.Instance.modifyTerrain.ClearSelection ();
							    World.Instance.modifyTerrain.MouseActivity (position, false, true, false, position);

							    if (World.Instance.modifyTerrain._selectedPoints.Count > 0) 
							    {
								    // Extents start at opposite infinities, so the first voxel
								    // sets both the minimum and the maximum.
								    Vector3 minExtents = new Vector3 (float.MaxValue, float.MaxValue, float.MaxValue);
								    Vector3 maxExtents = new Vector3 (float.MinValue, float.MinValue, float.MinValue);
								    foreach (PicaVoxel.PicaVoxelPoint p in World.Instance.modifyTerrain._selectedPoints) 
								    {
									    Vector3 worldPos = World.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition (p.X, p.Y, p.Z);
									    for (int i = 0; i < 3; i++) 
									    {
										    if (minExtents [i] > worldPos [i])
											    minExtents [i] = worldPos [i];
										    if (maxExtents [i] < worldPos [i])
											    maxExtents [i] = worldPos [i];
									    }
								    }
								    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().SetTargetPosition ((maxExtents + minExtents) / 2f, (maxExtents - minExtents).magnitude, ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform> ());
							    } else {
								    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().ResetView (ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform> ());
							    }
						    } else
						    {
							    // Outside camera-selected and play modes, a double-click resets
							    // the view unless it lands on the selection box.
							    if (!World.Instance.modifyTerrain.IsMouseClickOnBox (position)) {
								    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().ResetView (ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform> ());
							    }
						    }
                        }

                    }
					isDoubleClick = false;
					return;
				}
                else if(LevelUpStinger.Instance.IsVisible)
                {
                    // While the stinger is visible, only its exit button does anything; every
                    // other press is consumed by the return.
                    if(t && t.name == "exit_button")
                    {
                        LevelUpStinger.Instance.Close(false);
                    }
                    return;
                } else if (MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy)
                {
                    // In the importer or capture views: rotate handles start an axis rotation
                    // around the hit point. Background, base, imported-mesh layer hits, or any hit
                    // while the capture panel is active start an orbit, unless the hovered object
                    // is on the UI layer. Anything else cancels the canvas flags.
                    if (t)
                    {
                        if (t.name.Contains("rotate_"))
                        {
                            if (t && t.name == "rotate_x")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dx;
                            }
                            else if (t && t.name == "rotate_y")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dy;
                            }
                            else if (t && t.name == "rotate_z")
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dz;
                            }
                            lastMousePositionOnCanvas = point;
                        }
                        else if (t.name.Contains("background") ||
                                 t.name.Contains("base") || 
                                 t.gameObject.layer == LayerMask.NameToLayer("ImportedMesh") || 
                                 ShapeCapture.Instance.rootPanel.activeSelf || 
                                (ShapeCapture.Instance.rootPanel.activeSelf && t.name == "Hitbox"))
                        {
                            if (UICamera.hoveredObject.layer != LayerMask.NameToLayer("UI"))
                            {
                                ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
                            }
                        }  
                        else
                        {
                            isMouse1DownOnCanvas = false;
                            isMouse1DownOn3DView = false;
                        }

                    }
                    else
                    {
                        isMouse1DownOnCanvas = false;
                        isMouse1DownOn3DView = false;
                    }
                }
                else if (CompleteStepsHandler.Instance != null && CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy)
                {
                    // Only a hit whose name contains "reward" counts as claiming the reward; other
                    // presses on the panel do nothing.
                    if (t && t.name.Contains("reward"))
                    {
                        ChallengeManager.Instance.RewardClicked();
                    }
                }
				else if (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled) 
				{
					// The skateboard view takes this press, so OnPinch forwards pinches there and
					// the shape canvas is not tap-selected.
					isMouse1DownOnCanvas = false;
					isMouse1DownOn3DView = true;
				}
				else 
				{
					isMouse1DownOn3DView = false;

					// Editor handles are matched by transform name in this order, and the first
					// match sets the action. The shape editor and camera-cube presses skip all of
					// this, including the camera fallback below.
					if (!ShapeEditor.IsShapeEditorEnabled && !isClickingCameraCube) 
					{
						isMouse1DownOnCanvas = true;
						if (t && t.name.Contains("RotateIcon")) {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate;
						} else if (t && t.name == "BendCenterIcon") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.BendCenter;
						} else if ((t && t.name.Contains("ScaleIcon")) ) {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Scale;
						} else if (t && t.name == "ShearIcon" && ShapeManager.Instance.selectedShapes[0].GetComponent<GFGear>() == null) {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Shear;
						} else if (t && t.name == "ExtrudeIcon") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Extrude;
						} else if (t && t.name == "RaiseIcon") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Raise;
						} else if (t && t.name == "Rotate3DIcon") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3D;
						}
						else if (t && t.name == "rotate_x") {
							// Axis rotations keep the hit point, because OnDrag builds its
							// camera-facing plane through lastMousePositionOnCanvas.
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dx;
							lastMousePositionOnCanvas = point;
						} else if (t && t.name == "rotate_y") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dy;
							lastMousePositionOnCanvas = point;
						} else if (t && t.name == "rotate_z") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dz;
							lastMousePositionOnCanvas = point;
						} else if (t && t.name == "rotate_free") {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Rotate3Dfree;
						} else if (t && t.name.Contains ("DimensionLabel")) {
							ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.SelectDimension;
						}
						else if (t && t.name == "PinSubtractor" && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())
							&& DesignManager.Instance.ownerOfCurrentDesign && DesignManager.Instance.ShouldBeEditable ()) 
						{
							// Drawing a joining rod starts from the pressed pin hole; OnDrag then
							// moves the rod preview, and OnMouse1Up completes it on another pin
							// hole.
							GearsManager.Instance.StartDrawingJoiningRod (t.gameObject);
						} else if (!ColorPicker.isEyeDropperEnabled && World.Instance.isActive && ((t && (t.name == "Hitbox" || t.name == "simpleBase" || t.name.StartsWith ("Chunk"))) || ReferenceManagerEditor.Instance.hitboxCollider.bounds.Contains (ReferenceManagerSplash.Instance.editorShapesCamera.transform.position)) && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())
							&& DesignManager.Instance.ownerOfCurrentDesign) 
						{
							World.Instance.modifyTerrain.MouseActivity (position, true, false, false, Vector2.zero);
						}
						//select a shape by dragging, has to be definitely on the shape, then establish on which axis the drag point exists, check mouse pos against the shape's bounds
						else if (ShapeManager.Instance.selectedShapes.Count > 0 && (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ()) && DesignManager.Instance.ShouldBeEditable ()) {
							// The group king's transform is the reference for building the drag
							// plane when the hit is not a selected shape.
							GameObject g = ShapeManager.Instance.GetGroupKing ();
							
							//if hit shape - don't check boundaries
							if (t != null && ShapeManager.Instance.selectedShapes.Contains (t.gameObject)) {
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
							} else {
								//determine which plane is set up more towards the world's x, y, z
								Vector3 mousePosOnPlane = Vector3.zero;
								Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;

								//plane facing forward is the default
								Plane p = new Plane (Vector3.forward, g.transform.position);
						
								Vector3 camToShape = g.transform.position - cam.transform.position;
								// An angle between 65 and 115 degrees means the shape's forward is
								// roughly perpendicular to the line of sight, so the press is
								// projected on a camera-facing plane through the shape. For
								// example, 90 degrees uses the camera plane, and 10 degrees keeps
								// the world-forward plane.
								float angle = Vector3.Angle (g.transform.forward, camToShape);

								//evaluate if the shape is set up more towards world z
								bool shapeZWorldZ = angle > 65f && angle < 115f;

								//set up a plane parallel to the camera view
								if (shapeZWorldZ) {
									p = new Plane (ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, g.transform.position);
								}
						
								// The press is projected onto the chosen plane, and a move starts
								// only if that point lies inside the selection bounds.
								Ray r = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay (position);
								float hit = 0f;
						
								if (p.Raycast (r, out hit)) {
									mousePosOnPlane = r.GetPoint (hit);
									if (ShapeManager.Instance.IsMouseInSelectedBound (mousePosOnPlane)) {
										ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
									}
								}
							}

							// Stored even when no move was chosen, so the camera fallback below
							// also has a current hit point.
							lastMousePositionOnCanvas = point;
						}

					// With no action chosen, a camera action is picked when both groups hold. The
					// first group covers play mode, an inactive world, the camera outside the
					// hitbox, no terrain action, or a held modifier. The second covers play mode,
					// nothing hit, background, a layer with a selection or a locked tutorial
					// shape, Hero designs, a non-editable or recorded design, or an active world
					// with no terrain action.
					if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None) {
						if ((GameMaker.Instance.gameState == GameState.Playing || !World.Instance.isActive || 
                            ( !ReferenceManagerEditor.Instance.hitboxCollider.bounds.Contains (ReferenceManagerSplash.Instance.editorShapesCamera.transform.position) || 
                                !World.Instance.modifyTerrain.mouseDownWithAction || Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) || Input.GetKey (KeyCode.LeftAlt) || Input.GetKey (KeyCode.RightAlt))) &&
							(GameMaker.Instance.gameState == GameState.Playing || t == null || t.tag == "BackGround" || 
                                (t.tag == "Layer" && ShapeManager.Instance.selectedShapes.Count > 0) || 
                                    ((t.tag == "Layer" && PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked && (PopupTutorials.Instance.ActiveTutorial.lockMovement || ShapeManager.Instance.IsHoveredShapeInLockedShapes(position))))
                                        || (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero) || (DesignManager.Instance.currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign () )
								|| !DesignManager.Instance.ShouldBeEditable () || DesignManager.Instance.RecordingVideo || (World.Instance.isActive && !World.Instance.modifyTerrain.mouseDownWithAction))) {
								// The modifier decides the camera action: Control pans, Alt zooms,
								// and otherwise it orbits; Update drops pan or zoom once its key
								// is released.
								if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl)) {
										ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraPan;
								} else if (Input.GetKey (KeyCode.LeftAlt) || Input.GetKey (KeyCode.RightAlt)) {
									ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraZoom;
								} else {
									ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
								}
								lastMousePositionOnCanvas = point;
						} else if (ShapeManager.Instance.selectedShapes.Count == 0) {
								// With nothing selected, a press on a shape drags it directly: the
								// hovered shape, or every shape sharing its group id, goes into
								// unselectedObjectsMoving and the action becomes Move.
								GameObject hoveredShape = ShapeManager.Instance.FindMouseHoveredShape (position);
								ShapeManager.Instance.unselectedObjectsMoving.Clear ();
							
								if (hoveredShape != null) {
									string groupUID = hoveredShape.GetComponent<ViewShape> ().dataModelShape.modelBase.groupUID;
									// An empty groupUID means the shape is ungrouped. Only then is
									// it moved alone and EvaluateMode called; group members are
									// instead marked Selected one by one.
									if (groupUID != string.Empty) {
										foreach (GameObject g in ShapeManager.Instance.shapes) {
											ViewShape vs = g.GetComponent<ViewShape> ();
											if (vs.dataModelShape.modelBase.groupUID == groupUID) {
												vs.Selected = true;
												ShapeManager.Instance.unselectedObjectsMoving.Add (g);
											}
										}
									} else {
										ShapeManager.Instance.unselectedObjectsMoving.Add (hoveredShape);
										ShapeManager.Instance.EvaluateMode ();
									}
									ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
								}
						}
					}
					}
				}
        } else if (IsoWorld.Instance.visible && IsoWorld.Instance.IsMouseOverWalkableTerrain(position, out t, out point)) {

                // Iso-world presses on walkable terrain do nothing while the daily challenge is
                // shown, when the hero is hit, or while the checkpoint root is active. A
                // "Walkable" hit walks the hero there; other hits are checked for a door trigger.
                if (IsoWorld.Instance.lookingAtDailyChallenge) 
                {

                } else if (t.tag == "hero"){
                
				}
                else if (!ChallengeManager.Instance.checkpointRoot.activeSelf) 
                {
                    if (t.tag == "Walkable") { //walkable without a door - make hero walk
					    IsoWorld.Instance.MoveHeroToLocation (point);
				    } else {
                        DoorEnterTrigger detmp = t.GetComponent<DoorEnterTrigger>();
					    Debug.Log ("DoorEnterTrigger: " + (detmp == null ? "NULL" : detmp.name));
                        if (detmp != null) 
                        {
                            // An offline curriculum door is refused with a message when the user
                            // has code id 0 and the region is not UAE; otherwise curriculum doors
                            // fall through to the checks below.
                            if (detmp.doorType == DoorType.curriculum && !SocialManager.Instance.m_bIsConnectedToInternet && UserSettings.Instance.GetCodeID () == 0 && SocialManager.Instance.activeRegion != EnuRegion.UAE)
                            {
                                string msg = "You'll have to go online to enter [c][F27B7D]Challenge Central[-][/c].";
                                PopupManager.Instance.ShowInfoPopup("Oh no!", msg, "OK", null, string.Empty, PopupType.message);
                            }
					        else
					        {
                                // Offline users cannot enter the arcade, stadium or user-challenge
                                // doors. This return skips the isMFAction reset at the end, so it
                                // is cleared here.
                                if (!SocialManager.Instance.m_bIsConnectedToInternet)
                                {
                                    if (detmp.doorType == DoorType.arcade || 
                                        detmp.doorType == DoorType.stadium || 
                                        detmp.doorType == DoorType.userChallenges)
                                    {
                                        string doorName = (detmp.doorType == DoorType.arcade ? "the Game Zone" :
                                                (detmp.doorType == DoorType.stadium ? "the Competition" : "the Mission Maker"));
                                        string msg = "You need to be online to enter the [c][F27B7D]" + doorName + "[-][/c].";
                                        PopupManager.Instance.ShowInfoPopup("Oh no!", msg, "OK", null, string.Empty, PopupType.message);
                                        isMFAction = false;
                                        return;
                                    }
                                }
                                // A locked game zone shows its own tutorial popup. Otherwise the
                                // hero walks to the door entrance and enters on arrival, provided
                                // the user is offline, the world is available, or the door is
                                // academy, arcade, game or arcadeOuter; any other case shows the
                                // unlocked-at popup.
                                if (detmp.doorType == DoorType.arcade && !SocialManager.Instance.gameZoneAvailableForUser)
                                {
                                    ChallengeManager.Instance.popupTutorialGameZoneLocked.SetActive(true);
                                    ChallengeManager.Instance.popupTutorialIsoWorldStart.SetActive(false);
                                }
                                else if (!SocialManager.Instance.m_bIsConnectedToInternet || 
                                         SocialManager.Instance.worldAvailableForUser || 
                                         detmp.doorType == DoorType.academy ||
                                        detmp.doorType == DoorType.arcade || detmp.doorType == DoorType.game ||
                                        detmp.doorType == DoorType.arcadeOuter)
                                {
                                    IsoWorld.Instance.MoveHeroToLocation(detmp.entranceTransform.position);
                                    ChallengeManager.Instance.ClosePopupTutorials();
                                    detmp.EnterWhenHeroArrives();
                                }
                                else
                                {
                                    ChallengeManager.Instance.popupTutorialUnlockedAt.SetActive(true);
                                    ChallengeManager.Instance.popupTutorialIsoWorldStart.SetActive(false);
                                }
					        }
                        }
				    }
                }
		} else {
			// A press over neither the canvas nor walkable iso terrain cannot become a canvas tap
			// or a skateboard pinch.
			isMouse1DownOnCanvas = false;
			isMouse1DownOn3DView = false;
		}

		// A new press starts with no pinch or pan recorded; the early returns above skip this
		// line.
		isMFAction = false;
    }
    
    /// <summary>
    /// Handles a release. The eyedropper samples first. Inside the editor, Maker3D clean-up runs, a
    /// tap on a handle icon runs that icon's command, and the voxel edit is finished. Then the
    /// minimum size is enforced, a plain tap selects, press flags are reset, and ActionComplete
    /// runs if anything changed.
    /// </summary>
    public void OnMouse1Up (Vector2 position, int id)
	{
		isMouse1Down = false;

		//eyedropper - check for the revert to former tool
		if (ColorPicker.isEyeDropperEnabled) {
			// The colour is sampled at the release point in a coroutine, and nothing else on
			// release runs for the eyedropper.
			StartCoroutine (ColorPicker.GetColorSample (position));
			return;
		}

		// With the shape editor on or the editor off, the release does nothing further, so canvas
		// flags stay as they are until the next press.
		if (ShapeEditor.IsShapeEditorEnabled || ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled) {
			return;
		}

		// In Maker3D, a release also stops the hold particle, unhighlights pin holes, removes
		// unfinished joining rods, and commits bone rotations for owned, editable avatars; if
		// video recording is on, it resumes the completed rotation.
		if (SocialManager.Instance.application == EnuApplication.Maker3D) {
			ShapeManager.Instance.StopParticle ();
			GearsManager.Instance.TogglePinholeHighlight (false, null);
			GearsManager.Instance.DeleteAnyUnstableJoiningRods ();

			if (Controller.Instance.GetAvatar () != null) {
				if ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())) {
					if (DesignManager.Instance.ShouldBeEditable () && Controller.Instance.characterPoser.needsBoneRotationUpdate) {
						Controller.Instance.characterPoser.UpdateBoneRotationValues ();
					}
				}
			}

			if (DesignManager.Instance.RecordingVideo) {
				DesignManager.Instance.ResumeCompletedRotation ();
			}
		}
		
		// Tap handling runs when the editor camera is on, the level-up stinger is visible, or the
		// lucky-dip panel is active.
		if (ReferenceManagerSplash.Instance.editorShapesCamera.enabled || LevelUpStinger.Instance.IsVisible || ShapeExplorer.Instance.luckyDipPanel.activeInHierarchy) {
			//Select shapes on tap when they are not tapping on the UI
			
			Transform t;
			Vector3 position2;
			if (ShapeManager.Instance.IsMouseOverCanvas (position, out t, out position2)) {
				//no drag started, and only a tap
				if (!isDragStarted && (mouseDownLocation - position).sqrMagnitude < MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) {
						if (t && t.name.Contains ("cameracube")) {
							//on mouse down drag - is not registered, because tap works, we need to check for drag still in progress here
							if (!isDraggingCameraCube) {
								CameraCubeController.Instance.MouseClick (t.name);
							}
						} else if (t && t.name == "MenuIcon") {
							ShapeManager.Instance.ToggleMenu ();
						} else if (t && t.name == "MenuBooleanIcon") {
							ShapeManager.Instance.ToggleMenuBoolean ();
						} else if (t && t.name == "BoneTarget") {
							Controller.Instance.characterPoser.SelectBone (t.gameObject);
						} else if (t && t.name == "DeleteIcon") {
							// Non-voxel designs delete the selection and tell the tutorial system;
							// voxel designs set the Delete action and delete the voxel selection.
							// anyActionMade makes the end of this method call ActionComplete.
							if (ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
								ShapeManager.Instance.anyActionMade = true;
								ShapeManager.Instance.DeleteShape (true, false);
								PopupTutorials.Instance.ShapeDeletedFromMenu();
							} else {
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Delete;
								World.Instance.modifyTerrain.DeleteShape ();
							}
						} else if (t && t.name == "ShearIcon" && ShapeManager.Instance.selectedShapes [0].GetComponent<GFGear> () != null) {
							GearsManager.Instance.UpdateGearPanel (!GearsManager.Instance.gearSettingsShowing);
						} else if (t && t.name == "BendIcon") {
							ShapeManager.Instance.ToggleBendMode ();
						} else if (t && t.name == "IntersectIcon") {
							ShapeManager.Instance.ToggleIntersectMode ();
						} else if (t && t.name == "SubtractIcon") {
							ShapeManager.Instance.ToggleSubtractMode ();
                        } else if (t && t.name == "ApplyBooleanIcon") {
                            ShapeManager.Instance.ApplyOrIgnoreBoolean ();
						} else if (t && t.name == "CaptureIcon") {
						    ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Capture;
							World.Instance.modifyTerrain.CaptureShape ();
						} else if (t && t.name == "SnappingIcon") {
							ShapeManager.Instance.ToggleSnapping ();
						} else if (t && t.name == "FlipIcon") {
							if (ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
								ShapeManager.Instance.FlipShape ();
							} else {
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Flip;
								World.Instance.modifyTerrain.FlipShape ();
							}
						} else if (t && t.name == "RaiseIcon") {
							// In help mode, tapping a handle plays its movie instead of running
							// its command; the Rotate and Scale branches below do the same.
							if (HelpManager.Instance.helping) {
								HelpManager.Instance.PlayMovie ("Raise");
							} else if (ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
								ShapeManager.Instance.ResetRaise (true);
							} else {
								ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Raise;
								World.Instance.modifyTerrain.ResetRaise ();
							}
						} else if ((t && t.name.Contains ("DimensionLabel")) || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.SelectDimension) {
							ShapeManager.Instance.uiActionMade = true;
						} else if (t && t.name == "AttachmentPoint") {
							ShapeManager.Instance.SelectAttachmentPoint (t);
						} else if ((t && t.tag == "BackGround") || !t) {
							//avatar game		
							if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Avatar && Controller.Instance.currentMode == "bones") {
								// Tapping the background or empty space in the avatar "bones" mode
								// deselects the bones; in other modes such a tap falls through to
								// tap-selection.
								Controller.Instance.characterPoser.DeselectBones ();
							}
						} else if (t && t.name.Contains ("DuplicateIcon")) {
							if (ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
								ShapeManager.Instance.DuplicateLayers ();
							} else {
								World.Instance.modifyTerrain.DuplicateShape ();
							}
							ShapeManager.Instance.uiActionMade = true;
						} else if (t && t.name.Contains ("GroupIcon")) {
							ShapeManager.Instance.ToggleGrouping ();
							ShapeManager.Instance.uiActionMade = true;
                        } else if (t && (t.name.Contains ("RotateIcon") || t.name.Contains ("Rotate3D") || t.name.Contains ("rotate_"))) {
							if (HelpManager.Instance.helping) {
								HelpManager.Instance.PlayMovie ("Rotate");
							} else if (ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
								ShapeManager.Instance.ToggleRotationHandles ();
							}
							ShapeManager.Instance.uiActionMade = true;
						} else if (t && t.name.Contains ("ScaleIcon")) {
							if (HelpManager.Instance.helping) {
								HelpManager.Instance.PlayMovie ("Scale");
							} else if (ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Shaper || ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel ||ShapeManager.Instance.GetDesign ().designType == EnuDesignType.ToyDesigner) {
                                bool showMessage = true;
                                if (PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked && PopupTutorials.Instance.ActiveTutorialName == "Grow your hair")
                                {
                                    if (PopupTutorials.Instance.ActiveTutorialStep != 2)
                                    {
                                        showMessage = false;
                                    }
                                    else
                                    {
                                        PopupTutorials.Instance.NextPressed(false);
                                    }
                                }
                                if(showMessage)
                                {
								    bool scale = ShapeManager.Instance.ToggleOptionScale ();
								    if (scale) {
									    ShapeManager.Instance.ShowMessageAtTop (LanguageManager.Instance.GetTextValue ("EditorScreenScaleRatioLocked"));
								    } else {
									    ShapeManager.Instance.ShowMessageAtTop (LanguageManager.Instance.GetTextValue ("EditorScreenScaleRatioUnlocked"));
								    }
                                }
							}
							ShapeManager.Instance.uiActionMade = true;
						} else if (t && t.name == "luckydipmachine") {
							ShapeExplorer.Instance.UseLuckyDip ();
						} else if (t && t.tag == "ManipulationControls") {
							// Any other manipulation control was tapped rather than dragged. Help
							// mode plays the matching movie; otherwise a "drag instead" message is
							// shown, localized only in Maker3D.
							bool showGenericMessage = true;
							if (HelpManager.Instance.helping) {
								switch (t.name) {
								case "RotateIcon":
									HelpManager.Instance.PlayMovie ("Rotate");
									showGenericMessage = false;
									break;
								case "ShearIcon":
									HelpManager.Instance.PlayMovie ("Shear");
									showGenericMessage = false;
									break;
								case "ScaleIcon":
									HelpManager.Instance.PlayMovie ("Scale");
									showGenericMessage = false;
									break;
								case "ExtrudeIcon":
									HelpManager.Instance.PlayMovie ("Extrude");
									showGenericMessage = false;
									break;
								}
							}
							if (showGenericMessage) {
                                string notOnTouch = "Please drag instead of tapping";

                                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                                {
                                    notOnTouch = LanguageManager.Instance.GetTextValue("EditorScreenDragNotTap");
                                }

								ShapeManager.Instance.ShowMessageAtTop (notOnTouch);
							}
							ShapeManager.Instance.uiActionMade = true;
						}
					} else if (isDragStarted && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.DrawJoiningRod)//not tap, might be drawing a pin - lets check
					{
						GearsManager.Instance.TogglePinholeHighlight (false, null);
						// After a drag in rod-drawing mode, the rod is completed only when the
						// release is on a PinSubtractor different from the one it started on.
						if (t && t.name == "PinSubtractor" && GearsManager.Instance.pinStart != null && GearsManager.Instance.pinStart != t.gameObject) {
							GearsManager.Instance.pinEnd = t.gameObject;
							GearsManager.Instance.DrawJoiningRod ();
						}
					} else if (t && t.tag == "ManipulationControls") {
						// Ending a drag on a manipulation control counts as a UI action, which
						// prevents tap-selection below.
						ShapeManager.Instance.uiActionMade = true;
					} 


					// Every release over the canvas sends a release call to the voxel editor when
					// the world is active, the eyedropper is off and the design is editable.
					if (!ColorPicker.isEyeDropperEnabled && World.Instance && World.Instance.isActive && ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())) && DesignManager.Instance.ShouldBeEditable ()) {
						World.Instance.modifyTerrain.MouseActivity (position, false, true, false, Vector2.zero);
					}
			} else {
				// Off the canvas, the voxel release is sent only while the current frame is still
				// editing voxels, so a sculpt stroke that ends outside the canvas is still
				// finished.
				if (!ColorPicker.isEyeDropperEnabled && World.Instance && World.Instance.isActive && ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())) && DesignManager.Instance.ShouldBeEditable () && World.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().EditingVoxels != null && World.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().isEditingVoxels) {
                    World.Instance.modifyTerrain.MouseActivity (position, false, true, false, Vector2.zero);
                }
            }
		} else {
			if (!ColorPicker.isEyeDropperEnabled && World.Instance && World.Instance.isActive && ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())) && DesignManager.Instance.ShouldBeEditable () && World.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().EditingVoxels != null && World.Instance.modifyTerrain.voxelObject.GetCurrentFrame ().isEditingVoxels) {
                World.Instance.modifyTerrain.MouseActivity (position, false, true, false, Vector2.zero);
            } 
		}

		//ensure shape hasn't been resized under the minimum dimension		
		if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType != EnuDesignType.Voxel) {
            // Only Scale and Shear change a shape's dimensions, so only they trigger the
            // minimum-size check on the selection.
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Shear) {
				ShapeManager.Instance.AssureMinimalShapeSize (ShapeManager.Instance.selectedShapes);
			}
        }


        Debug.Log("On mouse up. isMouse1DownOnCanvas " + isMouse1DownOnCanvas + " isDragStarted " + isDragStarted);

        // Tap-selection runs only after a canvas press with no completed or UI action, no pinch or
        // pan, no drag, fewer than two touches, and an editable design.
        if (isMouse1DownOnCanvas && !ShapeManager.Instance.anyActionMade && !ShapeManager.Instance.uiActionMade && !isMFAction && !isDragStarted && Input.touchCount < 2 && DesignManager.Instance.ShouldBeEditable ()) {

			if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Shaper && ShapePanelManager.Instance.categoryRootPanel.activeSelf) 
			{
				ShapePanelManager.Instance.CloseCategoryPanel ();
			}
            
			// Left Shift or Left Control is passed as the multi-select modifier.
			bool shiftKeyPressed = Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.LeftControl);
			ShapeManager.Instance.SelectShapeAtPosition (position, shiftKeyPressed, false);
			Debug.Log("on mouse up, select shape at position");

        }
		
		// Press-scoped flags are cleared for the next gesture; the action is cleared only on the
		// paths below or by the next press.
		isMouse1DownOnCanvas = false;
        isClickingCameraCube = false;
        isDraggingCameraCube = false;

		// A completed edit is finalized through ActionComplete. Otherwise, releasing during a
		// camera pan or zoom ends it and clears the pan flags, so the next drag is not routed to
		// OnDragMF.
		if (ShapeManager.Instance.anyActionMade) {
			ShapeManager.Instance.ActionComplete ();
		} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom) {
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
			isMouse3DownOnCanvas = false;
			isDragMFStarted = false;
		}
		// The UI-action flag lasts for one release only.
		ShapeManager.Instance.uiActionMade = false;
	}

	/// <summary>
	/// Marks a third-button press on the canvas or on the skateboard 3D view, so the following drag
	/// pans that view through OnDragMF and OnPanAround.
	/// </summary>
	void OnMouse3Down (Vector2 mousePos)
	{
		lastMousePos = mousePos;
        if (ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.panel.activeInHierarchy)
        {
            Transform t;
            Vector3 position;
            if (ShapeManager.Instance.IsMouseOverCanvas(mousePos, out t, out position))
            {
                isMouse3DownOn3DView = false;
                isMouse3DownOnCanvas = true;
            }
        }

        else if (EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled) 
		{
			// The skateboard view takes the press only when the hovered NGUI object is on the
			// "3DScene" layer.
			if (UICamera.hoveredObject.layer == LayerMask.NameToLayer ("3DScene")) {
				isMouse3DownOnCanvas = false;
				isMouse3DownOn3DView = true;
			}
		}
	}

	void OnMouse3Up (Vector2 mousePos)
	{
		isMouse3DownOnCanvas = false;
		isMouse3DownOn3DView = false;
		isDragMFStarted = false;
	}

	/// <summary>
	/// Main drag step. It rejects jumps and wiggles, and sends pans, zooms and multi-finger moves
	/// elsewhere. It then projects the current and previous screen points onto a plane suited to
	/// the action and calls the matching shape, voxel or camera operation with the two world
	/// points.
	/// </summary>
	void OnDrag (Vector2 position, Vector2 previousPosition, int id, int fingerCount)
	{
        float deltaSqrMagnitude = (position - previousPosition).sqrMagnitude;
        // Steps longer than 1000 px (1,000,000 squared) or NaN are discarded. For example, a step
        // of (600, 900) gives 360,000 + 810,000 = 1,170,000 and is ignored.
        if (deltaSqrMagnitude > 1000000 || float.IsNaN(deltaSqrMagnitude))
        {
            Debug.LogWarning("ignoring OnDrag - deltaSqrMagnitude " + deltaSqrMagnitude);
            return;
        }

        //catch for where mouse 1 up didn't get registered, eg, by dragging over the edge of the window, or the NGUI window closes
        if (Input.GetMouseButton(1) && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit)
        {
            // Unity mouse button 1 is the right button, and holding it forces this drag to orbit
            // whatever was chosen on press.
            ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.CameraOrbit;
        }
        
        // Recorded before the eyedropper and editor checks, so Update's hold test sees pointer
        // movement even when the drag itself is ignored.
        lastMousePos = position;

		if (ColorPicker.isEyeDropperEnabled) 
		{
			return;
		}

		// && binds tighter than ||. The method therefore exits when ShapeManager is missing, or
		// when the editor is off and an existing importer panel is hidden, unless an image editor
		// exists.
		if (ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled && ((MeshImporter.Instance.panel != null) && !MeshImporter.Instance.panel.activeSelf)) 
		{
			if (ImageEditor.Instance == null) 
			{
				return;
			}
		}

		// The camera-cube drag does not return, so the rest of the drag handling still runs for
		// this step.
		if (isClickingCameraCube && CameraCubeController.Instance != null) 
		{
			isDraggingCameraCube = true;
			CameraCubeController.Instance.MouseDrag (position - previousPosition);
		}

		// Mouse-3 presses, multi-finger drags and the camera-pan action are all treated as pans.
		if (isMouse3DownOnCanvas || isMouse3DownOn3DView || fingerCount > 1 || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraPan) 
		{
			OnDragMF (position, previousPosition, id);
			return;
		}
		
		// Camera zoom follows the dominant axis of the step. For example, a step of (3, -8) has
		// |−8| > 3, so it calls OnPinch(8).
		if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraZoom) {
			Vector3 delta = position - previousPosition;
			if (Mathf.Abs (delta.x) > Mathf.Abs (delta.y)) {
				OnPinch (-delta.x);
			} else {
				OnPinch (-delta.y);
			}
			return;
		} 
		
		// With more than one touch, touches whose deltaTime is under 15 are counted; if two or
		// more qualify, this single-pointer path stops. When isDragMFStarted is set with one
		// touch, processing continues.
		if (isDragMFStarted || Input.touchCount > 1) 
		{
			int validFingers = 0;
			if (Input.touchCount > 1) 
			{
				foreach (Touch touch in Input.touches) 
				{
					if (touch.deltaTime < 15) 
					{
						validFingers++;
					}
				}
				if (validFingers > 1) 
				{
					return;
				}
			}
		}

        Vector2 delta2 = position - previousPosition;

        // A zero-length step has nothing to apply.
        if (delta2.sqrMagnitude < Mathf.Epsilon) {
			return;
		}

		//if this is just a drag of a tap wiggle, ignore
		if (!isDragStarted) 
		{
			// Until a drag has started, movement inside the tap radius is ignored, so tap jitter
			// does not move shapes.
			if ((mouseDownLocation - position).sqrMagnitude < MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) 
			{
				return;
			}
		}

		// The shape editor handles its own drags, so none of the projection below runs.
		if (ShapeEditor.IsShapeEditorEnabled) {
			return;
		}

		Vector3 extendedMousePosOnPlane = Vector3.zero;
		Vector3 extendedPrevMousePosOnPlane = Vector3.zero;
		bool didHitPlane = false;

		// inCloseMode means the importer panel shows a loaded object; avatar mode is checked only
		// outside it and decides which object the axis rotation uses.
		bool inCloseMode = MeshImporter.Instance.panel.activeSelf && (MeshImporter.Instance.CurrentObject != null);
		bool inAvatarMode = !inCloseMode && ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Avatar;

		// Both rays come from the editor camera; the rotation branch changes only the plane, not
		// these rays.
		Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay (position);
		Ray prevRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay (previousPosition);

		// Axis rotations project onto a plane facing the camera through the press hit point. The
		// plane normal comes from the importer's model camera in close mode and from the editor
		// camera otherwise.
		if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz || ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dfree) 
		{
			if (ShapeManager.Instance.selectedShapes.Count > 0 || inAvatarMode || inCloseMode) 
			{
				Camera cam = inCloseMode ? MeshImporter.Instance.modelCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
                // The rotation target is the importer object, the avatar's current bone or the
                // first selected shape; here it serves only as a null check before the plane is
                // built.
                GameObject g = inCloseMode ? MeshImporter.Instance.CurrentObject : (inAvatarMode ? Controller.Instance.characterPoser.CurrentBone : ShapeManager.Instance.selectedShapes[0]);

				if (g != null) 
				{
					Plane p = new Plane (cam.transform.forward, lastMousePositionOnCanvas);
					float hit1 = 0f;
					float hit2 = 0f;
					
					// Both rays must hit the plane; if either misses, didHitPlane stays false and
					// no rotation is applied this step.
					if (p.Raycast (ray, out hit1) && p.Raycast (prevRay, out hit2)) {
						extendedMousePosOnPlane = ray.GetPoint (hit1);
						extendedPrevMousePosOnPlane = prevRay.GetPoint (hit2);
						didHitPlane = true;
					}
				}
			}
		} else {
			// The default plane is z = 0 facing world forward, used for camera actions and when
			// nothing is being moved.
			Plane planeToZero = new Plane (Vector3.forward, Vector3.zero);
			GameObject g = ShapeManager.Instance.GetGroupKing ();
			
			// When something is selected, being moved or brushed, and the action is not a camera
			// action, the plane is fitted to that object instead of z = 0.
			if (g != null && (ShapeManager.Instance.selectedShapes.Count > 0 || ShapeManager.Instance.unselectedObjectsMoving.Count > 0 || VoxelPersistance.BrushTransformObject != null)
				&& ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraPan && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraZoom) {
						if (ShapeManager.Instance.mode == ShapeManager.EnuManipulationMode.RovingControls) {
							// Roving controls use the selection's orientation, its stored rotation
							// times the look rotation of its forward and up, and the plane passes
							// through the selection bounds' top-left corner in world space.
							Quaternion toFrom = ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation (ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);
							Vector3 normalOfSelectionPlane = toFrom * Vector3.forward;
							Vector3 worldTopLeftOfShape = g.transform.localToWorldMatrix.MultiplyPoint (ShapeManager.Instance.currentSelectionBounds.center + Vector3.Scale (ShapeManager.Instance.currentSelectionBounds.extents, ShapeManager.Instance.selectionTopLeftNormalised));
							planeToZero = new Plane (normalOfSelectionPlane, worldTopLeftOfShape);
						} else {
							ViewShape vs = (g != null) ? g.GetComponent<ViewShape> () : null;
							if (vs != null && vs.meshForCollision != null) {
								Bounds shapeBounds = vs.meshForCollision.bounds;
								// The point at the centre of the collision mesh bounds, pushed out
								// by the z extent to the front face, converted to world space.
								Vector3 boundCentreToEdge = g.transform.localToWorldMatrix.MultiplyPoint (shapeBounds.center + new Vector3 (0, 0, shapeBounds.extents.z));
								// Plane(normal, d) holds the points where dot(normal, x) + d = 0,
								// so d = -dot(normal, point) puts boundCentreToEdge on the plane.
								planeToZero = new Plane (vs.transform.forward, -Vector3.Dot (vs.transform.forward, boundCentreToEdge));
							}
						}
			} else {
						//if manip mode is being used by the camera, use the forward vector
						float camSide = (ReferenceManagerSplash.Instance.editorShapesCamera.transform.position.z < 0f) ? 1 : -1;
						// The ray's z direction is forced to point from the camera's side toward z
						// = 0, so the plane is always hit. A camera at z = -10 gives camSide 1,
						// and the rays point toward +z.
						ray.direction = new Vector3 (ray.direction.x, ray.direction.y, camSide * Mathf.Abs (ray.direction.z));
						prevRay.direction = new Vector3 (prevRay.direction.x, prevRay.direction.y, camSide * Mathf.Abs (prevRay.direction.z));
			}
			
			float hit1 = 0f;
			float hit2 = 0f;
			// If the fitted plane is missed, a camera-facing plane through the origin is tried
			// before giving up.
			if (planeToZero.Raycast (ray, out hit1) && planeToZero.Raycast (prevRay, out hit2)) {
				extendedMousePosOnPlane = ray.GetPoint (hit1);
				extendedPrevMousePosOnPlane = prevRay.GetPoint (hit2);
				didHitPlane = true;
			} else {
				Plane cameraPlane = new Plane (ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.zero);
				if (cameraPlane.Raycast (ray, out hit1) && cameraPlane.Raycast (prevRay, out hit2)) {
					extendedMousePosOnPlane = ray.GetPoint (hit1);
					extendedPrevMousePosOnPlane = prevRay.GetPoint (hit2);
					didHitPlane = true;
				}
			}
			
			// During rod drawing, the rod preview's free end follows the projected pointer on
			// every step.
			if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.DrawJoiningRod) 
			{
				if (GearsManager.Instance.inProgressRod != null) 
				{
					GearsManager.Instance.inProgressRod.fingerPosition = extendedMousePosOnPlane;
					GearsManager.Instance.inProgressRod.RefreshMesh ();
				}
			}
		}

		// An orbit counts as a drag from its first accepted step; the tap-radius check above has
		// already filtered wiggles.
		if (!isDragStarted && ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraOrbit) {
			isDragStarted = true;
		}

		//sculpting cant be done from eyedropper or isclickingcameracube
		if (!isMFAction && !isClickingCameraCube && !ColorPicker.isEyeDropperEnabled && World.Instance && World.Instance.isActive && ((DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign ())) && DesignManager.Instance.ShouldBeEditable ()) {
			World.Instance.modifyTerrain.MouseActivity (position, false, false, true, previousPosition);
		}

		if (didHitPlane) {
			// The first step past the tap radius with a non-camera action starts the drag and
			// records one transform undo entry before any change. The whole drag therefore undoes
			// as one step, except in the importer, where no entry is recorded.
			if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.None && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit && !isDragStarted) 
			{
				if ((mouseDownLocation - position).sqrMagnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) 
				{
					isDragStarted = true;
					if (MeshImporter.Instance.panel != null && !MeshImporter.Instance.panel.activeSelf) 
					{
						ShapeManager.Instance.AddSelectedAndChildrenToUndo (UndoRedoType.TRANSFORM);
					}
				}
			}

			// Each manipulation receives the projected new and previous world points; voxel
			// designs send Scale, Rotate, Extrude, Raise and Rotate3D to modifyTerrain instead of
			// ShapeManager.
			if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Move) {
				bool shiftKeyPressed = Input.GetKey (KeyCode.LeftShift) ? true : false;
				ShapeManager.Instance.MoveShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, shiftKeyPressed);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Scale) {
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.ScaleShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				} else {
					bool shiftKeyPressed = Input.GetKey (KeyCode.LeftShift) ? true : false;
                    bool altKeyPressed = Input.GetKey(KeyCode.LeftControl) ? true : false;
					ShapeManager.Instance.ScaleShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, shiftKeyPressed, altKeyPressed, -1f, string.Empty, false);
				}
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate) {
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.RotateShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, ShapeManager.Instance.selectionControlsForwardNormalised);
				} else {
					ShapeManager.Instance.RotateShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				}
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.BendCenter) {
                ShapeManager.Instance.AdjustBendCenter(extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Shear) {
				ShapeManager.Instance.ShearShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Extrude) {
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.ExtrudeShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				} else {
					ShapeManager.Instance.ExtrudeShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				}
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Raise) {
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.RaiseShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				} else {
					ShapeManager.Instance.RaiseShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane);
				}
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3D) {
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.RotateShape (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, ShapeManager.Instance.selectionControlsForwardNormalised);
				} else {
					ShapeManager.Instance.RotateShape3D (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, Vector3.one, true);
				}
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dx) {
				// The axis handles constrain RotateShape3D to world x, y or z; Rotate3D and
				// Rotate3Dfree pass Vector3.one with different final flags.
				ShapeManager.Instance.RotateShape3D (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, Vector3.right, false);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dy) {
				ShapeManager.Instance.RotateShape3D (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, Vector3.up, false);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dz) {
				ShapeManager.Instance.RotateShape3D (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, Vector3.forward, false);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.Rotate3Dfree) {
				ShapeManager.Instance.RotateShape3D (extendedMousePosOnPlane, extendedPrevMousePosOnPlane, Vector3.one, false);
			} else if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.CameraOrbit) {
				// Orbit uses the raw screen step delta2, not the plane points, and turns the
				// importer, capture or editor camera, in that order of priority.
				if (MeshImporter.Instance.CurrentObject != null) {
					MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit> ().DoOrbit (delta2);
				} else if (ShapeCapture.Instance.rootPanel.activeSelf) {
					ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit> ().DoOrbit (delta2);
				} else {
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().DoOrbit (delta2);
				}
			}
		}
	}
	
	/// <summary>
	/// Two-finger or mouse-3 pan. The image editor receives the raw screen delta. The shape views
	/// project both points onto a plane in front of the camera and pan by a third of the
	/// world-space difference.
	/// </summary>
	void OnDragMF (Vector3 position, Vector3 previousPosition, int id)
	{
		if (ImageEditor.Instance != null) {
			ImageEditor.Instance.OnBackgroundDragged (null, position - previousPosition);
		}
		
		// With && binding first, this returns when ShapeManager is missing, or when the editor is
		// off and no importer object is loaded; the image editor was already updated above.
		if (ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled && MeshImporter.Instance.CurrentObject == null) {
			return;
		}
		
		isDragMFStarted = true;
		Vector3 normalisedMoveAmount = Vector3.zero;
		
		// Only gestures with at most two touches pan.
		if (Input.touchCount <= 2) {
			// Both flags are rebuilt from the active cameras on every step, so OnPanAround pans
			// the canvas even when the drag began with fingers rather than mouse 3.
			isMouse3DownOnCanvas = ReferenceManagerSplash.Instance.editorShapesCamera.enabled || MeshImporter.Instance.CurrentObject != null;
			isMouse3DownOn3DView = EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled;

			Vector3 extendedMousePosOnPlane = Vector3.zero;
			Vector3 extendedPrevMousePosOnPlane = Vector3.zero;
			Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay (position);
			Ray prevRay = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay (previousPosition);
			// The default plane faces the editor camera at its orbit distance in front of it. The
			// importer and capture cameras instead use their orbit target plus the distance along
			// their forward.
			Plane p = new Plane (ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, ReferenceManagerSplash.Instance.editorShapesCamera.transform.position + ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward * ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().distance);

			if (MeshImporter.Instance.CurrentObject != null) {
				ray = MeshImporter.Instance.modelCamera.ScreenPointToRay (position);
				prevRay = MeshImporter.Instance.modelCamera.ScreenPointToRay (previousPosition);
				p = new Plane (MeshImporter.Instance.modelCamera.transform.forward, MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit> ().target.position + MeshImporter.Instance.modelCamera.transform.forward * MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit> ().distance);
			} else if (ShapeCapture.Instance.rootPanel.activeSelf) {
				ray = ShapeCapture.Instance.CurrentCamera.ScreenPointToRay (position);
				prevRay = ShapeCapture.Instance.CurrentCamera.ScreenPointToRay (previousPosition);
				p = new Plane (ShapeCapture.Instance.CurrentCamera.transform.forward, ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit> ().target.position + ShapeCapture.Instance.CurrentCamera.transform.forward * ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit> ().distance);
			}

			float hit1 = 0f;
			float hit2 = 0f;
			// If either ray misses, both points stay at zero and the resulting shift is zero.
			if (p.Raycast (ray, out hit1) && p.Raycast (prevRay, out hit2)) {
				extendedMousePosOnPlane = ray.GetPoint (hit1);
				extendedPrevMousePosOnPlane = prevRay.GetPoint (hit2);
			}

			// Previous minus current, divided by 3. For example, if the current plane point is
			// (0.6, 0, 0) past the previous one, the shift is (-0.2, 0, 0).
			normalisedMoveAmount = (extendedPrevMousePosOnPlane - extendedMousePosOnPlane) / 3;
			
			OnPanAround (normalisedMoveAmount);
		}
	}

	/// <summary>
	/// A positive or negative zoom amount. The image editor gets it negated and scaled. Otherwise
	/// any non-zoom action is cancelled, so a pinch does not continue a move, and the shape view
	/// zooms only for a canvas press or the importer or capture views.
	/// </summary>
	void OnPinch (float val)
	{
		// The image editor takes every pinch, so none of the shape-view state below changes while
		// it exists.
		if (ImageEditor.Instance != null) {
			ImageEditor.Instance.OnPinchOccurred (-val * zoomMultiplier, true);
		} else {
			if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraZoom) {
				ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
			}
				
			// Zooming here marks the press as a multi-finger action, so the release does not
			// tap-select.
			if (isMouse1DownOnCanvas || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy) 
			{
				if (ShapeManager.Instance != null) {
					ShapeManager.Instance.OnPinchOccurred (val, zoomMultiplier);
				}
				if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
					World.Instance.modifyTerrain.OnPinchOccurred ();
				}
				isMFAction = true;
			}
			else if (isMouse1DownOn3DView && SkateboardTouchActions.Instance != null)
			{
				// The skateboard view receives the pinch scaled by 10.
				SkateboardTouchActions.Instance.OnPinchOccurred(val * 10, true);
			}
		}
	}
	
	/// <summary>
	/// A twist gesture becomes a horizontal orbit of -8 units per unit of twist; for example, 5
	/// gives (-40, 0). It orbits whichever camera is active even without a canvas press, and only
	/// marks isMFAction for canvas, importer or capture presses.
	/// </summary>
	void OnRotate (float val)
	{
		// Any action other than orbit is cancelled, so a twist does not also move or scale a
		// shape.
		if (ShapeManager.Instance != null && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit) {
			ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
		}
		
		Vector2 amount = new Vector2 (-8f * val, 0f);
		if (MeshImporter.Instance.CurrentObject != null) {
			MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit> ().DoOrbit (amount);
		} else if (ShapeCapture.Instance.rootPanel.activeSelf) {
			ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit> ().DoOrbit (amount);
		} else {
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ().DoOrbit (amount);
		}
		
		if (isMouse1DownOnCanvas || MeshImporter.Instance.CurrentObject != null || ShapeCapture.Instance.rootPanel.activeInHierarchy) 
		{
			if (ShapeManager.Instance.GetDesign () != null && ShapeManager.Instance.GetDesign ().designType == EnuDesignType.Voxel) {
				World.Instance.modifyTerrain.OnPinchOccurred ();
			}
			isMFAction = true;
		}
	}

	/// <summary>
	/// Applies a pan shift computed by OnDragMF to the view chosen by the mouse-3 flags; with
	/// neither flag set it does nothing.
	/// </summary>
	void OnPanAround (Vector3 positionShift)
	{
		if (isMouse3DownOnCanvas) {
			if (MeshImporter.Instance.CurrentObject != null) {
				MeshImporter.Instance.modelCamera.GetComponent<CameraOrbit> ().DoPan (positionShift);
			} else if (ShapeCapture.Instance.rootPanel.activeSelf) {
				ShapeCapture.Instance.CurrentCamera.GetComponent<CameraOrbit> ().DoPan (positionShift);
			} else  {
                // Maker3D pans through CameraOrbit, but not while the shape editor is on; other
                // applications move the editor camera directly by the negated shift.
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    if(!ShapeEditor.IsShapeEditorEnabled)
                    {
                        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().DoPan(positionShift);
                    }
                }
                else
                {
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.position -= positionShift;
                }

                // Voxel designs are told about the pan after the camera moves.
                if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                {
                    World.Instance.modifyTerrain.OnPanAround();
                }
            }
            // ShapeManager.OnZoom runs after canvas and capture pans but not importer pans.
            if(MeshImporter.Instance.CurrentObject == null)
            {
                ShapeManager.Instance.OnZoom();
            }
            isMFAction = true;
			// Panning the design view marks it as changed since the last save; importer pans do
			// not.
			if (MeshImporter.Instance.CurrentObject == null) {
				ShapeManager.Instance.viewRotatedSinceSave = true;
			}
		}
		else if (isMouse3DownOn3DView)
		{
			SkateboardTouchActions.Instance.OnPanAroundOccurred(positionShift);
		}
    }

}
