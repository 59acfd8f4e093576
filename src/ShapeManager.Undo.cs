/*
 * Keeps the undo and redo history for the shape and hero editors and does per-frame placement of
 * control sprites and logos. Each AddToUndo overload builds a DesignEditorState, appends it to
 * undoStates, clears redoStates, switches the undo/redo button shields and stamps
 * editCanvasSaveInfo.lastChange. Undo takes the newest state and, by its action type, first
 * records the present state as a redo entry and then restores the stored one. It then puts
 * lastChange back to the time saved in that state and refreshes buttons, bounds and mode.
 * UndoGroup and RedoGroup apply saved group IDs and king flags to shapes and then fix up the
 * selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DataModel;
using VacuumShaders.TextureAdjustments;


public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Runs every frame, so each branch below is re-evaluated per frame and must stay cheap; none
    /// of it touches the undo or redo lists.
    /// </summary>
    void Update()
    {
        // In the 3D maker, snap face displays are reset on every frame that is not a Move action,
        // so they only persist while moving.
        if (SocialManager.Instance.application == EnuApplication.Maker3D)
        {
            if (currentShapeAction != ShapeActionType.Move)
            {
                this.ResetSnapFaceDisplays(null);
            }
        }
        
        // Holding either Shift key forces the scale sprite; the name is only assigned when it
        // differs, so an unchanged sprite is not set again each frame.
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            if (scaleSprite != null && scaleSprite.spriteName != "MAK_Shape Controls_Scale")
            {
                scaleSprite.spriteName = "MAK_Shape Controls_Scale";
            }
        }
        else if (!GetOptionScaleProportional() && scaleSprite != null && scaleSprite.spriteName == "MAK_Shape Controls_Scale")
        {
            // Reached only when Shift is up, proportional scaling is off and the sprite still
            // shows the scale image, so the free-resize image returns once Shift is released.
            scaleSprite.spriteName = "MAK_Shape Control Buttons_Free Resize";
        }
        // Only for the image maker with mesh rendering on; the meter shape at index 2 is placed
        // relative to the base shape at index 0, hence the count check.
        if (SocialManager.Instance.isImageMaker && ProductCreator.meshRendering)
        {
            if (shapes.Count > 2)
            {
                ViewShape baseShape = shapes[0].GetComponent<ViewShape>();
                ViewShape meterShape = shapes[2].GetComponent<ViewShape>();

                Bounds bnd = meterShape.meshForDisplay.bounds;

                Vector3 diff = meterShape.transform.position - baseShape.transform.position;
                // cosTheta is 1 when the camera looks straight along world forward and 0 when it
                // is perpendicular to it.
                float cosTheta = Mathf.Abs(Vector3.Dot(Vector3.forward, ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward));
                // The offset scales with the meter's extents x plus y. Example: looking straight
                // along forward gives cosTheta 1, so the forward term drops out and the full up
                // term applies; at cosTheta 0 the up term vanishes and the forward term is 0.1
                // times the extent sum.
                Vector3 pos = ReferenceManagerSplash.Instance.editorShapesCamera.transform.right * (bnd.extents.x + bnd.extents.y) * 0.04f
                    - cosTheta * ReferenceManagerSplash.Instance.editorShapesCamera.transform.up * (bnd.extents.x + bnd.extents.y) * 0.05f
                    + 0.1f * (bnd.extents.x + bnd.extents.y) * (1f - cosTheta) * Vector3.forward;
                // Move takes a displacement, so the current offset from the base is subtracted to
                // land the meter at base position plus pos.
                meterShape.Move(pos - diff, currentTime, true, true);
            }
            // Assumes the camera has at least one child; the first child is used as the logo.
            Transform logo = ReferenceManagerSplash.Instance.editorShapesCamera.transform.GetChild(0);
            // The logo sits 127 pixels in from the left and from the top of the screen (y is
            // flipped because screen y counts from the bottom), at depth 100.
            logo.position = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenToWorldPoint(new Vector3(127, Screen.height - 127, 100));
            // Scale follows field of view, so the on-screen size holds as the camera zooms; at a
            // field of view of 50 the magnitude is 800, with x and z mirrored.
            logo.localScale = new Vector3(-1, 1, -1) * 800 * ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView / 50;
        }
        ReferenceManagerSplash.Instance.logoPlane.SetActive(showLogo);
        // The logo plane is placed and sized only once; setting logoPositionSet stops later frames
        // from recomputing it.
        if (showLogo && !logoPositionSet)
        {
            ReferenceManagerSplash.Instance.logoPlane.transform.position = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenToWorldPoint(new Vector3(0.98f * Screen.width, 0.02f * Screen.height, 10));
            // A second point at 80% of the width, at the same height and depth, gives a world
            // distance that spans 18% of the screen width at depth 10.
            Vector3 v2 = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenToWorldPoint(new Vector3(0.8f * Screen.width, 0.02f * Screen.height, 10));
            float z = (ReferenceManagerSplash.Instance.logoPlane.transform.position - v2).magnitude;
            // Scaling by that world distance keeps the plane's size a fixed fraction of the screen
            // width whatever the resolution or camera.
            ReferenceManagerSplash.Instance.logoPlane.transform.localScale = Vector3.one * 300 * 0.361f * z;
            logoPositionSet = true;
        }
    }

    /// <summary>
    /// Gives the container's local-to-world matrix, so shape positions in this object's space can
    /// be turned into world space.
    /// </summary>
    Matrix4x4 GetContainerTransform()
    {
        return transform.localToWorldMatrix;
    }

    //used to add the state of the selected shapes and any child shapes to the undo list
    public void AddSelectedAndChildrenToUndo(UndoRedoType type)
    {
        // Starts from the selected shapes, or from unselectedObjectsMoving when nothing is
        // selected, and copies the list so the source is not changed.
        List<GameObject> undoObjects = null;
        if (Instance.selectedShapes.Count > 0)
        {
            undoObjects = new List<GameObject>(selectedShapes);
        }
        else
        {
            undoObjects = new List<GameObject>(unselectedObjectsMoving);
        }
        // Count is read again on every pass and children are appended, so grandchildren are found
        // too. Example: A parents B, B parents C; pass 0 adds B, pass 1 on B adds C. The Contains
        // check keeps each shape in the list once.
        for (int i = 0; i < undoObjects.Count; i++)
        {
            GameObject g = undoObjects[i];
            ViewShape shape = g.GetComponent<ViewShape>();
            for (int j = 0; j < shapes.Count; j++)
            {
                GameObject so = shapes[j];
                ViewShape other = so.GetComponent<ViewShape>();
                if (!undoObjects.Contains(so))
                {
                    if (other.dataModelShape.modelBase.parentShapeID == shape.dataModelShape.modelBase.shapeID)
                    {
                        undoObjects.Add(so);
                    }
                }
            }
        }
        AddToUndo(undoObjects, type, "");
    }

    /// <summary>
    /// Single-object form for shape edits; the state keeps the previous lastChange, so undoing it
    /// can bring the canvas change time back. Example: lastChange T0 is stored, then set to now,
    /// T1; Undo sets it back to T0.
    /// </summary>
    public void AddToUndo(GameObject undoObject, UndoRedoType type)
    {
        DesignEditorState newState = new DesignEditorState(undoObject, type, editCanvasSaveInfo.lastChange);
        undoStates.Add(newState);
        redoStates.Clear();
        // The shields are only touched when the shape panel exists; after a new entry undo is
        // enabled and redo is blocked, because the redo list was just emptied.
        if (ShapePanelManager.Instance != null)
        {
            ShapePanelManager.Instance.undoButtonShield.SetActive(false);
            ShapePanelManager.Instance.redoButtonShield.SetActive(true);
        }
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

    /// <summary>
    /// List form; parent_id is kept in the state so undoing a DeleteShape can restore
    /// editCanvasSaveInfo.parentUID.
    /// </summary>
    public void AddToUndo(List<GameObject> undoObjects, UndoRedoType type, string parent_id = "")
    {
        DesignEditorState newState = new DesignEditorState(undoObjects, type, editCanvasSaveInfo.lastChange, parent_id);
        undoStates.Add(newState);
        redoStates.Clear();
        ShapePanelManager.Instance.undoButtonShield.SetActive(false);
        ShapePanelManager.Instance.redoButtonShield.SetActive(true);
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Hero part swap: records which part was added and which was removed in a slot, and updates
    /// the hero editor's buttons instead of the shape panel's.
    /// </summary>
    public void AddToUndo(MeshType meshType, string addedPartName, string removedPartName)
    {
        DesignEditorState newState = new DesignEditorState(meshType, addedPartName, removedPartName, editCanvasSaveInfo.lastChange);
        undoStates.Add(newState);
        redoStates.Clear();
        HeroEditor.Instance.undoButtonShield.SetActive(false);
        HeroEditor.Instance.redoButtonShield.SetActive(true);
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Hero colour adjustments: records the target colour array and hue/saturation/lightness
    /// settings for one mesh slot.
    /// </summary>
    public void AddToUndo(MeshType meshType, Color[] crepTargets, Adjust_HueSaturateLightness[] hueTargets)
    {
        DesignEditorState newState = new DesignEditorState(meshType, crepTargets, hueTargets, editCanvasSaveInfo.lastChange);
        undoStates.Add(newState);
        redoStates.Clear();
        HeroEditor.Instance.undoButtonShield.SetActive(false);
        HeroEditor.Instance.redoButtonShield.SetActive(true);
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Single colour for a slot, used for the skin and hair colour undo entries.
    /// </summary>
    public void AddToUndo(MeshType meshType, Color colour)
    {
        DesignEditorState newState = new DesignEditorState(meshType, colour, editCanvasSaveInfo.lastChange);
        undoStates.Add(newState);
        redoStates.Clear();
        HeroEditor.Instance.undoButtonShield.SetActive(false);
        HeroEditor.Instance.redoButtonShield.SetActive(true);
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

	/// <summary>
	/// Whole-hero snapshot, undone by reloading the hero from this data.
	/// </summary>
	public void AddToUndo(DataModelHero dataModelHero)
    {
        DesignEditorState newState = new DesignEditorState(dataModelHero, editCanvasSaveInfo.lastChange);
        undoStates.Add(newState);
        redoStates.Clear();
        HeroEditor.Instance.undoButtonShield.SetActive(false);
        HeroEditor.Instance.redoButtonShield.SetActive(true);
        editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Reads the group ID and king flag saved in each shape state and applies them by index, so
    /// groupIDs[i] and groupisKings[i] line up with undoObjects[i]. With addRedo false the caller
    /// has already pushed its own redo entry.
    /// </summary>
    private void UndoGroup(DesignEditorState undo, bool addRedo = true)
    {
        List<GameObject> undoObjects = new List<GameObject>();
        string[] groupIDs = new string[undo.shapeStatesList.Count];
        bool[] groupisKings = new bool[undo.shapeStatesList.Count];
        int i = 0;
        foreach (UndoRedoState undoState in undo.shapeStatesList)
        {
            DataModelShapeBase dmsb = undoState.GetDataModelShape().modelBase;
            undoObjects.Add(undoState.UnDoObject);
            groupIDs[i] = dmsb.groupUID;
            groupisKings[i] = dmsb.isGroupKing;
            i++;
        }
        if (addRedo)
        {
            // The redo entry is built before any IDs change, so it captures the grouping as it is
            // now.
            DesignEditorState redo = new DesignEditorState(undoObjects, UndoRedoType.SetGroupIDs, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
        }
        bool reselectKing = false;
        i = 0;
        foreach (GameObject g in undoObjects)
        {
            ViewShape shape = g.GetComponent<ViewShape>();
            // A selected shape whose group ID is about to change means the selection no longer
            // matches its group and must be rebuilt.
            if (selectedShapes.Contains(g) && shape.dataModelShape.modelBase.groupUID != groupIDs[i])
            {
                reselectKing = true;
            }
            shape.dataModelShape.modelBase.groupUID = groupIDs[i];
            shape.dataModelShape.modelBase.isGroupKing = groupisKings[i];
            i++;
        }
        // Even with no selected shape changed, an unselected shape that now shares the first
        // selected shape's group ID also calls for reselecting.
        if (!reselectKing && selectedShapes.Count > 0)
        {
            //this section of code reselects the king if we ungroup and think we're not selecting the king
            //but actually we are i.e. redo will often actually reset group IDs
            string groupID = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
            foreach (GameObject g in undoObjects)
            {
                if (selectedShapes.Contains(g))
                {
                    continue;
                }
                if (g.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == groupID)
                {
                    reselectKing = true;
                    break;
                }
            }
        }
        // Reselection clears the list and selects only the first selected shape again, so its
        // group is picked up afresh; otherwise listeners are just told the selection changed.
        if (selectedShapes.Count > 0 && reselectKing)
        {
            GameObject king = selectedShapes[0];
            selectedShapes.Clear();
            SelectOrDeselectShape(king, false, false);
        }
        else
        {
            OnSelectionChanged();
        }
    }

    /// <summary>
    /// Pops the newest undo state. Every branch builds its redo entry from the present state before
    /// restoring, so Redo can reverse this step.
    /// </summary>
    public void Undo()
    {
        // The shape editor keeps its own history, so the request is passed there and this stack is
        // left alone.
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.UndoRedo(true);
            return;
        }

        // Nothing to undo on an empty stack; undo is also blocked while boolean or grouping mode
        // is active.
        if (undoStates.Count == 0)
        {
            return;
        }

        if(booleanModeActive || groupingActive)
        {
            return;
        }
        
        // save the change time of the most recent state we're undoing.
        DesignEditorState undo = undoStates[undoStates.Count - 1];
        // These actions only change properties held in each shape state, so restoring is a plain
        // ExtractInformation per state.
        if (undo.actionType == UndoRedoType.Move || undo.actionType == UndoRedoType.Resize ||
            undo.actionType == UndoRedoType.Rotate || undo.actionType == UndoRedoType.ChangeMaterial ||
            undo.actionType == UndoRedoType.SetMeshColor || undo.actionType == UndoRedoType.Kap)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
            }
            // Built from the same objects before extraction, so the redo entry holds their current
            // values.
            DesignEditorState redo = new DesignEditorState(undoObjects, undo.actionType, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
            // ExtractInformation writes the stored values back onto each shape's object.
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoState.ExtractInformation();
            }
        }
        else if (undo.actionType == UndoRedoType.RemoveBoolean)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
            }
            DesignEditorState redo = new DesignEditorState(undoObjects, undo.actionType, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
            // The first state is the shape that the boolean produced; the shapes it was made from
            // are found through createdByShapes.
            GameObject toDestroy = undo.shapeStatesList[0].UnDoObject;
            if (toDestroy != null)
            {
                ViewShape g = toDestroy.GetComponent<ViewShape>();
                // Each source shape loses both boolean modifiers and its merged flag, and gets its
                // renderer and any collider turned back on, so it is visible and selectable again.
                foreach (int id in g.dataModelShape.modelBase.createdByShapes)
                {
                    foreach (GameObject sG in shapes)
                    {
                        ViewShape s = sG.GetComponent<ViewShape>();
                        if (s.dataModelShape.modelBase.shapeID == id)
                        {
                            if (!dataShapes.Contains(s.dataModelShape))
                            {
                                Debug.LogWarning("This viewshape's datamodel shape isn't in shapemanager. How did this happen?");
                            }
                            s.dataModelShape.RemoveModifier(ModifierType.BooleanUnion);
                            s.dataModelShape.RemoveModifier(ModifierType.BooleanDifference);
                            s.dataModelShape.modelBase.wasMergedByBoolean = false;
                            sG.GetComponent<Renderer>().enabled = true;
                            s.OnMeshChanged();
                            if (sG.GetComponent<Collider>() != null)
                            {
                                sG.GetComponent<Collider>().enabled = true;
                            }
                            break;
                        }
                    }
                }
                // The result shape is taken out of selection, the view list and every matching
                // data entry, counting down so RemoveAt does not skip items, and then destroyed.
                selectedShapes.Remove(toDestroy);
                shapes.Remove(toDestroy);

                for (int i = dataShapes.Count - 1; i >= 0; i--)
                {
                    if (dataShapes[i].modelBase.shapeID == g.dataModelShape.modelBase.shapeID)
                    {
                        dataShapes.RemoveAt(i);
                    }
                }
                Destroy(toDestroy);
            }
            
            // With the result entry gone, the remaining states are the source shapes; their group
            // IDs are restored without a second redo entry, since one was added above.
            undo.shapeStatesList.RemoveAt(0);
            UndoGroup(undo, false);
        }
        else if (undo.actionType == UndoRedoType.SetGroupIDs)
        {
            // A grouping change is undone by reapplying the stored group IDs, and a SetGroupIDs
            // redo entry is added.
            UndoGroup(undo);
        }
        else if (undo.actionType == UndoRedoType.ChangeText)
        {
            // Mesh UIDs are read from the stored states first, so each shape can be pointed back
            // at its earlier text mesh.
            List<GameObject> undoObjects = new List<GameObject>();
            List<string> meshUIDs = new List<string>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
                meshUIDs.Add(undoState.GetDataModelShape().modelBase.meshUID);
            }
            DesignEditorState redo = new DesignEditorState(undoObjects, UndoRedoType.ChangeText, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo); //these should only be the text undo states if everything else is correct

            // index walks meshUIDs in the same order as shapeStatesList; the mesh is swapped in
            // before ExtractInformation restores the other values.
            int index = 0;
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                DataModelMesh m = MeshManager.Instance.GetMeshData(meshUIDs[index]);
                ViewShape s = undoState.UnDoObject.GetComponent<ViewShape>();
                s.dataModelShape.modelBase.meshUID = m.uniqueID;
                s.SetMeshInfo(m);
                undoState.ExtractInformation();
                index++;
            }
        }
        else if (undo.actionType == UndoRedoType.Advanced)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
            }
            DesignEditorState redo = new DesignEditorState(undoObjects, undo.actionType, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                // The stored buffer is deserialized into a separate shape only to read its font
                // and text; the scene shape is restored by ExtractInformation.
                DataModelShape shape = new DataModelShape();
                shape.DoDeserialize(undoState.bufferDataModelShape);
                undoState.ExtractInformation();
                string fontText = shape.modelBase.fontName;
                string bodyText = shape.modelBase.text;
                // The shared Text3d object rebuilds the text mesh, whose arrays are then copied
                // into the mesh data under the stored meshUID and marked loaded.
                TTFText ttft = Text3d.GetComponent<TTFText>();
                ttft.FontId = fontText;
                ttft.Text = bodyText;
                ttft.RebuildMesh();
                DataModelMesh m = MeshManager.Instance.Meshes[shape.modelBase.meshUID];
                Mesh mesh = Text3d.GetComponent<MeshFilter>().mesh;
                mesh.name = "Text3d " + bodyText;
                m.isBaseDataLoaded = true;
                m.vertices = (Vector3[])mesh.vertices.Clone();
                m.uv = (Vector2[])mesh.uv.Clone();
                m.triangles = (int[])mesh.triangles.Clone();
                m.ExtractOutlinePoints();
                m.OnMeshChanged();
            }
            // If a text layer is selected, the text panel is refreshed so it shows the restored
            // text.
            if (isTextSelected)
            {
                TextPanelState.Instance.OnLayerSelect(selectedText, true);
            }
        }
        else if (undo.actionType == UndoRedoType.AddShape || undo.actionType == UndoRedoType.AddShapeDrawn)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
            }
            // Undoing an add is a delete, so the redo entry is recorded as DeleteShape, which adds
            // the shapes back when undone.
            DesignEditorState redo = new DesignEditorState(undoObjects, UndoRedoType.DeleteShape, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
            // The text-selected flag is saved before the loop because destroying the selected text
            // shape clears it.
            bool wasTextSelected = isTextSelected;
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                GameObject toDestroy = undoState.UnDoObject;
                // Drawn shapes own their mesh, so the mesh is also taken out of the drawn category
                // list, the grid when that category is showing, the online drawer when connected,
                // and the mesh manager.
                if (undo.actionType == UndoRedoType.AddShapeDrawn)
                {
                    string id = undoState.GetDataModelShape().modelBase.meshUID;
                    MeshManager.Instance.GetMeshData(id);
                    if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_drawn"))
                    {
                        HandleSocialEvents.Instance.meshInCategoriesIds["_drawn"].Remove(id);
                    }
                    if (UserSettings.Instance.currentCategory == "_drawn")
                    {
                        ShapeExplorer.Instance.RemoveShapeFromGrid(ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>(), id);
                    }
                    if (SocialManager.Instance.m_bIsConnectedToInternet)
                    {
                        SocialManager.Instance.RemoveMeshFromDrawer(id, EnuDesignType.Shaper, HandleSocialEvents.Instance.gameObject);
                    }
                    MeshManager.Instance.RemoveMesh(id);
                }

                // Gears are reported to the gears manager before the shape is removed from the
                // lists and destroyed.
                ViewShape g = toDestroy.GetComponent<ViewShape>();
                if (g.IsGear)
                {
                    GearsManager.Instance.ShapeDeleted(g);
                }
                // Loops backwards so RemoveAt does not skip entries; every data shape with this
                // shape ID is removed.
                for (int i = dataShapes.Count - 1; i >= 0; i--)
                {
                    if (dataShapes[i].modelBase.shapeID == g.dataModelShape.modelBase.shapeID)
                    {
                        dataShapes.RemoveAt(i);
                    }
                }
                shapes.Remove(toDestroy);
                if (selectedShapes.Exists(m => m == toDestroy)) {
                    selectedShapes.Remove(toDestroy);
                }
                if (isTextSelected && toDestroy == selectedText)
                {
                    TextPanelState.Instance.OnLayerSelect(null, false);
                }
                Destroy(toDestroy);
            }
            // If text was selected before, another text layer is looked for and selected;
            // listeners are then told the selection changed.
            if (wasTextSelected)
            {
                FindAndSelectTextLayer();
            }
            OnSelectionChanged();
        }
        else if (undo.actionType == UndoRedoType.DeleteShape)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            ViewShape toDestroy = null; 
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                // UnDoDeletedObjects rebuilds each deleted shape; a null result adds nothing to
                // the redo list.
                toDestroy = UnDoDeletedObjects(undoState);
                if (toDestroy != null)
                {
                    GameObject g = toDestroy.gameObject;
                    undoObjects.Add(g);
                }
            }
            // The parent UID is put back only when the state holds one; the redo entry is an
            // AddShape with the same parent, so redoing deletes them again.
            if (undo.parentUID != string.Empty)
            {
                editCanvasSaveInfo.parentUID = undo.parentUID;
            }
            DesignEditorState redo = new DesignEditorState(undoObjects, UndoRedoType.AddShape, editCanvasSaveInfo.lastChange, undo.parentUID);
            redoStates.Add(redo);
        }
        else if (undo.actionType == UndoRedoType.ChangeZPosition)
        {
            List<GameObject> undoObjects = new List<GameObject>();
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoObjects.Add(undoState.UnDoObject);
            }
            DesignEditorState redo = new DesignEditorState(undoObjects, UndoRedoType.ChangeZPosition, editCanvasSaveInfo.lastChange, "");
            redoStates.Add(redo);
            foreach (UndoRedoState undoState in undo.shapeStatesList)
            {
                undoState.ExtractInformation();
            }
            // After positions are restored the shape list is sorted by local z, highest first.
            // Example: z values 1, 3, 2 give the order 3, 2, 1.
            shapes.Sort((g1, g2) => g2.transform.localPosition.z.CompareTo(g1.transform.localPosition.z));
        }
        else if(undo.actionType == UndoRedoType.ChangeHeroPart)
        {
            // The removed part is put back in its slot; the redo entry swaps the added and removed
            // names so redo reverses this.
            HeroEditor.Instance.SelectPart(undo.meshType, undo.removedPartName, null, true, ReferenceManagerSplash.Instance.editorHero, true);
            DesignEditorState redo = new DesignEditorState(undo.meshType, undo.removedPartName, undo.addedPartName, editCanvasSaveInfo.lastChange);
            redoStates.Add(redo);
        }
        else if (undo.actionType == UndoRedoType.ChangeOpacity)
        {
            HeroPart hp = HeroEditor.Instance.GetPartInSlot(undo.meshType);
            // The current target colours are copied for redo before they are overwritten; the
            // stored arrays must be at least as long as the part's arrays.
            Color[] redoCreps = new Color[hp.crep.Length];
            for (int i = 0; i < hp.crep.Length; i++)
            {
                redoCreps[i] = hp.crep[i].targetColor;
            }
            for (int i = 0; i < hp.crep.Length; i++)
            {
                hp.crep[i].targetColor = undo.crepTargets[i];
            }
            // For redo, a new hue instance is built from each current entry before the slot is
            // replaced with the stored one.
            Adjust_HueSaturateLightness[] hue = new Adjust_HueSaturateLightness[hp.hue.Length];
            for (int i = 0; i < hp.hue.Length; i++)
            {
                hue[i] = new Adjust_HueSaturateLightness(hp.hue[i]);
            }
            for (int i = 0; i < hp.hue.Length; i++)
            {
                hp.hue[i] = undo.hueTargets[i];
            }
            // The new colours are applied to the part after both arrays have been replaced.
            hp.UpdateColours(true);
            DesignEditorState redo = new DesignEditorState(undo.meshType, redoCreps, hue, editCanvasSaveInfo.lastChange);
            redoStates.Add(redo);
        }
        else if (undo.actionType == UndoRedoType.ChangeHeroSkinColour)
        {
            // The present skin colour goes into the redo entry, then the stored colour is applied
            // and the selected skin button updated to match.
            DesignEditorState redo = new DesignEditorState(undo.meshType, HeroEditor.Instance.skinColour, editCanvasSaveInfo.lastChange);
            redoStates.Add(redo);
            HeroEditor.Instance.SetSkinColour(undo.singleColour, true);
            HeroEditor.Instance.UpdateSelectedSkinButton();
        }
        else if (undo.actionType == UndoRedoType.ChangeHeroHairColour)
        {
            DesignEditorState redo = new DesignEditorState(undo.meshType, HeroEditor.Instance.hairColour, editCanvasSaveInfo.lastChange);
            redoStates.Add(redo);
            HeroEditor.Instance.SetHairColour(undo.singleColour);
        }
        else if(undo.actionType == UndoRedoType.ChangeHeroAll)
        {
            // The current hero data is snapshotted field by field for redo; the parts list is
            // copied into a new list, and a null list becomes empty.
            DataModelHero undoHeroData = new DataModelHero();
            undoHeroData.animationFrame = editCanvasSaveInfo.heroData.animationFrame;
            undoHeroData.animationName = editCanvasSaveInfo.heroData.animationName;
            undoHeroData.hairColor = editCanvasSaveInfo.heroData.hairColor;
            if (editCanvasSaveInfo.heroData.parts != null)
            {
                undoHeroData.parts = new List<DataModel.DataHeroPartSetup>(editCanvasSaveInfo.heroData.parts);
            }
            else
            {
                undoHeroData.parts = new List<DataModel.DataHeroPartSetup>();
            }
            undoHeroData.skinColor = editCanvasSaveInfo.heroData.skinColor;
            DesignEditorState redo = new DesignEditorState(undoHeroData, editCanvasSaveInfo.lastChange);
            redoStates.Add(redo);
            HeroEditor.Instance.LoadHeroFromData(undo.dataModelHero, false, true);
        }
        else if(undo.actionType == UndoRedoType.AddItem)
        {
            // Undoing an item add removes it from the game data and pushes a DeleteItem redo entry
            // with a zero change time; the active game, if any, reloads its items.
            editCanvasSaveInfo.gameData.items.Remove(undo.itemData);
            redoStates.Add(new DesignEditorState(undo.itemData, UndoRedoType.DeleteItem, 0L));
            if (GameMaker.Instance.activeGame != null)
            {
                GameMaker.Instance.activeGame.UpdateItems();
            }
        }
        else if(undo.actionType == UndoRedoType.DeleteItem)
        {
            editCanvasSaveInfo.gameData.items.Add(undo.itemData);
            redoStates.Add(new DesignEditorState(undo.itemData, UndoRedoType.AddItem, 0L));
            if (GameMaker.Instance.activeGame != null)
            {
                GameMaker.Instance.activeGame.UpdateItems();
            }
        }
        // The canvas change time returns to the value stored in the state being undone, and only
        // then is that state removed from the stack.
        editCanvasSaveInfo.lastChange = undo.modificationTime;
        undoStates.Remove(undo);
        // Hero actions refresh the hero editor's buttons; all other actions refresh this manager's
        // buttons.
        if(undo.actionType == UndoRedoType.ChangeHeroAll || undo.actionType == UndoRedoType.ChangeHeroHairColour ||
            undo.actionType == UndoRedoType.ChangeHeroSkinColour || undo.actionType == UndoRedoType.ChangeHeroPart ||
            undo.actionType == UndoRedoType.ChangeOpacity)
        {
            HeroEditor.Instance.RefreshUndoRedoClearButtons();
        }
        else
        {
            RefreshUndoRedoClearButtons();
        }
        // Bounds and mode are recalculated after every undo, since shapes may have been added,
        // removed or moved.
        CalculateBounds();
        EvaluateMode();
    }

    /// <summary>
    /// Mirror of UndoGroup for redo: applies the group IDs and king flags stored in the redo state,
    /// pushes a SetGroupIDs undo entry unless addUndo is false, and rebuilds the selection by the
    /// same king rules.
    /// </summary>
    private void RedoGroup(DesignEditorState redo, bool addUndo = true)
    {
        List<GameObject> undoObjects = new List<GameObject>();
        string[] groupIDs = new string[redo.shapeStatesList.Count];
        bool[] groupisKings = new bool[redo.shapeStatesList.Count];
        int i = 0;
        foreach (UndoRedoState undoState in redo.shapeStatesList)
        {
            DataModelShapeBase dmsb = undoState.GetDataModelShape().modelBase;
            undoObjects.Add(undoState.UnDoObject);
            groupIDs[i] = dmsb.groupUID;
            groupisKings[i] = dmsb.isGroupKing;
            i++;
        }
        if (addUndo)
        {
            // The undo entry is built before the IDs change, so it captures the current grouping
            // for a later undo.
            DesignEditorState undo = new DesignEditorState(undoObjects, UndoRedoType.SetGroupIDs, editCanvasSaveInfo.lastChange, "");
            undoStates.Add(undo);
        }
        bool reselectKing = false;
        i = 0;
        foreach (GameObject g in undoObjects)
        {
            ViewShape shape = g.GetComponent<ViewShape>();
            if (selectedShapes.Contains(g) && shape.dataModelShape.modelBase.groupUID != groupIDs[i])
            {
                reselectKing = true;
            }
            shape.dataModelShape.modelBase.groupUID = groupIDs[i];
            shape.dataModelShape.modelBase.isGroupKing = groupisKings[i];
            i++;
        }
        // As in UndoGroup, an unselected shape that now shares the first selected shape's group ID
        // also triggers reselection of that shape.
        if (!reselectKing && selectedShapes.Count > 0)
        {
            //this section of code reselects the king if we ungroup and think we're not selecting the king
            //but actually we are i.e. redo will often actually reset group IDs
            string groupID = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
            foreach (GameObject g in undoObjects)
            {
                if (selectedShapes.Contains(g))
                {
                    continue;
                }
                if (g.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID == groupID)
                {
                    reselectKing = true;
                    break;
                }
            }
        }
        if (selectedShapes.Count > 0 && reselectKing)
        {
            GameObject king = selectedShapes[0];
            selectedShapes.Clear();
            SelectOrDeselectShape(king, false, false);
        }
        else
        {
            OnSelectionChanged();
        }
    }
}
