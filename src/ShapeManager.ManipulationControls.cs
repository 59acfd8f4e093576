/*
 * Manages the editor's on-screen shape controls: hit-testing the mouse against the current
 * selection, choosing which object the pointer is over, showing or hiding the control icons, and
 * placing them around the selection bounds. IsMouseOverCanvas runs raycasts in a fixed priority
 * order across several cameras and layer masks, and the first hit wins. CreateManipulationControls
 * and CreateVoxelManipulationControls move the control panel and each icon, then call
 * SetActiveManipulationControls to decide visibility. Visibility depends on _mode, the design
 * type, rotation handles, open menus and tutorial blocks. selectedShapes, currentSelectionBounds
 * (held in the group king's local space) and the control GameObjects are shared by these methods.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using ModelShark;
using Vectrosity;
using DataModel;
using System.Linq;
using FMODUnity;
using Common;
using UnityEngine.Rendering;
using CSG;
using DataModel.CSG;
using static DataModelSerializer;

public partial class ShapeManager : MonoBehaviour
{	
	/// <summary>
	/// Tests a world point against the selection. In roving mode, or with several shapes selected,
	/// the point goes into the group king's local space and is checked against
	/// currentSelectionBounds. With one shape, it is checked against that shape's padded
	/// collision-mesh bounds in its own local space.
	/// </summary>
	public bool IsMouseInSelectedBound(Vector3 mousePos)	
	{
		// When mode is still zero, EvaluateMode runs first so the branches below compare against
		// an evaluated mode.
		if (mode == 0)
			EvaluateMode();
		if (mode == EnuManipulationMode.RovingControls) {
		    // currentSelectionBounds must be expressed in the group king's local space for this
		    // test to hold.
		    Vector3 pos = GetGroupKing(String.Empty).transform.worldToLocalMatrix.MultiplyPoint(mousePos);
		    if (currentSelectionBounds.Contains(pos))
		        return true;
        }
		else if (selectedShapes.Count > 0)
		{					
			if (selectedShapes.Count == 1)		//one part bounds - Only if its not a group
			{
				GameObject sShape = selectedShapes[0];
				ViewShape vShape = sShape.GetComponent<ViewShape>();					
				
				Bounds b = vShape.meshForCollision.bounds;
				// The pad is added to the full size, so each face moves out by paddingMaker3D. For
				// example, size 1 with paddingMaker3D 0.1 gives size 1.2 and extents 0.6 instead
				// of 0.5.
				Vector3 pad = Vector3.one * paddingMaker3D * 2;
			    Bounds padded = new Bounds(b.center, b.size + pad);

				// Mesh bounds are local to the shape, so the mouse point is brought into the
				// shape's local space before the test.
				Vector3 mPos = sShape.transform.worldToLocalMatrix.MultiplyPoint(mousePos);

				if (padded.Contains(new Vector3(mPos.x, mPos.y, mPos.z)))
					return true;
			}
			else											//many part bounds, bounds calculation; Multipart Bounds calcs are meaningless locally across multiple transforms
			{
			    Vector3 pos = GetGroupKing(String.Empty).transform.worldToLocalMatrix.MultiplyPoint(mousePos);
				if (currentSelectionBounds.Contains(pos))
					return true;		
			}         
		}
	    // Reached with no selection or when the point lies outside every tested box.
	    return false;
	}
	
	/// <summary>
	/// Tries raycasts in priority order and returns on the first hit. It returns false only when a
	/// UI layer is hit, which blocks the canvas. Otherwise it falls through to the end and returns
	/// true with a canvas position, even when no collider is hit.
	/// </summary>
	public bool IsMouseOverCanvas(Vector2 currentMousePixels, out Transform hitTransform, out Vector3 mousePositionOnCanvas)
	{
        //Stingers only intercepts
        if (LevelUpStinger.Instance.IsVisible)
        {
            // The Stingers layer is tested through the popups camera, and only while the level-up
            // stinger is visible.
            int layerRacickFilter = (1 << LayerMask.NameToLayer("Stingers"));
            Ray ray = ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels);
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerRacickFilter))
            {
                hitTransform = hit.collider.transform;
                mousePositionOnCanvas = hit.point;
                return true;
            }
        }

        // These steps run only while the mesh importer panel or the shape capture panel is open.
        if ((MeshImporter.Instance != null && MeshImporter.Instance.panel.activeInHierarchy) ||
		    (ShapeCapture.Instance != null && ShapeCapture.Instance.rootPanel.activeInHierarchy))
		{
			// The importer's model camera is used when its panel is active; otherwise the capture
			// panel's current camera is used.
			Camera cam = MeshImporter.Instance.panel.activeInHierarchy ? MeshImporter.Instance.modelCamera : ShapeCapture.Instance.CurrentCamera;
			//First try to select from the Manipulation layer
			int layerRacickFilter = (1 << LayerMask.NameToLayer("ImportedMeshManipulation"));
			Ray ray = cam.ScreenPointToRay(currentMousePixels);
			RaycastHit hit;
			if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerRacickFilter))
			{
				hitTransform = hit.collider.transform;
				mousePositionOnCanvas = hit.point;
				return true;
			}

			//Then the Mesh layer
			layerRacickFilter = (1 << LayerMask.NameToLayer("ImportedMesh") | 1 << LayerMask.NameToLayer("TransparentFX"));
			ray = cam.ScreenPointToRay(currentMousePixels);
			if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerRacickFilter))
			{
				hitTransform = hit.collider.transform;
				mousePositionOnCanvas = hit.point;
				return true;
			}
			
			//Finally the Background object (It's somewhere in between)
			cam = ReferenceManagerSplash.Instance.popupsCamera;
			ray = cam.ScreenPointToRay(currentMousePixels);
			if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerRacickFilter) && hit.collider.name.Contains("model_background"))
			{
				hitTransform = hit.collider.transform;
				mousePositionOnCanvas = hit.point;
				return true;
			}
		}
		
		//Then try to select from the popups camera (Cube for guide)
		int popupsFilter = (1 << LayerMask.NameToLayer("Popups"));
		Camera popupsCam = ReferenceManagerSplash.Instance.popupsCamera;
		Ray popupsRay = popupsCam.ScreenPointToRay(currentMousePixels);
		RaycastHit popupsHit;
		if (Physics.Raycast(popupsRay, out popupsHit, Mathf.Infinity, popupsFilter) && popupsHit.collider.name.Contains("cameracube"))
		{
			hitTransform = popupsHit.collider.transform;
			mousePositionOnCanvas = popupsHit.point;
			return true;
		}
		
		//Colour zones
        if (CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy)
        {
            // The DropDown layer is tested only while the standard reward panel is active.
            int layerRacickFilter = (1 << LayerMask.NameToLayer("DropDown"));
            Ray ray = ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels);
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerRacickFilter))
            {
                hitTransform = hit.collider.transform;
                mousePositionOnCanvas = hit.point;
                return true;
            }
        }

        //ShapeExplorer
        if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            // The ShapeExplorer and ColorScrollLayer layers are tested only while the explorer
            // root is active.
            int lexFilter = (1 << LayerMask.NameToLayer("ShapeExplorer") | 1 << LayerMask.NameToLayer("ColorScrollLayer"));
            Ray lexRay = ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(currentMousePixels);
            RaycastHit lexHit;
            if (Physics.Raycast(lexRay, out lexHit, Mathf.Infinity, lexFilter))
            {
                hitTransform = lexHit.collider.transform;
                mousePositionOnCanvas = lexHit.point;
                return true;
            }
        }

        //First try to select from the UILayer, UI bars and the drawer, moviePlayer and popups layer
        int uiFilter = (1 << LayerMask.NameToLayer("UILayer") | 1 << LayerMask.NameToLayer("UIBars") | 1 << LayerMask.NameToLayer("PopupLoadDrawerItems") | 1 << LayerMask.NameToLayer("MoviePlayer") | 1 << LayerMask.NameToLayer("Popups"));
        Ray uiRay = ReferenceManagerStart.Instance.otherUICamera.ScreenPointToRay(currentMousePixels);
        RaycastHit uiHit;
        if (Physics.Raycast(uiRay, out uiHit, Mathf.Infinity, uiFilter))
        {
            hitTransform = null;
            mousePositionOnCanvas = Vector3.zero;
            return false;
        }
        //Then try to select from the Manipulation layer
        Camera editorCamera = EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled ? EventManager.skateboard3DCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
        int layerFilter = (1 << LayerMask.NameToLayer("ManipulationControls"));
        Ray ray2 = editorCamera.ScreenPointToRay(currentMousePixels);
        RaycastHit hit2;
        if (Physics.Raycast(ray2, out hit2, Mathf.Infinity, layerFilter))
        {
            hitTransform = hit2.collider.transform;
            mousePositionOnCanvas = hit2.point;
            return true;
        }
        //Then the Shape layer
        if (editCanvasSaveInfo.designType == EnuDesignType.Doodler)
            layerFilter = (1 << LayerMask.NameToLayer("Shapes") | 1 << LayerMask.NameToLayer("SaveOptionLayer") | 1 << LayerMask.NameToLayer("SelectFileLayer"));
        else if(editCanvasSaveInfo.designType == EnuDesignType.Voxel)
            layerFilter = (1 << LayerMask.NameToLayer("Shapes") |  1 << LayerMask.NameToLayer("SelectFileLayer"));
        else
            layerFilter = (1 << LayerMask.NameToLayer("Shapes"));
        editorCamera =  EventManager.skateboard3DCamera &&  EventManager.skateboard3DCamera.enabled ? EventManager.skateboard3DCamera : ReferenceManagerSplash.Instance.editorShapesCamera; 
        ray2 = editorCamera.ScreenPointToRay(currentMousePixels);
        // A shape hit is ignored while the importer panel is active.
        if (Physics.Raycast(ray2, out hit2, Mathf.Infinity, layerFilter) && !MeshImporter.Instance.panel.activeInHierarchy)
        {
            hitTransform = hit2.collider.transform;
            mousePositionOnCanvas = hit2.point;
            return true;
        }

		//Then just capture the mouse position
		editorCamera = EventManager.skateboard3DCamera && EventManager.skateboard3DCamera.enabled ? EventManager.skateboard3DCamera : MeshImporter.Instance.panel.activeSelf ? MeshImporter.Instance.modelCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
		// The Vector2 is widened with z of zero, so the point is taken at zero distance from the
		// camera.
		mousePositionOnCanvas = editorCamera.ScreenToWorldPoint(currentMousePixels);
		ray2 = editorCamera.ScreenPointToRay(currentMousePixels);
		// The transform comes from the last shape mask, but the method returns true whether or not
		// this cast hits.
		if (Physics.Raycast(ray2, out hit2, Mathf.Infinity, layerFilter))
		{
			hitTransform = hit2.collider.transform;
		}
		else
		{
			hitTransform = null;
		}

		return true;
	}

    /// <summary>
    /// The Vector3 is narrowed to a Vector2 when passed on, so z is dropped. A shape counts as
    /// locked if the active, still-locked tutorial lists its shape ID, or if IsShapeLocked says so
    /// for the current canvas.
    /// </summary>
    public bool IsHoveredShapeInLockedShapes(Vector3 mousePos)
    {
        GameObject groupKing = FindMouseHoveredShape(mousePos);
        if (groupKing == null)
            return false;
        ViewShape viewShape = groupKing.GetComponent<ViewShape>();
        if (viewShape != null &&
            PopupTutorials.Instance.ActiveTutorial != null &&
            !PopupTutorials.Instance.ActiveTutorial.unlocked &&
            PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(viewShape.dataModelShape.modelBase.shapeID))
        {
            return true;
        }
        if (viewShape != null && IsShapeLocked(editCanvasSaveInfo, viewShape.dataModelShape))
            return true;
        return false;
    }
	
	/// <summary>
	/// Casts along the Shapes layer from the editor shapes camera. Only a collider tagged Layer is
	/// returned; any other result gives null.
	/// </summary>
	public GameObject FindMouseHoveredShape(Vector2 mousePos)
	{
	    int filter = (1 << LayerMask.NameToLayer("Shapes"));

	    var ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(mousePos);
	    RaycastHit hit;
	    GameObject mouseHoverShape = null;
	    if (Physics.Raycast(ray, out hit, Mathf.Infinity, filter))
	    {
	        if (hit.collider && hit.collider.tag == "BackGround")
	        {
	            // If the first hit is the background, the ray restarts just past the hit point,
	            // pushed along by surfaceThicknessThreshold, so a shape behind the background can
	            // still be found. The tag check below then reads the second cast's result.
	            ray.origin = hit.point + surfaceThicknessThreshold * ray.direction;
	            Physics.Raycast(ray, out hit, Mathf.Infinity, filter);
	        }
	        if (hit.collider && hit.collider.tag == "Layer")
	        {
	            mouseHoverShape = hit.collider.gameObject;
	        }
	    }

	    return mouseHoverShape;
	}
    
    /// <summary>
    /// Hides every control icon and the attachment points. With respectGrouping true, the axis
    /// lines stay as they are.
    /// </summary>
    public void HideManipulationControls(bool respectGrouping = false)
	{
		if (_menu != null)
			_menu.SetActive(false);
        // _delete is hidden only when there is no _menuItemParent, matching how
        // SetActiveManipulationControls chooses between the two.
        if (_menuItemParent != null)
            _menuItemParent.SetActive(false);
        else if (_delete != null)
            _delete.SetActive(false);
        if (_rotate != null)
			_rotate.SetActive(false);
		if (_shear != null)
			_shear.SetActive(false);
        if (_scale != null)
            _scale.SetActive(false);
        if (_capture != null)
        	_capture.SetActive(false);
        if (rotationHandles != null)
            rotationHandles.SetActive(false);
    	if (_3DlinesX != null && !respectGrouping)
			_3DlinesX.active = false;
		if (_3DlinesY != null && !respectGrouping)
		  	_3DlinesY.active = false;
        if (_3DlinesZ != null && !respectGrouping)
            _3DlinesZ.active = false;
        if (_3DlinesPreviousX != null && !respectGrouping)
            _3DlinesPreviousX.active = false;
        if (_3DlinesPreviousY != null && !respectGrouping)
            _3DlinesPreviousY.active = false;
        if (_attachmentPoints != null)
        {
            foreach (GameObject att in _attachmentPoints)
                att.SetActive(false);
        }
    }

    /// <summary>
    /// Projects the eight corners of the box into screen pixels through the editor shapes camera
    /// and returns the smallest Rect that encloses them. Depth is dropped when each point becomes a
    /// Vector2. For example, corners landing at x 100 to 300 and y 50 to 120 give Rect(100, 50,
    /// 200, 70).
    /// </summary>
    private Rect RectWithBounds(Bounds bounds)
    {
        var v3Center = bounds.center;
        var v3Extents = bounds.extents;
        
        var corners = new List<Vector2> 
        {
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x - v3Extents.x, v3Center.y - v3Extents.y, v3Center.z - v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x + v3Extents.x, v3Center.y - v3Extents.y, v3Center.z - v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x - v3Extents.x, v3Center.y - v3Extents.y, v3Center.z + v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x + v3Extents.x, v3Center.y - v3Extents.y, v3Center.z + v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x - v3Extents.x, v3Center.y + v3Extents.y, v3Center.z - v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x + v3Extents.x, v3Center.y + v3Extents.y, v3Center.z - v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x - v3Extents.x, v3Center.y + v3Extents.y, v3Center.z + v3Extents.z)),
			ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(v3Center.x + v3Extents.x, v3Center.y + v3Extents.y, v3Center.z + v3Extents.z))
		};
        
        // Min and max start from a real corner, so the loop only ever widens them.
        var v3Min = corners[0];
        var v3Max = corners[0];
        
        foreach (var v3 in corners) {
            v3Min = Vector2.Min(v3Min, v3);
            v3Max = Vector2.Max(v3Max, v3);
        }
        
        return new Rect(v3Min.x, v3Min.y, v3Max.x - v3Min.x, v3Max.y - v3Min.y);
    }

    public void RefreshShapeControls()
    {
        SetActiveManipulationControls();
    }

    /// <summary>
    /// Does nothing while grouping is active, so the controls keep their current state. Otherwise
    /// it toggles each control for the current _mode, and each icon can also be blocked by a
    /// tutorial through its string key.
    /// </summary>
    private void SetActiveManipulationControls(bool showIcons = true)
	{
		if (groupingActive)
			return;
        var isGear = false;
        // isGear reads only the first selected shape and is computed only for non-voxel designs.
        if(editCanvasSaveInfo.designType != EnuDesignType.Voxel) isGear = selectedShapes.Count > 0 && selectedShapes[0].GetComponent<ViewShape>().IsGear;
        // Rotation handles are always treated as off in Gears designs. When they are on, most
        // icons below are hidden.
        bool _rotationHandlesOn = rotationHandlesOn && !(editCanvasSaveInfo.designType == EnuDesignType.Gears);
        // Boolean mode or hideShapeControls suppress every icon that depends on showIcons.
        showIcons = showIcons && !booleanModeActive && !hideShapeControls;
        switch (_mode)
        {
            case (EnuManipulationMode.RovingControls):
                
                if(_menu)
                    _menu.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("menu"));
				
		        // In Gears designs, rotate shows only when the proportional-scale option is set.
		        _rotate.SetActive(showIcons && (editCanvasSaveInfo.designType != EnuDesignType.Gears || GetOptionScaleProportional()) && !PopupTutorials.Instance.ControlBlockedByTutorial("rotate"));
                _scale.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("scale"));
			    // Shear never shows in Voxel designs. In Gears designs it shows only when the
			    // first selected shape is a gear whose mesh name contains custom.
			    bool enableShear = !_rotationHandlesOn && showIcons && editCanvasSaveInfo.designType != EnuDesignType.Voxel && (editCanvasSaveInfo.designType != EnuDesignType.Gears || (isGear && selectedShapes[0].GetComponent<ViewShape>().dataModelMesh.meshName.Contains("custom"))) && !PopupTutorials.Instance.ControlBlockedByTutorial("shear");
                _shear.SetActive(enableShear);
                
                if (_snapping)
                    _snapping.SetActive(editCanvasSaveInfo.designType != EnuDesignType.Voxel && editCanvasSaveInfo.designType != EnuDesignType.Gears && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("snap"));
                if (_capture)
                    _capture.SetActive(editCanvasSaveInfo.designType == EnuDesignType.Voxel && editCanvasSaveInfo.designType != EnuDesignType.Gears && showIcons);
                _flip.SetActive(!_rotationHandlesOn && editCanvasSaveInfo.designType != EnuDesignType.Gears && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("flip"));
                _duplicate.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("copy"));
                if (_group)
                    _group.SetActive(!_rotationHandlesOn && showIcons && editCanvasSaveInfo.designType == EnuDesignType.Shaper && !PopupTutorials.Instance.ControlBlockedByTutorial("group"));

                //Change the icon if its gears
                UISprite shearSprite = _shear.transform.Find("Background").GetComponent<UISprite>();
                // The shear sprite is changed only while shear is active. Gears get the cogger
                // sprite, tinted by whether gear settings are showing. Other shapes get the skew
                // sprite, and the button is disabled in Gears designs.
                UIButtonSelectable buttonSelectable = _shear.GetComponent<UIButtonSelectable>();
			    if (isGear)
			    {
					if (_shear.activeSelf)
					{
						shearSprite.spriteName = "edit-cogger";
						shearSprite.color = GearsManager.Instance.gearSettingsShowing ? GearsManager.Instance.selectedColour : GearsManager.Instance.defaultColour;
					}
			    }
                else
                {
                    if (_shear.activeSelf)
                    {
                        shearSprite.spriteName = "MAK_Shape Control__Skew";
                        buttonSelectable.isEnabled = !(editCanvasSaveInfo.designType == EnuDesignType.Gears);
                    }
                }
				// The menu items show when the menu is expanded or when no menu object exists.
				// Without _menuItemParent, the delete control stands in for them.
				if (_menuShowing || _menu == null)
                {
                    if(_menuItemParent)
                        _menuItemParent.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("menu"));
                    else
                        _delete.SetActive(!_rotationHandlesOn && showIcons);
                }
                else
                {
                    if (_menuItemParent)
                        _menuItemParent.SetActive(false);
                    else
                        _delete.SetActive(false);
                }
                if (_menuBoolean != null)
				{
				    // The boolean menu and its items are shown only for design types other than
				    // ToyDesigner, Voxel and Gears.
				    if (editCanvasSaveInfo.designType != EnuDesignType.ToyDesigner && editCanvasSaveInfo.designType != EnuDesignType.Voxel && editCanvasSaveInfo.designType != EnuDesignType.Gears)
				    {
				        _menuBoolean.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("boolean"));
				        if (_menuBooleanShowing)
				        {
				            if (_menuBooleanItemParent)
				                _menuBooleanItemParent.SetActive(!_rotationHandlesOn && showIcons && !PopupTutorials.Instance.ControlBlockedByTutorial("boolean"));
				        }
				        else
				        {
				            if (_menuBooleanItemParent)
				                _menuBooleanItemParent.SetActive(false);
				        }
				    }
				    else
				    {
				        _menuBoolean.SetActive(false);
				        _menuBooleanItemParent.SetActive(false);
				    }
				}

                if (rotationHandles)
                    rotationHandles.SetActive(_rotationHandlesOn);

                // In roving mode the attachment points are always hidden.
                if (_attachmentPoints != null)
                {
                    foreach (GameObject att in _attachmentPoints)
                        att.SetActive(false);
                }

                ReferenceManagerStart.Instance.dimensionsButton.enabled = true;

                break;
            // Attachment mode hides the menus, rotate, shear, scale, capture and rotation handles,
            // shows every attachment point and disables the dimensions button. _flip, _duplicate,
            // _snapping, _group and _menuBoolean are not changed here, so they keep their previous
            // state.
            case (EnuManipulationMode.Attachment):
                
                if (_menu != null)
                    _menu.SetActive(false);
                if (_menuItemParent)
                    _menuItemParent.SetActive(false);
                else
                    _delete.SetActive(false);
                if (_menuBooleanItemParent)
                    _menuBooleanItemParent.SetActive(false);
                
				_rotate.SetActive(false);
                    
                _shear.SetActive(false);
                _scale.SetActive(false);
                if (_capture)
                    _capture.SetActive(false);
                if (rotationHandles)
                    rotationHandles.SetActive(false);
                
                if (_attachmentPoints != null)
                {
                    foreach (GameObject att in _attachmentPoints)
                        att.SetActive(true);
                }

                ReferenceManagerStart.Instance.dimensionsButton.enabled = false;

                break;
        }
	}

    /// <summary>
    /// Instantiates a control from a prefab, names and tags it, and parents it under the given
    /// transform, or under the manipulation panel when no parent is given. It also takes the
    /// panel's layer.
    /// </summary>
    private GameObject CreateManipulationControl(GameObject prefab, string name, Transform parent = null)
	{
	    var go = (GameObject) Instantiate(prefab);
		go.name = name;

		if (!parent)
		    parent = panelManipulationControl.transform;

		// Assigning transform.parent keeps the world transform, so the local scale is reset to one
		// afterwards.
		go.transform.parent = parent;
		go.tag = "ManipulationControls";
		go.transform.localScale = Vector3.one;
        go.layer = panelManipulationControl.layer;
		
		// For the listed icon prefabs, except one named Rotate3DIcon, a child UISprite is
		// registered as a valid help button. The SlicedSprite (WhiteSquare) child is preferred
		// over the Icon child.
		if(prefab == rotateIcon || prefab == scaleIcon || prefab == shearIcon || prefab == intersectIcon || prefab == snappingIcon || prefab == subtractIcon || prefab == raiseIcon || prefab == extrudeIcon || prefab == flipIcon || prefab == groupIcon)
		{
            if (name != "Rotate3DIcon")
            {
                if (go.transform.Find("SlicedSprite (WhiteSquare)") != null)
                {
                    HelpManager.Instance.validHelpButtons.Add(go.transform.Find("SlicedSprite (WhiteSquare)").GetComponent<UISprite>());
				}
				else if (go.transform.Find("Icon") != null)
				{
					HelpManager.Instance.validHelpButtons.Add(go.transform.Find("Icon").GetComponent<UISprite>());
				}
			}
		}

        return go;
	}

	///<summary>Sets the editor camera to the birds-eye view.</summary>
	public void SetBirdsEyeView()
	{
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().BirdsEyeView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
	}

    /// <summary>
    /// Coroutine that waits one frame, then syncs each toggle button's selected state with the
    /// group king's data model and the open menus. It logs a warning and stops if shapes are
    /// selected but there is no group king.
    /// </summary>
    private IEnumerator SetIconState()
    {
        yield return null;
        if (selectedShapes != null && selectedShapes.Count > 0)
        {
            if (GetGroupKing(String.Empty) == null)
            {
                Debug.LogWarning(" There's shapes selected but no group king. This should not be possible.");
                yield break;
            }
            ViewShape kingShape = GetGroupKing(String.Empty).GetComponent<ViewShape>();
            if (_intersect && _subtract && kingShape != null)
            {
                UIButtonSelectable selectIntersect = _intersect.GetComponent<UIButtonSelectable>();
                UIButtonSelectable selectSubtract = _subtract.GetComponent<UIButtonSelectable>();
                        
                bool isIntersect, isSubtract;

                // Both flags come from the king's CSG modifier type, so at most one of intersect
                // and subtract is shown as selected.
                isIntersect = kingShape.dataModelShape.GetCSGType() == ModifierType.INTERSECT;
                isSubtract = kingShape.dataModelShape.GetCSGType() == ModifierType.SUBTRACT;

                selectIntersect.ChangeSelection(isIntersect);
                selectSubtract.ChangeSelection(isSubtract);
            }

            _snapping.GetComponent<UIButtonSelectable>().ChangeSelection(kingShape.dataModelShape.modelBase.isSnapping);
            // The flip flag is picked by the first non-zero axis of
            // selectionControlsRightNormalised: x uses isFlipped, then y uses isFlippedY, and
            // otherwise isFlippedZ is used. For example, (0, 1, 0) reads isFlippedY.
            _flip.GetComponent<UIButtonSelectable>().ChangeSelection(selectionControlsRightNormalised.x != 0 ? kingShape.dataModelShape.modelBase.isFlipped : (selectionControlsRightNormalised.y != 0)? kingShape.dataModelShape.modelBase.isFlippedY : kingShape.dataModelShape.modelBase.isFlippedZ);
            _menu.GetComponent<UIButtonSelectable>().ChangeSelection(_menuShowing);
            _menuBoolean.GetComponent<UIButtonSelectable>().ChangeSelection(_menuBooleanShowing);
        }
    }

    /// <summary>
    /// Places the controls around the selection: the panel at the bounds' centre (bounds in the
    /// group king's space, turned by rotation), menu and rotate at the top corners, shear and
    /// scale at the bottom ones, then shows those the mode allows.
    /// </summary>
    private void CreateManipulationControls(Bounds bounds, Quaternion rotation)
    {
        // The bounds are taken to be in the group king's local space. The centre is moved into
        // world space, and the extents are scaled by the absolute lossy scale so mirrored shapes
        // still give positive offsets. For example, extents (1, 2, 0.5) with lossyScale (2, -1, 1)
        // give e = (2, 2, 0.5), which puts the menu at offset (-2, 2, 0).
        GameObject king = GetGroupKing();
        Vector3 centre = king != null ? king.transform.TransformPoint(bounds.center) : bounds.center;
        Vector3 e = king != null ? Vector3.Scale(bounds.extents, new Vector3(Mathf.Abs(king.transform.lossyScale.x), Mathf.Abs(king.transform.lossyScale.y), Mathf.Abs(king.transform.lossyScale.z))) : bounds.extents;
        panelManipulationControl.transform.position = centre;
        panelManipulationControl.transform.rotation = rotation;
        // Offsets lie in the panel's XY plane with z of zero. They are turned by the panel
        // rotation inside PlaceControl.
        PlaceControl(_menu, new Vector3(-e.x, e.y, 0f));
        PlaceControl(_rotate, new Vector3(e.x, e.y, 0f));
        PlaceControl(_shear, new Vector3(-e.x, -e.y, 0f));
        PlaceControl(_scale, new Vector3(e.x, -e.y, 0f));
        PlaceControl(_capture, new Vector3(0f, e.y, 0f));
        if (rotationHandles != null)
        {
            rotationHandles.transform.position = centre;
            rotationHandles.transform.rotation = rotation;
        }
        // The attachment display is built before SetActiveManipulationControls, whose Attachment
        // case then shows each point in _attachmentPoints.
        if (_mode == EnuManipulationMode.Attachment)
            CreateAttachmentDisplay();
        SetActiveManipulationControls();
    }

    /// <summary>
    /// Null controls are skipped. The offset is rotated by the panel's rotation but not scaled,
    /// then added to the panel position.
    /// </summary>
    private void PlaceControl(GameObject control, Vector3 offset)
    {
        if (control != null)
            control.transform.position = panelManipulationControl.transform.position + panelManipulationControl.transform.rotation * offset;
    }

    /// <summary>
    /// The voxel brush gets the same controls as a shape selection, around its world bounds.
    /// </summary>
    private void CreateVoxelManipulationControls(Bounds bounds, Quaternion rotation)
    {
        // With no brush object, every control and the axis lines are hidden, and nothing is
        // placed.
        if (VoxelPersistance.BrushTransformObject == null)
        {
            HideManipulationControls(false);
            return;
        }
        // The brush is moved to the world centre with no rotation. The selection bounds become a
        // zero-centred box of the same size, which IsMouseInSelectedBound then tests in the group
        // king's local space.
        Bounds local = new Bounds(Vector3.zero, bounds.size);
        VoxelPersistance.BrushTransformObject.transform.position = bounds.center;
        VoxelPersistance.BrushTransformObject.transform.rotation = Quaternion.identity;
        currentSelectionBounds = local;
        CreateManipulationControls(local, rotation);
    }
}
