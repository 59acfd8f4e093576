/*
 * Manages which shapes on the editing canvas are selected, and the state that follows from that
 * selection. Selection changes go through SelectShapeAtPosition or SelectOrDeselectShape into the
 * shared selectedShapes list. OnSelectionChanged and CalculateBounds then rebuild the combined
 * bounds in the group king's local space and the manipulation controls. A group exists only as a
 * groupUID string shared by the shapes' models, with one member flagged isGroupKing as its anchor.
 * GetGroupKing resolves that anchor, but an imported mesh, the voxel brush or a set of unselected
 * moving shapes takes priority over it. ClearCanvas resets all of this shared state, and
 * DuplicateLayers and ReplaceShape record undo entries for the shapes they change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class ShapeManager : MonoBehaviour {

    /// <summary>
    /// Tears down the current design in stages: it stops pending auto-saves, hides the shape
    /// panels, leaves bend mode and destroys the shape objects, then empties every selection, undo
    /// and shape list. With removeGameObjects false the objects stay in the scene while the shapes
    /// list is still cleared, so the caller then holds the only references to them. Mesh data and
    /// unused assets are released only on low-memory devices.
    /// </summary>
    public void ClearCanvas(bool removeRedundantAssetsData = true, bool removeGameObjects = true) {
        // Cancelling the named invokes first keeps a scheduled auto-save from running against a
        // canvas that is being emptied.
        if (IsInvoking("AutoSaveDesign"))
            CancelInvoke("AutoSaveDesign");
        if (IsInvoking("AutoSaveDesignLocal"))
            CancelInvoke("AutoSaveDesignLocal");
        // The model and 3D shape panels and the text layer panel are only touched outside image
        // maker mode.
        if (!SocialManager.Instance.isImageMaker) {
            if (scrollViewModelsPanel && scrollViewModelsPanel.activeSelf)
                scrollViewModelsPanel.SetActive(false);
            if (scrollViewShapes3DPanel && scrollViewShapes3DPanel.activeSelf)
                scrollViewShapes3DPanel.SetActive(false);

            if (TextPanelState.Instance != null)
                TextPanelState.Instance.OnLayerSelect(null, false);
        }

        // The doodler painter's model and curves are cleared only in the 3D maker application, and
        // only while the doodler object is active.
        if (SocialManager.Instance.application == EnuApplication.Maker3D && ReferenceManagerEditor.Instance.doodlerObject && ReferenceManagerEditor.Instance.doodlerObject.activeSelf) {
            Singleton<DoodlerIO>.Instance.painter.ClearModel();
            Singleton<DoodlerIO>.Instance.painter.ClearCurves(true);
        }

        // A non-null _bendCenter is taken to mean bend mode is on, and ToggleBendMode is called to
        // leave it.
        if (_bendCenter != null)
            ToggleBendMode();


        if (removeGameObjects) {
            foreach (GameObject shape in shapes) {
                // For gear designs each shape is reported to GearsManager before its object is
                // destroyed.
                if (GetDesign().designType == EnuDesignType.Gears) {
                    GearsManager.Instance.ShapeDeleted(shape.GetComponent<ViewShape>());
                }
                Destroy(shape);
            }
        }

        // Voxel content lives in the World singleton, so it is cleared separately. This check must
        // run before editCanvasSaveInfo is set to null below, or the voxel case would never be
        // detected.
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Voxel) {
            if (Singleton<World>.Instance != null) {
                Singleton<World>.Instance.ClearAllData();
            }
        }

        undoStates.Clear();
        redoStates.Clear();
        shapes.Clear();
        // dataShapes is given a new list rather than being cleared, so any other holder of the old
        // list keeps its contents.
        dataShapes = new List<DataModelShape>();
        selectedShapes.Clear();
        unselectedObjectsMoving.Clear();
        currentLayer = null;
        editCanvasSaveInfo = null;

        needsASnapshot = false;
        viewRotatedSinceSave = false;

        // With the selection now empty, CalculateBounds resets the bounds and hides the
        // manipulation controls.
        CalculateBounds();

        // Mesh data is dropped only when the flag asks for it and the device is low on memory.
        // Unused assets are unloaded on such devices whatever the flag says.
        if (removeRedundantAssetsData && PerfManager.Instance.IsLowMemoryDevice())
            MeshManager.Instance.ClearMeshData();

        if (PerfManager.Instance.IsLowMemoryDevice()) {
            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Clones each selected shape by running its model through a serialise and deserialise round
    /// trip, offsets the copies, records one undo entry for them and makes them the new selection.
    /// When more than one shape is selected, the copies share a newly generated group id. A single
    /// copy gets an empty group id, so it starts ungrouped.
    /// </summary>
    public void DuplicateLayers() {
        // While the shape editor is open, duplication is replaced by its save dialog.
        if (ShapeEditor.IsShapeEditorEnabled) {
            ShapeEditor.Instance.ShowSaveDialog();
            return;
        }

        if (selectedShapes.Count == 0) return;
        string groupUid = selectedShapes.Count > 1 ? SocialManager.Instance.GenerateGUID() : string.Empty;

        // offset the new shape slightly from the original
        Vector3 offset = new Vector3(5f, 0f, 0f);
        // The default offset is 5 units along world x. When an anchor exists, its local-to-world
        // matrix turns the controls' right vector into world space instead, so scale also applies.
        // For example, right (1,0,0) on an unscaled anchor turned 90 degrees about y gives an
        // offset of about (0,0,-5).
        GameObject groupKing = GetGroupKing(string.Empty);
        if (groupKing != null) {
            // offsetting by the width of the shape
            offset = 5f * groupKing.transform.localToWorldMatrix.MultiplyVector(selectionControlsRightNormalised);
        }

        List<GameObject> operatedOn = new List<GameObject>();
        foreach (GameObject obj in selectedShapes) {
            ViewShape viewShape = obj.GetComponent<ViewShape>();

            // The byte round trip gives a model copy that is separate from the original, so later
            // edits to the copy leave the source's data alone.
            byte[] byteModel = viewShape.dataModelShape.DoSerialize();
            DataModelShape copyShapeModel = new DataModelShape();
            copyShapeModel.DoDeserialize(byteModel);
            copyShapeModel.modelBase.groupUID = groupUid;

            // Text shapes point at a generated mesh by id. That mesh is cloned under a new GUID
            // and registered, so the copy owns its own geometry instead of sharing the original's.
            if (copyShapeModel.modelBase.isText) {
                DataModelMesh origMeshData = MeshManager.Instance.GetMeshData(copyShapeModel.modelBase.meshUID);
                DataModelMesh extrudedMeshDataClone = origMeshData.Clone();
                extrudedMeshDataClone.uniqueID = SocialManager.Instance.GenerateGUID();

                copyShapeModel.modelBase.meshUID = extrudedMeshDataClone.uniqueID;
                MeshManager.Instance.AddMeshData(extrudedMeshDataClone);
            } else if (copyShapeModel.modelBase.hasPower || copyShapeModel.modelBase.isJoined) {
                copyShapeModel.modelBase.hasPower = false;
                copyShapeModel.modelBase.isJoined = false;
            }

            GameObject createdObj = AddShape(copyShapeModel, null, false, true, false, true);
            operatedOn.Add(createdObj);
            ViewShape createdViewShape = createdObj.GetComponent<ViewShape>();
            DataModelShape.lastShapeID++; // so that the parented shape doesn't do auto-positioning based on other shape
            // The copy takes the next value of the static counter as its id, so it never keeps the
            // id of its source.
            createdViewShape.dataModelShape.modelBase.shapeID = DataModelShape.lastShapeID;
            // Every copy is moved by the same offset at currentTime, which keeps the duplicated
            // group's layout intact.
            createdViewShape.GetComponent<ViewShape>().Move(offset, currentTime, true, true);

            // Copied gears are handed to GearsManager, evaluated at currentTime, and then the
            // power flow is recomputed.
            if (createdViewShape.IsGear) {
                GearsManager.Instance.ProcessViewShapeUpdates(createdViewShape, true, true);
                createdViewShape.EvaluateShape(currentTime, false);
                GearsManager.Instance.UpdatePowerFlow(false, false);
            }
        }

        // Add to undo stack
        if (operatedOn.Count > 0) {
            // One undo record covers all copies and uses the Delete undo type; nothing is recorded
            // if no copy was made.
            AddToUndo(operatedOn, DataModel.UndoRedoType.Delete, string.Empty);
        }

        selectedShapes.Clear();
        // The list of copies replaces the selection, so the originals are deselected and the
        // copies become the new selection.
        selectedShapes = operatedOn;

        // If a text layer was active, the text panel moves to a text shape among the copies.
        if (isTextSelected)
            FindAndSelectTextLayer();

        CalculateBounds();

        EventDelegatemanager.ShapeSelectAndDeselect();
    }

    /// <summary>
    /// Points every selected shape that is not text at the mesh sMeshId and reloads its display
    /// mesh. The shapes are recorded for undo before the change. An undo record is added even when
    /// every selected shape is text and the list is empty.
    /// </summary>
    public void ReplaceShape(string sMeshId) {
        if (selectedShapes.Count == 0) return;

        List<GameObject> operatedOn = new List<GameObject>();
        foreach (GameObject sel in selectedShapes) {
            if (!sel.GetComponent<ViewShape>().dataModelShape.modelBase.isText)
                operatedOn.Add(sel);
        }

        // The undo record is taken before any meshUID is overwritten.
        AddToUndo(operatedOn, DataModel.UndoRedoType.Replace, string.Empty);

        // The mesh is looked up once and the same data is applied to every target shape.
        DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(sMeshId);
        for (int i = 0; i < operatedOn.Count; i++) {
            ViewShape viewShape = operatedOn[i].GetComponent<ViewShape>();

            viewShape.dataModelShape.modelBase.meshUID = sMeshId;
            viewShape.SetMeshInfo(dataModelMesh);
        }

        CalculateBounds();
    }


    #region DEBUG

    /// <summary>
    /// Draws the twelve edges of an axis-aligned box in the scene view. The first four edges
    /// outline the +z face, the next four the -z face, and the last four join matching corners of
    /// the two faces.
    /// </summary>
    public void DrawDebugBounds(Bounds bounds, Color col) {
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z), col);

        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, -bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, -bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, -bounds.extents.z), col);

        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(bounds.extents.x, -bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z), col);
        Debug.DrawLine(bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, bounds.extents.z), bounds.center + new Vector3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z), col);
    }

    /// <summary>
    /// Draws a box from two quads given corner by corner: p00 to p03 and p10 to p13 each form a
    /// closed loop, and corners with the same index are joined. Each loop's corners must follow
    /// each other around its face for the lines to outline a box.
    /// </summary>
    public void DrawDebugBox(Vector3 p00, Vector3 p01, Vector3 p02, Vector3 p03,
                              Vector3 p10, Vector3 p11, Vector3 p12, Vector3 p13, Color col) {
        Debug.DrawLine(p00, p01, col);
        Debug.DrawLine(p01, p02, col);
        Debug.DrawLine(p02, p03, col);
        Debug.DrawLine(p03, p00, col);

        Debug.DrawLine(p10, p11, col);
        Debug.DrawLine(p11, p12, col);
        Debug.DrawLine(p12, p13, col);
        Debug.DrawLine(p13, p10, col);

        Debug.DrawLine(p00, p10, col);
        Debug.DrawLine(p01, p11, col);
        Debug.DrawLine(p02, p12, col);
        Debug.DrawLine(p03, p13, col);
    }

    #endregion


    /// <summary>
    /// Rebuilds the selection box in the group king's local space. It starts from the king's
    /// display mesh bounds. With several shapes selected, it maps the eight corners of each other
    /// shape's mesh bounds into king space and encapsulates them. The box and the king's world
    /// rotation are passed to CreateManipulationControls. For example, a second shape with centre
    /// (0,0,0) and extents (1,1,1), sitting 4 units along the king's local x without rotation or
    /// scale, stretches the box to x = 5.
    /// </summary>
    public void CalculateBounds() {
        // The bounds are reset first, so an empty selection or a missing anchor leaves a zero-size
        // box with identity rotation.
        currentSelectionBounds = new Bounds();
        currentSelectionRotation = Quaternion.identity;

        GameObject groupKing = GetGroupKing();
        ViewShape groupKingShape = null;
        if (groupKing != null) {
            groupKingShape = groupKing.GetComponent<ViewShape>();
            if (groupKingShape != null) {
                currentSelectionBounds = groupKingShape.meshForDisplay.bounds;
                currentSelectionRotation = groupKingShape.transform.rotation;
            }
        }

        if (selectedShapes.Count == 0)
            HideManipulationControls(false);

        // No controls are built while the shape editor is open. With a single selected shape, the
        // king's own bounds are used unchanged.
        if (!ShapeEditor.IsShapeEditorEnabled && selectedShapes.Count > 0) {
            if (selectedShapes.Count == 1) {
            } else if (groupKingShape != null) {
                foreach (GameObject selShape in selectedShapes) {
                    if (selShape == groupKingShape.gameObject)
                        continue;

                    Bounds sub = selShape.GetComponent<ViewShape>().meshForDisplay.bounds;

                    // Composes the other shape's local-to-world matrix with the king's
                    // world-to-local matrix, so sub-bounds points land in king space.
                    Matrix4x4 mTrans = groupKingShape.transform.worldToLocalMatrix * selShape.transform.localToWorldMatrix;
                    // All eight corners are needed because, under rotation, any of them can become
                    // the extreme point along an axis.
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + sub.extents));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center - sub.extents));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(-sub.extents.x, sub.extents.y, sub.extents.z)));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(-sub.extents.x, sub.extents.y, -sub.extents.z)));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(-sub.extents.x, -sub.extents.y, sub.extents.z)));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(sub.extents.x, -sub.extents.y, sub.extents.z)));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(sub.extents.x, -sub.extents.y, -sub.extents.z)));
                    currentSelectionBounds.Encapsulate(mTrans.MultiplyPoint(sub.center + new Vector3(sub.extents.x, sub.extents.y, -sub.extents.z)));
                }
            }
            CreateManipulationControls(currentSelectionBounds, currentSelectionRotation);
        }

        // Dimensions are refreshed only when no boolean or grouping mode is active.
        if (DimensionsManager.Instance != null && !booleanModeActive && !groupingActive)
            DimensionsManager.Instance.UpdateNow();
    }

    /// <summary>
    /// Empties the selection. It then hides the controls through CalculateBounds, notifies
    /// listeners and resets the text panel, gear selection and bend mode.
    /// </summary>
    public void DeselectAllShapes() {
        selectedShapes.Clear();

        CalculateBounds();

        EventDelegatemanager.ShapeSelectAndDeselect();
        if (isTextSelected)
            TextPanelState.Instance.OnLayerSelect(null, false);
        if (GearsManager.Instance != null)
            GearsManager.Instance.DeselectGears();

        if (_bendCenter != null)
            ToggleBendMode();
    }

    /// <summary>
    /// Searches from the end of the selection, so the most recently added text shape is shown in
    /// the text panel. It does nothing when no selected shape is text.
    /// </summary>
    public void FindAndSelectTextLayer() {
        // find other text to show
        for (int i = selectedShapes.Count - 1; i >= 0; i--) {
            ViewShape vs = selectedShapes[i].GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.isText) {
                TextPanelState.Instance.OnLayerSelect(selectedShapes[i], true);
                break;
            }
        }
    }

    /// <summary>
    /// Returns the object the manipulation controls anchor to, checked in this order: the
    /// importer's current object, the voxel brush, the king of the unselected moving shapes, a
    /// single selected shape, then the shape flagged as king for the group id. When no king is
    /// flagged, the first selected shape is promoted, so this call can change model data. A
    /// non-empty groupUid searches that group instead of the selection's.
    /// </summary>
    public GameObject GetGroupKing(string groupUid = "") {
        if (MeshImporter.Instance != null && MeshImporter.Instance.CurrentObject != null) {
            return MeshImporter.Instance.CurrentObject;
        }
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Voxel) {
            return VoxelPersistance.BrushTransformObject;
        }

        if (unselectedObjectsMoving.Count > 0) {
            return GetUnselectedGroupKing();
        }

        if (selectedShapes.Count == 0 && groupUid == string.Empty)
            return null;

        if (selectedShapes.Count == 1) {
            return selectedShapes[0];
        }
        // With no id passed, the group is taken from the first selected shape.
        if (groupUid == string.Empty)
            groupUid = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;

        foreach (GameObject shape in shapes) {
            ViewShape viewShape = shape.GetComponent<ViewShape>();
            if (viewShape.dataModelShape.modelBase.groupUID == groupUid &&
                viewShape.dataModelShape.modelBase.isGroupKing) {
                return viewShape.gameObject;
            }
        }

        // if group does not contain a group king, set the first one as group king
        ViewShape firstVS = selectedShapes[0].GetComponent<ViewShape>();
        // The first selected shape becomes king and stays king, so later calls find it in the loop
        // above.
        firstVS.dataModelShape.modelBase.isGroupKing = true;

        return selectedShapes[0];
    }

    /// <summary>
    /// Performs the same lookup as GetGroupKing for unselectedObjectsMoving, but returns null
    /// instead of promoting a shape when no king is flagged.
    /// </summary>
    public GameObject GetUnselectedGroupKing() {
        if (unselectedObjectsMoving.Count == 0)
            return null;

        if (unselectedObjectsMoving.Count == 1) {
            return unselectedObjectsMoving[0];
        }

        string groupUID = unselectedObjectsMoving[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;

        foreach (GameObject shape in shapes) {
            ViewShape viewShape = shape.GetComponent<ViewShape>();
            if (viewShape.dataModelShape.modelBase.groupUID == groupUID &&
                viewShape.dataModelShape.modelBase.isGroupKing) {
                return viewShape.gameObject;
            }
        }

        // not returning first since there should be a group king aready

        return null;
    }

    /// <summary>
    /// Chooses a replacement king from the group's other members. It averages their back vectors
    /// (-forward), then flags the member whose back vector lies closest in angle to that average.
    /// For example, two members facing -z and one facing +x give (0,0,2) + (-1,0,0) = (-1,0,2); the
    /// angles are about 27 and 63 degrees, so one of the -z members wins. With no other members,
    /// nothing is flagged.
    /// </summary>
    void SetNewKingOfGroup(string groupUid, ViewShape oldKing) {
        List<ViewShape> others = new List<ViewShape>();
        Vector3 avgFwd = new Vector3();
        foreach (GameObject go in shapes) {
            ViewShape vs = go.GetComponent<ViewShape>();
            if (vs == oldKing || vs.dataModelShape.modelBase.groupUID != groupUid)
                continue;

            // The vectors are summed without weights and normalised below, so each member counts
            // equally.
            avgFwd += -vs.transform.forward;
            others.Add(vs);
        }

        // try to set new group anchor based on forward direction
        Vector3 groupFwd = avgFwd.normalized;
        ViewShape minAngleShape = null;
        float currMinAngle = Mathf.Infinity;
        foreach (ViewShape vs in others) {
            float angle = Vector3.Angle(-vs.transform.forward, groupFwd);
            // The strict comparison means that on a tie the earliest member in the shapes list
            // wins.
            if (angle < currMinAngle) {
                currMinAngle = angle;
                minAngleShape = vs;
            }
        }

        if (minAngleShape != null)
            minAngleShape.dataModelShape.modelBase.isGroupKing = true;
    }

    /// <summary>
    /// Called as part of mouse operations, with a check against the Camera.current. So we should already know if a shape wants to be selected
    /// </summary>
    /// <param name="ignoreGroupedShapes">in case we need to add a grouped shape without the rest of the grouped shapes (for querying)</param>
    public void SelectShapeAtPosition(Vector2 mousePos, bool shouldAffectGroup, bool ignoreGroupedShapes = false) {
        // Returns without any change while browsing competition entries that may not be edited,
        // while recording video, or when the design is not editable.
        if ((Competition.Instance.browsingCompetitionEntries && !Competition.Instance.CanEditSelectedDesign()) ||
            DesignManager.Instance.RecordingVideo || !DesignManager.Instance.ShouldBeEditable()) {
            // don't allow editing
            return;
        }

        GameObject shape = FindMouseHoveredShape(mousePos);

        bool somethingChanged = false;
        // Shapes locked by an active tutorial that is not unlocked cannot be selected.
        if (PopupTutorials.Instance.ActiveTutorial != null && !PopupTutorials.Instance.ActiveTutorial.unlocked &&
            shape != null && PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(shape.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID))
            return;

        if (shape != null && IsShapeLocked(editCanvasSaveInfo, shape.GetComponent<ViewShape>().dataModelShape)) {
            return;
        }

        if (shape) {
            // In grouping mode, clicking the only selected shape again is ignored, which keeps the
            // selection from becoming empty.
            if (groupingActive && selectedShapes.Count == 1 && shape == selectedShapes[0])
                return;

            somethingChanged = true;
            // somethingChanged is set whenever a shape is hit, and OnSelectionChanged then runs
            // after the toggle.
            SelectOrDeselectShape(shape, shouldAffectGroup, ignoreGroupedShapes);
        } else {
            // A click on empty space clears the selection, except during the named tutorial before
            // step 6 or while grouping is active.
            if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher" && PopupTutorials.Instance.ActiveTutorialStep < 6)
                return;
            if (groupingActive)
                return;

            if (selectedShapes.Count > 0)
                somethingChanged = true;

            selectedShapes.Clear();
            if (isTextSelected)
                TextPanelState.Instance.OnLayerSelect(null, false);
        }

        // Once shapes are selected, the unselected moving set is dropped so that GetGroupKing
        // stops preferring its king.
        if (selectedShapes.Count > 0 && unselectedObjectsMoving.Count > 0)
            unselectedObjectsMoving.Clear();

        if (somethingChanged) {
            OnSelectionChanged();
        }
    }

    /// <summary>
    /// Frames the editor camera on the shape's world collider bounds, grown to cover every shape
    /// with the same group id. The camera distance is the length of the bounds diagonal; for
    /// example, a size of (3,4,0) gives a distance of 5.
    /// </summary>
    public void CentreCameraOnShape(GameObject shape) {
        CameraOrbit camOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        TweenTransform tweener = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>();

        Bounds boundsMain = shape.GetComponent<Collider>().bounds;
        ViewShape vsShape = shape.GetComponent<ViewShape>();

        if (vsShape.dataModelShape.modelBase.groupUID != string.Empty) {
            foreach (GameObject go in shapes) {
                ViewShape vs = go.GetComponent<ViewShape>();
                if (vs.dataModelShape.modelBase.groupUID == vsShape.dataModelShape.modelBase.groupUID) {
                    Bounds bounds = go.GetComponent<Collider>().bounds;
                    boundsMain.Encapsulate(bounds.min);
                    boundsMain.Encapsulate(bounds.max);
                }
            }
        }

        Vector3 targetTranslate = boundsMain.center;
        float camDist = boundsMain.size.magnitude;
        camOrbit.SetTargetPosition(targetTranslate, camDist, tweener);
    }

    /// <summary>
    /// Called as part of mouse operations, with a check against the Camera.current. So we should already know if a shape wants to be selected
    /// </summary>
    /// <param name="ignoreGroupedShapes">in case we need to add a grouped shape without the rest of the grouped shapes (for querying)</param>
    public void SelectOrDeselectShape(GameObject shape, bool shouldAffectGroup, bool ignoreGroupedShapes = false) {
        // Toggles a shape in or out of the selection. A selected shape is removed. In grouping
        // mode or with shouldAffectGroup it also leaves its group and hands kingship on; otherwise
        // its whole group is deselected. An unselected shape replaces or extends the selection and
        // brings its group members with it. In grouping mode or with shouldAffectGroup, the shape
        // and its group merge into the group of the first selected shape.
        ViewShape viewShape = shape.GetComponent<ViewShape>();
        if (viewShape == null) {
            Debug.Log("null viewshape in SelectOrDeselectShape");
            return;
        }
        bool shouldResetTextSelection = false;
        if (selectedShapes.Contains(shape)) {
            // During the named tutorial before step 6, shapes cannot be deselected.
            if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher" && PopupTutorials.Instance.ActiveTutorialStep < 6)
                return;

            selectedShapes.Remove(shape);


            if (groupingActive || shouldAffectGroup) {
                if (viewShape.dataModelShape.modelBase.isGroupKing) {
                    // A replacement king is chosen from the remaining members before this shape's
                    // king flag and group id are cleared.
                    SetNewKingOfGroup(viewShape.dataModelShape.modelBase.groupUID, viewShape);

                    // also force currently deselected object in cache of new group king
                    viewShape.dataModelShape.modelBase.isGroupKing = false;
                }
                viewShape.dataModelShape.modelBase.groupUID = string.Empty;

                // In grouping mode, shapes outside the group are shown as a wireframe with their
                // renderer off. The wireframe object is created on first use and reactivated after
                // that.
                if (groupingActive) {
                    if (viewShape.wireframeObject == null) {
                        viewShape.wireframeObject = viewShape.AddWireframeObject(viewShape.transform, viewShape.meshForDisplay, wireframeMaterialNotInGroup);
                    } else {
                        viewShape.wireframeObject.SetActive(true);
                    }
                    shape.GetComponent<Renderer>().enabled = false;
                }
            } else if (viewShape.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes) {
                // Outside grouping, deselecting one member deselects every member of its group,
                // unless ignoreGroupedShapes is set.
                foreach (GameObject go in shapes) {
                    ViewShape vs = go.GetComponent<ViewShape>();
                    if (vs.dataModelShape.modelBase.groupUID == viewShape.dataModelShape.modelBase.groupUID && selectedShapes.Contains(go))
                        selectedShapes.Remove(go);
                }
            }

            if (GearsManager.Instance != null) {
                GFGear gearComponent = shape.GetComponent<GFGear>();
                if (gearComponent != null) {
                    GearsManager.Instance.DeselectGears();
                }
            }

            // If the removed shape was the text shown in the panel, the panel is cleared and
            // another selected text shape, if any, takes its place.
            if (isTextSelected && selectedText == shape) {
                TextPanelState.Instance.OnLayerSelect(null, false);
                shouldResetTextSelection = true;
            }
            if (shouldResetTextSelection)
                FindAndSelectTextLayer();
        } else {
            // A plain click replaces the selection, while grouping mode or shouldAffectGroup adds
            // to it.
            if (!groupingActive && !shouldAffectGroup)
                selectedShapes.Clear();
            selectedShapes.Add(shape);

            if (groupingActive || shouldAffectGroup) {
                // The first selected shape's group is the target group. If it has no group, a new
                // GUID is generated and that shape becomes its king. For example, selecting
                // ungrouped A then B in grouping mode gives A a new id and the king flag, and B
                // then takes A's id.
                string groupUid = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
                if (groupUid == string.Empty) {
                    groupUid = SocialManager.Instance.GenerateGUID();
                    selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = groupUid;
                    selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = true;
                }

                List<GameObject> grouped = new List<GameObject>();
                grouped.Add(shape);
                // Members of the clicked shape's former group join the target group and lose any
                // king flag, and any that are not yet selected become selected.
                if (viewShape.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes) {
                    string selUid = viewShape.dataModelShape.modelBase.groupUID;
                    foreach (GameObject go in shapes) {
                        ViewShape vs = go.GetComponent<ViewShape>();
                        if (vs.dataModelShape.modelBase.groupUID == selUid && !grouped.Contains(go)) {
                            if (vs.dataModelShape.modelBase.isGroupKing) {
                                vs.dataModelShape.modelBase.isGroupKing = false;
                            }
                            grouped.Add(go);
                            if (!selectedShapes.Contains(go))
                                selectedShapes.Add(go);
                        }
                    }
                }

                foreach (GameObject go in grouped) {
                    ViewShape vs = go.GetComponent<ViewShape>();
                    // Shapes arriving from another group lose their king flag, while shapes
                    // already in the target group keep theirs, so the target's king stays in
                    // place.
                    if (go != selectedShapes[0] && vs.dataModelShape.modelBase.groupUID != groupUid)
                        vs.dataModelShape.modelBase.isGroupKing = false;
                    vs.dataModelShape.modelBase.groupUID = groupUid;
                    // In grouping mode the members are shown solid again by hiding the wireframe
                    // and enabling the renderer.
                    if (groupingActive) {
                        if (vs.wireframeObject != null) {
                            vs.wireframeObject.SetActive(false);
                        }
                        go.GetComponent<Renderer>().enabled = true;
                    }
                }
            } else if (viewShape.dataModelShape.modelBase.groupUID != string.Empty && !ignoreGroupedShapes) {
                // Outside grouping, selecting one member selects the whole group, unless
                // ignoreGroupedShapes is set.
                foreach (GameObject go in shapes) {
                    ViewShape vs = go.GetComponent<ViewShape>();
                    if (vs.dataModelShape.modelBase.groupUID == viewShape.dataModelShape.modelBase.groupUID && !selectedShapes.Contains(go))
                        selectedShapes.Add(go);
                }
            }

            if (GearsManager.Instance != null) {
                GFGear gearComponent = shape.GetComponent<GFGear>();
                if (gearComponent != null) {
                    StartCoroutine(GearsManager.Instance.SelectGear(gearComponent));
                }
            }

            // The text panel follows a selected text shape. Any other selection clears the panel
            // unless multi-select is on.
            if (viewShape.dataModelShape.modelBase.isText && !groupingActive)
                TextPanelState.Instance.OnLayerSelect(shape, true);
            else if (!isMultiSelect && isTextSelected)
                TextPanelState.Instance.OnLayerSelect(null, false);

            // Rotation handles are switched off when the anchor changes. _lastSelectedShape keeps
            // the anchor for the next comparison.
            GameObject groupKing = GetGroupKing();
            if (groupKing != null) {
                ViewShape groupKingViewShape = groupKing.GetComponent<ViewShape>();
                if (_lastSelectedShape != groupKingViewShape && rotationHandlesOn) {
                    rotationHandlesOn = false;
                }
                _lastSelectedShape = groupKingViewShape;
            }
        }

        ReferenceManagerStart.Instance.ShowHideColorEditIcon(false);
        _lastShapeActionForDisplay = ShapeActionType.None;

        // previousLocalPosition records the anchor's local position at the moment of selection.
        if (GetGroupKing() != null)
            previousLocalPosition = GetGroupKing().transform.localPosition;

        EvaluateMode();
    }


    /// <summary>
    /// Refreshes everything that depends on the selection. It resets attachment and colour state,
    /// hides the colour picker, recalculates bounds, notifies listeners, re-evaluates the mode and
    /// updates the group buttons and gear panel. It then syncs each shape's Selected flag and
    /// deletes empty text shapes that are not selected.
    /// </summary>
    public void OnSelectionChanged() {
        selectedAttachmentPoint = null;
        colorWasSetSinceSelection = false;

        if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel != null && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
            DesignManager.Instance.HideColourPicker();

        CalculateBounds();

        EventDelegatemanager.ShapeSelectAndDeselect();

        EvaluateMode();

        // Grouping needs at least two shapes, so the group and ungroup buttons are disabled below
        // that.
        if (selectedShapes.Count < 2) {
            if (groupButton != null)
                groupButton.isEnabled = false;
            if (ungroupButton != null)
                ungroupButton.isEnabled = false;

            if (selectedShapes.Count == 0) {
                if (_bendCenter != null)
                    ToggleBendMode();
                if (GearsManager.Instance != null) {
                    GearsManager.Instance.DeselectGears();
                }
            } else if (selectedShapes.Count == 1) {
                // With exactly one shape selected, a gear is selected in GearsManager; for any
                // other shape the gear variables panel is hidden.
                ViewShape vs = selectedShapes[0].GetComponent<ViewShape>();
                if (GearsManager.Instance != null) {
                    if (vs.IsGear) {
                        StartCoroutine(GearsManager.Instance.SelectGear(vs._gearGen.gear));
                    } else if (GearsManager.Instance.gearVariablesPanel.activeSelf) {
                        GearsManager.Instance.gearVariablesPanel.SetActive(false);
                    }
                }
            }
        } else {
            string groupUid = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
            int numGrouped = 0;

            if (groupUid != string.Empty) {
                numGrouped = 1;
                for (int i = 1; i < selectedShapes.Count; i++) {
                    if (selectedShapes[i].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == groupUid)
                        numGrouped++;
                    else
                        break;
                }
            }
        }

        // The selection is copied, replaced by the list of empty unselected text shapes while
        // DeleteShape(true, false) runs, and then restored from the copy.
        List<GameObject> previousSelectedShapes = new List<GameObject>(selectedShapes);

        List<GameObject> filteredSelectedShapes = new List<GameObject>();
        foreach (GameObject go in shapes) {
            ViewShape vs = go.GetComponent<ViewShape>();
            bool isSelection = selectedShapes.Contains(go);
            // Only unselected text shapes with empty text are collected, so a selected empty text
            // shape is kept.
            if (!isSelection && vs.dataModelShape.modelBase.isText && vs.dataModelShape.modelBase.text == string.Empty) {
                // remove empty text shapes
                filteredSelectedShapes.Add(go);
            }
            // The same pass syncs every shape's Selected flag with the selection list.
            vs.Selected = isSelection;
        }
        selectedShapes = filteredSelectedShapes;

        DeleteShape(true, false);
        selectedShapes = previousSelectedShapes;
    }

    /// <summary>
    /// Moves by delta every ungrouped shape whose parentShapeID equals parentID, and skips grouped
    /// children. A shape whose own id equals its parent id is logged as an error and left in place.
    /// </summary>
    public void MoveAllShapesWithParent(int parentID, Vector3 delta, float time) {
        foreach (GameObject go in shapes) {
            ViewShape vs = go.GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.parentShapeID == parentID && vs.dataModelShape.modelBase.groupUID == string.Empty) {
                if (vs.dataModelShape.modelBase.shapeID == vs.dataModelShape.modelBase.parentShapeID) {
                    Debug.LogError("Shape parented to itself! " + parentID);
                    continue;
                }

                vs.Move(delta, time, true, true);
            }
        }
    }

    /// <summary>
    /// Scales about center every shape whose parentShapeID equals parentID. Unlike the move above,
    /// it includes grouped shapes and shapes parented to themselves.
    /// </summary>
    public void ScaleAllShapesWithParent(int parentID, Vector3 center, Vector3 scale, float time) {
        foreach (GameObject go in shapes) {
            ViewShape vs = go.GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.parentShapeID == parentID)
                vs.Scale(center, scale, false, time);
        }
    }
}
