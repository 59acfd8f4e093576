/*
 * Undoes and redoes editor actions, deletes shapes, and prepares the design for saving. Redo takes
 * the newest entry from redoStates and applies it according to its action type. Before changing
 * anything it pushes a matching entry onto undoStates, so the two stacks mirror each other.
 * Deleted shapes come back through UnDoDeletedObjects, which recreates the object and points every
 * stored undo and redo entry with the same shapeID at it. DeleteShape records the shapes it
 * removes as an AddUnDeleted undo entry, and DeleteAllShapes goes through it. PrepareCanvasToSave
 * and AutoSaveDesign copy the shape list and the data for each design type into
 * editCanvasSaveInfo, and set lastChangeSaveTime, which AutoSaveDesign compares with lastChange to
 * skip a design that has not changed.
 */
using UnityEngine;
using System.Collections.Generic;
using DataModel;
using System;
using System.Xml.Serialization;
using System.Linq;
using JsonFx.Json;
using VacuumShaders.TextureAdjustments;

public partial class ShapeManager : MonoBehaviour
{
    /// <summary>
    /// Applies the newest redo entry and moves a matching entry onto the undo stack. While the
    /// shape editor is open, redo goes to that editor and the design-level stacks are left
    /// untouched. An empty redo stack makes this a no-op.
    /// </summary>
    public void Redo()
    {
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.UndoRedo(false);
            return;
        }
        if (redoStates.Count == 0)
        {
            return;
        }
        DesignEditorState editorState = redoStates[redoStates.Count - 1];

        // For these types the undo entry is built from the live objects before ExtractInformation
        // applies the stored state, so it is created while the objects still hold their pre-redo
        // state.
        if (editorState.actionType == UndoRedoType.Colour ||
            editorState.actionType == UndoRedoType.Texture ||
            editorState.actionType == UndoRedoType.Cut ||
            editorState.actionType == UndoRedoType.Bend ||
            editorState.actionType == UndoRedoType.Bulge ||
            editorState.actionType == UndoRedoType.MultiTransform)
        {
            List<GameObject> objects = new List<GameObject>();
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                objects.Add(state.UnDoObject);

            }

            DesignEditorState newState = new DesignEditorState(objects, editorState.actionType,editCanvasSaveInfo.lastChange);
            undoStates.Add(newState);

            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                state.ExtractInformation();
            }
                
        }
        else if (editorState.actionType == UndoRedoType.Boolean)
        {
            // For a boolean entry, element 0 is the boolean result, which is recreated here. Every
            // later element describes one of the source shapes that fed it.
            ViewShape viewShape = UnDoDeletedObjects(editorState.shapeStatesList[0]);
            if (viewShape != null)
            {
                List<GameObject> objects = new List<GameObject>();
                objects.Add(viewShape.gameObject);
                for (int i = 1; i < editorState.shapeStatesList.Count; i++) {
                    objects.Add(editorState.shapeStatesList[i].UnDoObject);
                }
                DesignEditorState newState = new DesignEditorState(objects, editorState.actionType, editCanvasSaveInfo.lastChange);

                undoStates.Add(newState);
                // One fresh group UID is shared by every source shape that already belonged to a
                // group, so those shapes end up in the same new group.
                string newGroupUID = SocialManager.Instance.GenerateGUID();
                // Each source shape listed in the result's createdByShapes is hidden, with its
                // renderer and any collider disabled. It also gets the modifiers from its stored
                // state and is flagged as merged by the boolean.
                foreach (int id in viewShape.dataModelShape.modelBase.createdByShapes)
                {
                    foreach (GameObject shape in shapes)
                    {
                        ViewShape otherShape = shape.GetComponent<ViewShape>();
                        if (otherShape.dataModelShape.modelBase.shapeID == id)
                        {
                            shape.GetComponent<Renderer>().enabled = false;
                            if (shape.GetComponent<Collider>() != null)
                            {
                                shape.GetComponent<Collider>().enabled = false;
                            }

                            for (int i = 1; i < editorState.shapeStatesList.Count; i++)
                            {
                                DataModelShape s = editorState.shapeStatesList[i].GetDataModelShape();
                                if (s.modelBase.shapeID == id) {
                                    otherShape.dataModelShape.modelBase.modifiers = s.modelBase.modifiers;
                                }
                            }
                            otherShape.dataModelShape.modelBase.wasMergedByBoolean = true;

                            if (otherShape.dataModelShape.modelBase.groupUID != string.Empty)
                            {
                                otherShape.dataModelShape.modelBase.groupUID = newGroupUID;
                            }

                            // Stops at the first live shape with a matching ID, so only one object
                            // per source ID is changed.
                            break;
                        }
                    }
                }
            }
            // The result entry is dropped so that RedoGroup only receives the source-shape
            // entries. The redo entry itself is discarded further down.
            editorState.shapeStatesList.RemoveAt(0);
            RedoGroup(editorState,false);
        }
        else if (editorState.actionType == UndoRedoType.MeshChange)
        {
            List<GameObject> objects = new List<GameObject>();
            // Mesh UIDs are read from the stored states, in the same order as shapeStatesList. The
            // counter i below keeps each UID paired with its state.
            List<string> uids = new List<string>();
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                objects.Add(state.UnDoObject);
                uids.Add(state.GetDataModelShape().modelBase.meshUID);
            }

            DesignEditorState newState = new DesignEditorState(objects, UndoRedoType.MeshChange, editCanvasSaveInfo.lastChange);


            undoStates.Add(newState);

            int i = 0;
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                // Uses the cached mesh for the stored UID to set the view shape's meshUID and
                // mesh. ExtractInformation then applies the rest of the stored state.
                DataModelMesh meshFromCache = MeshManager.Instance.GetMeshData(uids[i]);

                ViewShape viewShape = state.UnDoObject.GetComponent<ViewShape>();

                viewShape.dataModelShape.modelBase.meshUID = meshFromCache.uniqueID;

                viewShape.SetMeshInfo(meshFromCache);

                state.ExtractInformation();

                i++;
            }
        }
        else if (editorState.actionType == UndoRedoType.TextChange)
        {
            List<GameObject> objects = new List<GameObject>();
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                objects.Add(state.UnDoObject);
            }

            DesignEditorState newState = new DesignEditorState(objects, UndoRedoType.TextChange, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);

            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                // The stored shape is deserialized to recover its font and text. The shared Text3d
                // object rebuilds its mesh from them, and the resulting vertices, UVs and
                // triangles are copied into the cached mesh entry under the shape's meshUID.
                DataModelShape ddm2 = new DataModelShape();
                ddm2.DoDeserialize(state.bufferDataModelShape);
                state.ExtractInformation();
                string fontName = ddm2.modelBase.fontName;
                string strToBeRendered = ddm2.modelBase.text;
                TTFText textTotRender = Text3d.GetComponent<TTFText>();
                textTotRender.FontId = fontName;
                textTotRender.Text = strToBeRendered;

                textTotRender.RebuildMesh();

                DataModelMesh meshFromCache = MeshManager.Instance.Meshes[ddm2.modelBase.meshUID];
                Mesh mesh = Text3d.GetComponent<MeshFilter>().mesh;
                mesh.name = "Text3d " + strToBeRendered;

                meshFromCache.isBaseDataLoaded = true;
                meshFromCache.vertices = (Vector3[])mesh.vertices.Clone();
                meshFromCache.uv = (Vector2[])mesh.uv.Clone();
                meshFromCache.triangles = (int[])mesh.triangles.Clone();
                meshFromCache.ExtractOutlinePoints();
                meshFromCache.OnMeshChanged();
            }
            // Reselects the current text layer so the text panel shows the restored text.
            if (isTextSelected)
            {
                TextPanelState.Instance.OnLayerSelect(selectedText, true);
            }
        }
        else if (editorState.actionType == UndoRedoType.Added)
        {
            // Redoing an addition removes the shapes again. The undo entry is AddUnDeleted and
            // keeps the parentUID, so undoing can recreate them.
            List<GameObject> objects = new List<GameObject>();
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                objects.Add(state.UnDoObject);
            }

            DesignEditorState newState = new DesignEditorState(objects, UndoRedoType.AddUnDeleted, editCanvasSaveInfo.lastChange, editorState.parentUID);
            undoStates.Add(newState);
            // Captured before the loop, because the loop can deselect the text layer while
            // isTextSelected is being checked.
            bool wasTextSelected = isTextSelected;
            foreach (UndoRedoState state in editorState.shapeStatesList) {
                shapes.Remove(state.UnDoObject);
                if (selectedShapes.Exists(m => m == state.UnDoObject))
                {
                    selectedShapes.Remove(state.UnDoObject);
                }

                // Walks backwards so that RemoveAt does not skip the next element. Every data
                // entry with the shape's ID is removed, not just the first one.
                for (int j = dataShapes.Count - 1; j >= 0; j--)
                {
                    if (dataShapes[j].modelBase.shapeID == state.UnDoObject.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID)
                    {
                        dataShapes.RemoveAt(j);
                    }
                }
                if (isTextSelected && state.UnDoObject == selectedText)
                {
                    TextPanelState.Instance.OnLayerSelect(null, false);
                }
                Destroy(state.UnDoObject);
            }
            // If the entry carried a parent UID, the canvas drops its own parent link as well.
            if (editorState.parentUID != string.Empty)
            {
                editCanvasSaveInfo.parentUID = string.Empty;
            }

            if (wasTextSelected)
            {
                FindAndSelectTextLayer();
            }

            OnSelectionChanged();

        }
        else if (editorState.actionType == UndoRedoType.AddUnDeleted)
        {
            // Recreates each deleted shape. A shape that AddShape fails to build returns null and
            // is left out of the new Added entry.
            List<GameObject> objects = new List<GameObject>();

            ViewShape viewShape = null;
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                viewShape = UnDoDeletedObjects(state);
                if (viewShape != null)
                {
                    GameObject o = viewShape.gameObject;
                    objects.Add(o);
                }
            }
            DesignEditorState newState = new DesignEditorState(objects, UndoRedoType.Added,editCanvasSaveInfo.lastChange);
            undoStates.Add(newState);
        }
        else if (editorState.actionType == UndoRedoType.GroupColour)
        {
            List<GameObject> objects = new List<GameObject>();
            foreach (UndoRedoState state in editorState.shapeStatesList)
            {
                objects.Add(state.UnDoObject);

            }

            DesignEditorState newState = new DesignEditorState(objects, UndoRedoType.GroupColour,editCanvasSaveInfo.lastChange);
            undoStates.Add(newState);
            foreach (UndoRedoState state in editorState.shapeStatesList) {
                state.ExtractInformation();
            }
            // Orders shapes by local z, largest first. For example, z values 3, 1, 2 become 3, 2,
            // 1.
            shapes.Sort((s1, s2) => s2.transform.localPosition.z.CompareTo(s1.transform.localPosition.z));
            
        }
        else if (editorState.actionType == UndoRedoType.GroupTransform)
        {
            RedoGroup(editorState, true);
        }
        else if (editorState.actionType == UndoRedoType.HeroPart)
        {
            HeroEditor.Instance.SelectPart(editorState.meshType, editorState.removedPartName, null, true, ReferenceManagerSplash.Instance.editorHero, true);

            DesignEditorState newState = new DesignEditorState(editorState.meshType, editorState.removedPartName, editorState.addedPartName, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);
        }
        else if (editorState.actionType == UndoRedoType.HeroColour)
        {
            // The part's current replacement colours and hue adjustments are copied into c and h
            // before the stored targets overwrite them, so the undo entry holds the pre-redo
            // colours. The stored arrays are indexed by the part's own lengths.
            HeroPart part = HeroEditor.Instance.GetPartInSlot(editorState.meshType);
            Color[] c = new Color[part.crep.Length];
            Adjust_HueSaturateLightness[] h = new Adjust_HueSaturateLightness[part.hue.Length];
            for (int i = 0; i < part.crep.Length; i++)
            {
                c[i] = part.crep[i].targetColor;
            }
            for (int i = 0; i < part.hue.Length; i++)
            {
                h[i] = new Adjust_HueSaturateLightness(part.hue[i]);
            }

            for (int i = 0; i < part.crep.Length; i++)
            {
                part.crep[i].targetColor = editorState.crepTargets[i];
            }
            for (int i = 0; i < part.hue.Length; i++)
            {
                part.hue[i] = editorState.hueTargets[i];
            }
            part.UpdateColours(true);
            DesignEditorState newState = new DesignEditorState(editorState.meshType, c, h, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);
        }
        else if (editorState.actionType == UndoRedoType.HeroSkinColour)
        {
            
            // The current skin colour goes into the undo entry before the stored colour is
            // applied.
            DesignEditorState newState = new DesignEditorState(editorState.meshType, HeroEditor.Instance.skinColour, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);
            HeroEditor.Instance.SetSkinColour(editorState.singleColour, true);
            HeroEditor.Instance.UpdateSelectedSkinButton();
        }
        else if (editorState.actionType == UndoRedoType.HeroHairColour)
        {
            // As with skin, the current hair colour goes into the undo entry before the stored one
            // is applied.
            DesignEditorState newState = new DesignEditorState(editorState.meshType, HeroEditor.Instance.hairColour, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);
            HeroEditor.Instance.SetHairColour(editorState.singleColour);
        }
        else if (editorState.actionType == UndoRedoType.HeroClear)
        {
            // The parts list is copied into a new List, so the undo entry does not share its list
            // with editCanvasSaveInfo.heroData. The stored hero is loaded afterwards.
            DataModel.DataModelHero hero = new DataModel.DataModelHero()
            {
                animationFrame = editCanvasSaveInfo.heroData.animationFrame,
                animationName = editCanvasSaveInfo.heroData.animationName,
                hairColor = editCanvasSaveInfo.heroData.hairColor,
                parts = new List<DataModel.DataHeroPartSetup>(editCanvasSaveInfo.heroData.parts),
                skinColor = editCanvasSaveInfo.heroData.skinColor
            };
            DesignEditorState newState = new DesignEditorState(hero, editCanvasSaveInfo.lastChange);

            undoStates.Add(newState);
            HeroEditor.Instance.LoadHeroFromData(editorState.dataModelHero, false, true);
        }
        // The design's change time goes back to the entry's time. AutoSaveDesign compares this
        // value with lastChangeSaveTime.
        editCanvasSaveInfo.lastChange = editorState.modificationTime;
        redoStates.Remove(editorState);

        // Hero actions refresh the hero editor's buttons, and all other actions refresh this
        // manager's buttons.
        if (editorState.actionType == UndoRedoType.HeroClear || editorState.actionType == UndoRedoType.HeroHairColour ||
            editorState.actionType == UndoRedoType.HeroSkinColour || editorState.actionType == UndoRedoType.HeroColour || editorState.actionType == UndoRedoType.HeroPart)
        {
            HeroEditor.Instance.RefreshUndoRedoClearButtons();
        }
        else
        {
            RefreshUndoRedoClearButtons();
        }
        CalculateBounds();

    }

    /// <summary>
    /// A shield is turned on when its stack is empty. The clear and finish shields share a single
    /// DesignIsEmpty check. Nothing happens when no ShapePanelManager exists.
    /// </summary>
    public void RefreshUndoRedoClearButtons()
    {
        if (ShapePanelManager.Instance != null)
        {
            ShapePanelManager.Instance.undoButtonShield.SetActive(undoStates.Count == 0);
            ShapePanelManager.Instance.redoButtonShield.SetActive(redoStates.Count == 0);

            bool disable = DesignManager.Instance.DesignIsEmpty(editCanvasSaveInfo);
            ShapePanelManager.Instance.clearButtonShield.SetActive(disable);
            ShapePanelManager.Instance.finishButtonShield.SetActive(disable);
        }
    }

    /// <summary>
    /// Recreates a shape from its stored data and adds that data back to dataShapes. A missing
    /// uniqueID is filled from the current tick count. The method returns the new ViewShape, or
    /// null if AddShape produced no object.
    /// </summary>
    ViewShape UnDoDeletedObjects(UndoRedoState s)
    {
        DataModelShape ddm = s.GetDataModelShape();
        GameObject G = AddShape(ddm, null, false, false, false,true);
        if (s.uniqueID == string.Empty || s.uniqueID == null)
        {
            s.uniqueID = DateTime.Now.Ticks.ToString();
        }


        // Must run before the state is reused, so every entry referring to this shapeID points at
        // the new object instead of the destroyed one.
        ReJoinDeletedObject(G, ddm.modelBase.shapeID, s.uniqueID);

        if (ddm != null)
        {
            dataShapes.Add(ddm);
        }

        if (G != null)
        {
            return G.GetComponent<ViewShape>();
        }

        return null;
    }

    /// <summary>
    /// Searches both stacks for every stored state whose serialized shape has this shapeID. Each
    /// match is pointed at the recreated object and its ID. One DataModelShape is reused for every
    /// deserialization. A cached transform is only filled in when it is missing.
    /// </summary>
    void ReJoinDeletedObject(GameObject G, int shapeID, string viewShapeID)
    {
        DataModelShape ddm = new DataModelShape();
        foreach (DesignEditorState ues in undoStates)
        {
            foreach (UndoRedoState s in ues.shapeStatesList)
            {
                ddm.DoDeserialize(s.bufferDataModelShape);
                if (ddm.modelBase.shapeID == shapeID)
                {
                    s.UnDoObject = G;
                    s.uniqueID = viewShapeID;                                               
                    if (s._transform == null && G.GetComponent<Transform>() != null)
                    {
                        s._transform = G.GetComponent<Transform>();
                    }
                }
            }
        }

        foreach (DesignEditorState res in redoStates)
        {
            foreach (UndoRedoState rs in res.shapeStatesList)
            {
                ddm.DoDeserialize(rs.bufferDataModelShape);
                if (ddm.modelBase.shapeID == shapeID)
                {
                    rs.UnDoObject = G;
                    rs.uniqueID = viewShapeID;
                    if (rs._transform == null && G.GetComponent<Transform>() != null)
                    {
                        rs._transform = G.GetComponent<Transform>();
                    }
                }
            }
        }
    }
    /// <summary>
    /// The ground particle's uniform scale is duration times 7, so a duration of 0.5 gives a scale
    /// of 3.5. Repeated calls move it without restarting it once it is playing.
    /// </summary>
    public void ElectrifyShape(Vector3 pos, float duration)
    {
        groundParticle.transform.position = pos;
        groundParticle.transform.localScale = Vector3.one * duration * 7;
        if (!groundParticle.isPlaying)
            groundParticle.Play();
    }

    /// <summary>
    /// Stop halts emission, and Clear removes the particles that are already alive.
    /// </summary>
    public void StopParticle()
    {
        groundParticle.Stop();
        groundParticle.Clear();
    }

    /// <summary>
    /// Acts only when the hit object is selected or belongs to a ConnectingRod. A hit on a selected
    /// shape deletes the whole selection. Otherwise the rod deletes itself in a coroutine.
    /// </summary>
    public void DeleteShapeAtMousePosition(Vector3 mousePos)
    {
        Transform focusedTransform;
        Vector3 intersectionPoint;
        if (IsMouseOverCanvas((Vector2)mousePos,out focusedTransform,out intersectionPoint))
        {
            if (focusedTransform != null)
            {
                if (selectedShapes.Contains(focusedTransform.gameObject) || focusedTransform.GetComponentInParent<ConnectingRod>() != null)
                {
                    if (boltParticle != null)
                    {
                        boltParticle.Stop();
                        boltParticle.transform.position = intersectionPoint;
                        boltParticle.Play();
                    }
                    if (selectedShapes.Contains(focusedTransform.gameObject))
                    {
                        DeleteShape();
                    }
                    else
                    {
                        StartCoroutine(focusedTransform.GetComponentInParent<ConnectingRod>().DeleteRod());
                    }
                    anyActionMade = true;

                    if (groundParticle != null)
                    {
                        groundParticle.Stop();
                    }
                }
            }
        }

    }
    /// <summary>
    /// All three multipliers come from the length of the selection bounds' diagonal. For a size of
    /// (3,4,0) the length is 5, so start speed and Z size use 5 and the velocity modifier uses
    /// 0.075.
    /// </summary>
    void ScaleParticle()
    {
        ParticleSystem.MainModule main = boltParticle.main;
        main.startSpeedMultiplier = currentSelectionBounds.size.magnitude;
        main.startSizeZMultiplier = currentSelectionBounds.size.magnitude;
        var velind = boltParticle.velocityOverLifetime;
        velind.speedModifierMultiplier = currentSelectionBounds.size.magnitude * 0.015f;
    }

    /// <summary>
    /// Deletes the selection together with any boolean source shapes that no unselected shape still
    /// needs. With bDelete false, or nothing selected, it does nothing. With deletingAll set, the
    /// action bracketing and bolt effect are skipped.
    /// </summary>
    public void DeleteShape(bool bDelete = true, bool deletingAll = false)
    {
        if (bDelete)
        {
            if (selectedShapes.Count > 0)
            {
                if (!deletingAll)
                {
                    ActionBegun();
                }

                List<GameObject> objectsToBeDeleted = new List<GameObject>();

                foreach (GameObject shape in selectedShapes)
                {
                    

                    ViewShape viewShape = shape.GetComponent<ViewShape>();

                    if (!deletingAll)
                    {
                        // Only group kings and ungrouped shapes play the bolt, so the other
                        // members of a group do not each trigger it.
                        if (viewShape.dataModelShape.modelBase.isGroupKing || viewShape.dataModelShape.modelBase.groupUID == string.Empty)
                        {
                            if (boltParticle != null)
                            {
                                boltParticle.Stop();
                                boltParticle.transform.position = shape.transform.localToWorldMatrix.MultiplyPoint(viewShape.meshForDisplay.bounds.center);
                                ScaleParticle();
                                boltParticle.Play();
                            }
                        }
                    }

                    // For a boolean result, source shapes that an unselected, unmerged shape also
                    // reports as its creating shapes are removed from the list. For example, if
                    // result A is built from 1 and 2, and unselected result B is built from 2,
                    // deleting A also deletes shape 1 but keeps shape 2.
                    if (viewShape != null && viewShape.dataModelShape.modelBase.createdByShapes != null &&
                        viewShape.dataModelShape.modelBase.createdByShapes.Count > 0)
                    {
                        List<int> creatingShapes = new List<int>();
                        List<int> creatingShapesNotSelected = new List<int>();
                        viewShape.dataModelShape.GetCreatingShapes(ref creatingShapes);
                        foreach (int creatingShapeID in creatingShapes)
                        {
                            

                            foreach (GameObject otherShape in shapes)
                            {
                                if (selectedShapes.Contains(otherShape))
                                {
                                    continue;
                                }
                                ViewShape otherViewShape = otherShape.GetComponent<ViewShape>();                               
                                if (otherViewShape != null)  
                                {
                                    if (!otherViewShape.dataModelShape.modelBase.wasMergedByBoolean)
                                    {
                                        if (otherViewShape.dataModelShape.modelBase.createdByShapes != null)
                                        {
                                            otherViewShape.dataModelShape.GetCreatingShapes(ref creatingShapesNotSelected);                                            
                                        }                                                                                
                                    }
                                }
                            }
                        }

                        foreach (int unsel in creatingShapesNotSelected)
                        {
                            creatingShapes.Remove(unsel);
                        }

                        foreach (int creatingShapeID in creatingShapes)
                        {                            

                            // Sources that are already selected are skipped here, because the
                            // selection is appended as a whole afterwards.
                            GameObject o = GetShapeById(creatingShapeID);
                            if (!selectedShapes.Contains(o))
                            {
                                objectsToBeDeleted.Add(o);
                            }
                        }
                    }
                }


                objectsToBeDeleted.AddRange(selectedShapes);
                // When clearing a design that has a parent, the undo entry stores the parent UID
                // and the canvas drops it. Undo can then restore the link.
                if (deletingAll && editCanvasSaveInfo.parentUID != string.Empty)
                {
                    AddToUndo(objectsToBeDeleted, UndoRedoType.AddUnDeleted, editCanvasSaveInfo.parentUID);
                    editCanvasSaveInfo.parentUID = string.Empty;
                }
                else
                {
                    AddToUndo(objectsToBeDeleted, UndoRedoType.AddUnDeleted);
                }

                // Warnings are checked while the objects still exist, before any of them are
                // destroyed.
                if (WarningManager.Instance != null)
                {
                    foreach (GameObject o in objectsToBeDeleted)
                    {
                        WarningManager.Instance.CheckObjectForWarnings(o, true);
                    }
                }

                 

                // Takes index 0 and removes it on each pass until the list is empty. Gear designs
                // let the gears manager react before the object is destroyed.
                while (objectsToBeDeleted.Count != 0)
                {
                    GameObject shape = objectsToBeDeleted[0];
                    if (GearsManager.Instance != null && GetDesign().designType == EnuDesignType.Gears)
                    {
                        ViewShape vs = shape.GetComponent<ViewShape>();
                        if (vs != null)
                        {
                            GearsManager.Instance.ShapeDeleted(vs);
                        }
                    }
                    objectsToBeDeleted.Remove(shape);
                    shapes.Remove(shape);
                    ViewShape v = shape.GetComponent<ViewShape>();
                    dataShapes.Remove(v.dataModelShape);
                    Destroy(shape);
                }

                // Every selected object has been destroyed by this point, so the selection is
                // emptied.
                selectedShapes.Clear();

                if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher")
                {
                    // On steps 3 and 4 of the bug catcher tutorial, a deletion counts as deleting
                    // the bug.
                    if (PopupTutorials.Instance.ActiveTutorialStep == 3 || PopupTutorials.Instance.ActiveTutorialStep == 4)                        
                    {
                        PopupTutorials.Instance.DeletedBug();
                    }
                }
                if (isTextSelected)
                {
                    TextPanelState.Instance.OnLayerSelect(null, false);
                }

                // ToggleBendMode is called whenever a bend centre still exists after the deletion.
                if (_bendCenter != null)
                {
                    ToggleBendMode();
                }
                OnSelectionChanged();

                if (!deletingAll)
                {
                    ActionComplete();
                }

            }

        }
    }

    /// <summary>
    /// bDelete defaults to false, so a call without arguments does nothing. Gear designs are
    /// powered down and their extra data cleared before the shapes go.
    /// </summary>
    public void DeleteAllShapes(bool bDelete = false)
    {
        if (bDelete)
        {

            if (editCanvasSaveInfo.designType == EnuDesignType.Gears) {
                GearsManager.Instance.ToggleMachinePower(false);
                editCanvasSaveInfo.otherData = string.Empty;
            }

            if (!SocialManager.Instance.isImageMaker)
            {
                Color c = Color.white;
                c.a = 0;


                ReferenceManagerStart.Instance.flashObject.GetComponent<Renderer>().material.color = c;

                ReferenceManagerStart.Instance.flashObject.SetActive(true);
                // Fades the flash object from alpha 0 to 1 over 0.1 seconds, then calls FadedIn on
                // this object. Image-maker sessions skip the flash, explosion and shake.
                iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 1, "time", 0.1f, "easetype", "linear", "oncomplete", "FadedIn", "oncompletetarget", gameObject));

                explodeParticle.Play();

                // Shakes the shapes camera for 1.5 seconds, with shakeMagnitude on every axis.
                iTween.ShakePosition(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("amount", Vector3.one * shakeMagnitude, "time", 1.5f));
            }

            

            // A copy is used rather than the same list. This way, removing objects from shapes
            // during deletion and clearing the selection afterwards work on separate lists.
            selectedShapes = new List<GameObject>(shapes);
            DeleteShape(true,true);

            ShapePanelManager.Instance.clearButtonShield.SetActive(true);
            ShapePanelManager.Instance.finishButtonShield.SetActive(true);
            // Reset after the clear, so emptying the design does not count as a user action.
            anyActionMade = false;
        }
    }

    public DesignInfo GetDesign()
    {
        return editCanvasSaveInfo;
    }

    /// <summary>
    /// dataShapes and the design's shapeList become the same list. Setting lastChangeSaveTime to
    /// lastChange makes AutoSaveDesign skip the design until it changes.
    /// </summary>
    public void SetDesign(DesignInfo newDesign)
    {

        this.editCanvasSaveInfo = newDesign;
        lastChangeSaveTime = newDesign.lastChange;
        dataShapes = newDesign.shapeList;

    }

    /// <summary>
    /// Gives the design a reference to the current dataShapes list.
    /// </summary>
    public void UpdateDataShapes()
    {
       
        editCanvasSaveInfo.shapeList = dataShapes;
    }
    
    /// <summary>
    /// Gathers extra data for each design type into the design. Avatar designs store a recipe and
    /// bone data. Doodler designs store doodle data and clear otherData. Voxel designs add nothing.
    /// Setting lastChangeSaveTime stops AutoSaveDesign from saving the same state again. The
    /// selection is cleared and any open shape edit is discarded.
    /// </summary>
    public void PrepareCanvasToSave()
    {
        SetDataShapes();

        switch (editCanvasSaveInfo.designType)
        {
            case EnuDesignType.Avatar:
                editCanvasSaveInfo.otherData = Controller.Instance.GetAvatarRecipe();
                editCanvasSaveInfo.characterBoneData = Controller.Instance.characterPoser.GetBoneData();
                break;

            case EnuDesignType.Doodler:
                    editCanvasSaveInfo.doodleData = Singleton<DoodlerIO>.Instance.GetDoodlerDataModel();
                    editCanvasSaveInfo.otherData = string.Empty;
                break;

            case EnuDesignType.Voxel:
                break;
        }
        editCanvasSaveInfo.shapeList = dataShapes;
        editCanvasSaveInfo.modificationDate = System.DateTime.Now;
        lastChangeSaveTime = editCanvasSaveInfo.lastChange;

        DeselectAllShapes();

        if (ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.DiscardChanges();
        }
    }

    /// <summary>
    /// The design is prepared synchronously, and the snapshot and save then happen in a coroutine.
    /// </summary>
    public void SaveCanvas(bool leaveEditor, bool fromNotification = false, UIButtonSelectable fromTab = null, bool openSettings = false)
    {
        PrepareCanvasToSave();


        StartCoroutine(GetSnapshotAndSave(leaveEditor, fromNotification, false,false,false, fromTab,openSettings));
    }

    public void AutoSaveDesignLocal()
    {
        AutoSaveDesign(true);
    }
    
    public void AutoSaveDesign()
    {
        AutoSaveDesign(false);
    }
    /// <summary>
    /// On quit, a design still open in the editor is auto-saved with localOnly false.
    /// </summary>
    void OnApplicationQuit()
    {
        Debug.Log("Quit. Are we active?");
        if (Instance.isEditorEnabled)
        {
            Debug.Log("Yet we are");
            AutoSaveDesign(false);
        }
    }

    /// <summary>
    /// Saves the current design only when it has changed since the last save. An active tutorial
    /// game, the open completion panel, or a design that should not be editable also block the
    /// save. Because &amp;&amp; binds tighter than ||, the first clause is the null check and the
    /// time comparison taken together.
    /// </summary>
    public void AutoSaveDesign(bool localOnly)
    {
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.lastChange == lastChangeSaveTime || GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial ||
            CompleteStepsHandler.Instance.completeMasterPanel.activeSelf || !DesignManager.Instance.ShouldBeEditable())
        {
            return;

        }

     
        SetDataShapes();
        if (editCanvasSaveInfo.designType == EnuDesignType.Avatar)
        {
            editCanvasSaveInfo.otherData = Controller.Instance.GetAvatarRecipe();
            editCanvasSaveInfo.characterBoneData = Controller.Instance.characterPoser.GetBoneData();
        }
        else if (editCanvasSaveInfo.designType == EnuDesignType.Doodler)
        {
            editCanvasSaveInfo.doodleData = Singleton<DoodlerIO>.Instance.GetDoodlerDataModel();
            editCanvasSaveInfo.otherData = string.Empty;
        }
        else if (editCanvasSaveInfo.designType == EnuDesignType.Voxel)
        {
        }

        editCanvasSaveInfo.shapeList = dataShapes;
        editCanvasSaveInfo.modificationDate = System.DateTime.Now;
        lastChangeSaveTime = editCanvasSaveInfo.lastChange;
        lastEditedDesignId = editCanvasSaveInfo.globalUID;
        // Records which design was edited last and flags that a snapshot is still needed.
        // SaveChanges then receives the localOnly choice.
        needsASnapshot = true;

        HandleSocialEvents.Instance.SaveChanges(editCanvasSaveInfo, true, currentTime, false, localOnly);
    }


}
