using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

using UnityEngine;

using BooleanRTLib;
using CsgUnityMaster;
using VacuumShaders.TextureAdjustments;

using DataModel;

#if PLATFORM_ANDROID && !UNITY_EDITOR
using FileAccess = System.IO.FileAccess;
#endif

public partial class ShapeManager : MonoBehaviour
{
    public void ToggleBoolean(ModifierType modifierType)
    {
        booleanModeActive = !booleanModeActive;
        if (booleanModeActive)
        {
            ShowOrHidePanelShields(true); // Hide all manipulation panels in Shaper and disable UI

            // Clear any existing boolean modifiers from the shapes
            foreach (GameObject go in shapes)
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                if (vs.dataModelShape.modelBase.wasMergedByBoolean)
                    continue;
                if (vs.dataModelShape.modelBase.modifiers.Contains(ModifierType.IntersectShape))
                {
                    vs.RemoveModifier(ModifierType.IntersectShape);
                    vs.OnMeshChanged();
                }
                else if (vs.dataModelShape.modelBase.modifiers.Contains(ModifierType.DifferenceShape))
                {
                    vs.RemoveModifier(ModifierType.DifferenceShape);
                    vs.OnMeshChanged();
                }
            }

            foreach (GameObject go in selectedShapes)
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                vs.AddModifier(modifierType); // Apply default Boolean op
            }

            DesignManager.Instance.groupingControlPanel.SetActive(true);
        }
        else
        {
            List<GameObject> affectedShapes = new List<GameObject>();
            List<int> createdByShapes = new List<int>();

            GameObject groupObject = GetGroupKing();
            ViewShape csgMaster = null;
            ViewShape styleMaster = null;
            string uidOfSubtractObj = string.Empty;

            foreach (GameObject go in shapes)
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                if (vs != null)
                {
                    if (vs.appliedCSG || vs.mergedByCSG != ModifierType.None)
                    {
                        if (vs.dataModelShape.modelBase.wasMergedByBoolean)
                            continue; // Skip any intersect or difference masters, as they have already been consumed

                        if (modifierType == ModifierType.None)
                        {
                            // No operation given, so take it from the shapes themselves
                            if (vs.appliedCSG)
                                modifierType = vs.dataModelShape.GetCSGType();
                            else
                                modifierType = vs.mergedByCSG;
                        }

                        // Add shape ids to createdBy
                        createdByShapes.Add(vs.dataModelShape.modelBase.shapeID);
                        // Mark as merged, so it isn't processed again
                        vs.dataModelShape.modelBase.wasMergedByBoolean = true;
                        // Hide the collision object
                        if (vs.collisionObject != null)
                            vs.collisionObject.GetComponent<Renderer>().enabled = false;
                        if (go.GetComponent<Collider>() != null)
                            go.GetComponent<Collider>().enabled = false; // Also far too easy for user to select this object by mistake!
                        if (vs.wireframeObject != null)
                            vs.wireframeObject.SetActive(false);
                        if (go.GetComponent<Renderer>() != null)
                            go.GetComponent<Renderer>().enabled = false; // Hide Renderer until Product created
                        affectedShapes.Add(go);

                        if (vs.appliedCSG) // The shape that owns the modifier is the CSG master
                        {
                            csgMaster = vs;
                            uidOfSubtractObj = vs.dataModelShape.modelBase.groupUID;
                        }

                        // Determine the shape that will be the master of styles (texture, colour etc.)
                        if (modifierType != ModifierType.DifferenceShape || !vs.appliedCSG)
                        {
                            if (modifierType != ModifierType.IntersectShape)
                                continue;

                            if (styleMaster != null && !styleMaster.appliedCSG)
                            {
                                if (!((styleMaster.dataModelShape.modelBase.groupUID != string.Empty && styleMaster.dataModelShape.modelBase.groupUID == uidOfSubtractObj)
                                    || (vs.dataModelShape.modelBase.groupUID != uidOfSubtractObj && vs.dataModelShape.modelBase.isGroupKing)))
                                {
                                    if (styleMaster.dataModelShape.modelBase.isGroupKing || vs.appliedCSG)
                                        continue;
                                    if (!(vs.GetBound(false).size.sqrMagnitude > styleMaster.GetBound(false).size.sqrMagnitude))
                                    {
                                        continue;
                                    }
                                }
                            }
                        }

                        styleMaster = vs;
                    }
                }
            }

            if (groupObject != null)
            {
                if (csgMaster == null)
                {
                    Debug.Log("csgMaster is null");
                    csgMaster = groupObject.GetComponent<ViewShape>();
                }
                if (styleMaster == null)
                {
                    Debug.Log("styleMasterViewShape is null");
                    styleMaster = groupObject.GetComponent<ViewShape>();
                }
            }

            string uid = SocialManager.Instance.GenerateGUID();
            foreach (GameObject go in affectedShapes)
            {
                ViewShape vs = go.GetComponent<ViewShape>();
                if (vs.dataModelShape.modelBase.groupUID != string.Empty)
                    vs.dataModelShape.modelBase.groupUID = uid;
            }

            DataModelMesh dmm = CreateMeshFromBoolean(csgMaster, styleMaster, createdByShapes);

            AddAndSelectShape(styleMaster.transform.position, dmm.uniqueID, true, false, true); // Add and select which grows the list by one with the new shape

            GameObject gameObject = selectedShapes[0];
            ViewShape viewShape = gameObject.GetComponent<ViewShape>();
            viewShape.dataModelShape.modelBase.createdByShapes = createdByShapes;
            viewShape.dataModelShape.modelBase.booleanMaster = csgMaster.dataModelShape.modelBase.shapeID;
            viewShape.dataModelShape.modelBase.booleanStyleMaster = styleMaster.dataModelShape.modelBase.shapeID;

            // Apply style
            Material styleMat = styleMaster.GetComponent<Renderer>().sharedMaterial;
            viewShape.SetColor("_Color", styleMat.color, currentTime, false);

            // Metal, Smooth, Normal
            Vector3 texValues = styleMaster.dataModelShape.GetMetallicSmoothnessNormalStrength(currentTime);
            viewShape.SetMetallic(texValues.x, currentTime, false);
            viewShape.SetSmoothness(texValues.y, currentTime, false);
            viewShape.SetNormalStrength(texValues.z, currentTime, true);

            // Rotation has to be inherited from the style master
            viewShape.Rotate3D(styleMaster.transform.position, styleMaster.transform.rotation, currentTime);

            affectedShapes.Insert(0, gameObject); // Ensure the product shape is first in the list of undone objects for rebuild

            AddToUndo(affectedShapes, UndoRedoType.ApplyOrCreateBoolean, string.Empty);

            // Adding affected groups to first group so they are all moved together as a single group
            if (groupsAffectedByBoolean.Count > 0)
            {
                viewShape.dataModelShape.modelBase.groupUID = groupsAffectedByBoolean[0];

                for (int i = 0; i < groupsAffectedByBoolean.Count; i++)
                {
                    foreach (GameObject go in shapes)
                    {
                        ViewShape vsGroup = go.GetComponent<ViewShape>();
                        if (vsGroup.dataModelShape.modelBase.groupUID == groupsAffectedByBoolean[i])
                        {
                            if (i > 0)
                                vsGroup.dataModelShape.modelBase.isGroupKing = false;

                            vsGroup.dataModelShape.modelBase.groupUID = groupsAffectedByBoolean[0];

                            if (!selectedShapes.Contains(go))
                            {
                                selectedShapes.Add(go);
                            }
                        }
                    }
                }
            }
            Instance.ActionComplete();

            ShowOrHidePanelShields(false);
        }
    }

    private DataModelMesh CreateMeshFromBoolean(ViewShape csgMasterViewShape, ViewShape styleMasterViewShape, List<int> createdByShapes, string uid = "")
    {
        string createdByShapesStr = string.Empty;
        foreach (int i in createdByShapes)
        {
            createdByShapesStr += i + "-";
        }

        DataModelMesh dataModelMesh = new DataModelMesh();

        dataModelMesh.uniqueID = uid != string.Empty ? uid : SocialManager.Instance.GenerateGUID();
        dataModelMesh.ownerID = SocialManager.Instance.m_nUserID;
        dataModelMesh.ownerName = SocialManager.Instance.m_sUsername;
        dataModelMesh.meshName = createdByShapesStr;
        dataModelMesh.localisedName = dataModelMesh.meshName;
        dataModelMesh.meshType = MeshType.MakeShapeExport;
        dataModelMesh.isBaseDataLoaded = true;
        dataModelMesh.attachmentPoints = new Vector3[0];
        dataModelMesh.attachmentRotations = new Vector3[0];
        dataModelMesh.initialScale = 1f;

        // Convert all vertices from the CSG master's local space to the style master's local space
        Vector3[] worldVertices = new Vector3[csgMasterViewShape.meshForCollision.vertices.Length];
        System.Array.Copy(csgMasterViewShape.meshForCollision.vertices, worldVertices, csgMasterViewShape.meshForCollision.vertices.Length);
        Matrix4x4 m = styleMasterViewShape.transform.worldToLocalMatrix * csgMasterViewShape.transform.localToWorldMatrix;
        for (int i = 0; i < worldVertices.Length; i++)
        {
            worldVertices[i] = m.MultiplyPoint(worldVertices[i]);
        }
        dataModelMesh.vertices = worldVertices;

        // Copy the uv for new mesh
        Vector2[] uv = new Vector2[csgMasterViewShape.meshForCollision.vertices.Length];
        System.Array.Copy(csgMasterViewShape.meshForCollision.uv, uv, csgMasterViewShape.meshForCollision.vertices.Length);
        dataModelMesh.uv = uv;

        // Copy each submesh of Product mesh to local array
        int triangleCount = 0;
        for (int i = 0; i < csgMasterViewShape.meshForCollision.subMeshCount; i++)
        {
            triangleCount += csgMasterViewShape.meshForCollision.GetTriangles(i).Length;
        }

        int[] allTriangles = new int[triangleCount];
        int startingIndex = 0;
        if (csgMasterViewShape.meshForCollision.subMeshCount > 1)
        {
            for (int i = 0; i < csgMasterViewShape.meshForCollision.subMeshCount; i++)
            {
                int length = csgMasterViewShape.meshForCollision.GetTriangles(i).Length;
                System.Array.Copy(csgMasterViewShape.meshForCollision.GetTriangles(i), 0, allTriangles, startingIndex, length);
                startingIndex += length;
            }
        }
        else
        {
            System.Array.Copy(csgMasterViewShape.meshForCollision.triangles, allTriangles, csgMasterViewShape.meshForCollision.triangles.Length);
        }
        dataModelMesh.triangles = allTriangles;

        dataModelMesh.Save(true, true, true, false);
        MeshManager.Instance.AddMeshData(dataModelMesh);

        return dataModelMesh;
    }

    public void ApplyOrIgnoreBoolean()
    {
        // Set ignore boolean flag for selected shape and ActionComplete performs remaining action to ignore the boolean
        ViewShape vs = selectedShapes[0].GetComponent<ViewShape>();
        bool subtractSubject = vs.dataModelShape.GetCSGType() == ModifierType.DifferenceShape;
        bool intersectSubject = vs.dataModelShape.GetCSGType() == ModifierType.IntersectShape;

        if (!subtractSubject && !intersectSubject) // Can't ignore an intersect/difference operand
        {
            vs.dataModelShape.modelBase.isIgnoringBoolean = !vs.dataModelShape.modelBase.isIgnoringBoolean;
            anyActionMade = true;
            ActionComplete();
        }
        anyActionMade = true; // Deselecting the shape needs to force a save also
    }

    // Grouping

    public void ToggleGrouping()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Group");
            return;
        }

        groupingActive = !groupingActive;
        if (groupingActive) // Logic for when the mode is turned on
        {
            DesignEditorState state = new DesignEditorState(shapes, UndoRedoType.GroupOrUngroup, editCanvasSaveInfo.lastChange);
            undoStates.Add(state);

            //store initial group uid so if its cancelled we can revert back
            foreach (GameObject go in shapes)
            {
                _initialGroups.Add(go.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID, go.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
                _initialKings.Add(go.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID, go.GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing);
            }

            foreach (GameObject selectedGo in selectedShapes)
            {
                _initialShapes.Add(selectedGo);
            }
            ShowOrHidePanelShields(true); // Hide all manipulation panels in Shaper and disable UI

            string uid = selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
            if (uid == string.Empty)
            {
                // New unique uid
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = SocialManager.Instance.GenerateGUID();
                // Mark as king
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = true;
            }

            foreach (GameObject go in shapes)
            {
                if (!selectedShapes.Contains(go))
                {
                    // Apply wireframe material to all objects not selected to allow easy visualisation of boundaries when grouping.
                    ViewShape vs = go.GetComponent<ViewShape>();
                    if (vs.dataModelShape.modelBase.wasMergedByBoolean)
                        continue; // Skip any intersect or difference masters, as they have already been consumed

                    Material wireframeMaterial = vs.dataModelShape.modelBase.groupUID == string.Empty ? wireframeMaterialNotInGroup : wireframeMaterialInGroup;
                    if (vs.wireframeObject == null)
                        vs.wireframeObject = vs.AddWireframeObject(vs.transform, vs.meshForDisplay, wireframeMaterial);
                    else
                    {
                        if (vs.wireframeObject.GetComponent<MeshRenderer>().material != wireframeMaterial)
                            vs.wireframeObject.GetComponent<MeshRenderer>().material = wireframeMaterial;
                        vs.wireframeObject.SetActive(true);
                    }

                    go.GetComponent<Renderer>().enabled = false; // Hide the normal mesh in favour of the wireframe
                }
            }

            DesignManager.Instance.groupingControlPanel.SetActive(true);
        }
        else // Logic for when the mode is turned off
        {
            bool selectionChanged = !(selectedShapes.Count == _initialShapes.Count && !selectedShapes.Except(_initialShapes).Any());
            if (!selectionChanged) // Pop off status at the point of entering Grouping mode, because there are no changes
            {
                undoStates.RemoveAt(undoStates.Count - 1);
            }

            foreach (GameObject go in shapes)
            {
                // Set all non-wireframe objects back to original state
                ViewShape vs = go.GetComponent<ViewShape>();
                if (vs.dataModelShape.modelBase.wasMergedByBoolean)
                    continue; // Skip any intersect or difference masters, as they have already been consumed

                if (vs.wireframeObject != null)
                {
                    vs.RemoveWireframeObject();
                }
                go.GetComponent<Renderer>().enabled = true;
            }

            if (selectedShapes.Count == 1)
            {
                // Disband group
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = string.Empty;
                selectedShapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = false;
            }

            ShowOrHidePanelShields(false);

            _initialShapes.Clear();
            _initialGroups.Clear();
            _initialKings.Clear();
        }
    }

    public void ShowOrHidePanelShields(bool showShields)
    {
        if (showShields)
        {
            // Control panel shield
            HideManipulationControls(true);

            if (DimensionsManager.Instance._enabled)
                DimensionsManager.Instance.SetAllActive(false);

            // Panel Shield
            ReferenceManagerStart.Instance.panelShield.SetActive(true);
            DesignManager.Instance.ToggleShieldOnTabButtons(true);
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        }
        else
        {
            // Control panel shield
            if (DimensionsManager.Instance._enabled)
            {
                DimensionsManager.Instance.SetAllActive(true);
                DimensionsManager.Instance.UpdateNow();
            }

            ReferenceManagerStart.Instance.panelShield.SetActive(false);
            DesignManager.Instance.ToggleShieldOnTabButtons(false);
            if (!ReferenceManagerStart.Instance.workspacePanel.activeSelf && !ReferenceManagerStart.Instance.challengePanel.activeSelf && !ReferenceManagerStart.Instance.printerPanel.activeSelf)
            {
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
            }
            DesignManager.Instance.groupingControlPanel.SetActive(false);

            SetActiveManipulationControls(true);
        }
    }

    public void ApplyChangesFromSpecialMode()
    {
        if (groupingActive)
        {
            ToggleGrouping();
        }
        else if (booleanModeActive)
        {
            ToggleBoolean(ModifierType.None);
        }
    }

    public void CancelSpecialMode()
    {
        if (groupingActive)
        {
            CancelGrouping();
        }
        else if (booleanModeActive)
        {
            CancelBoolean();
        }
    }

    public void CancelGrouping()
    {
        foreach (GameObject go in shapes)
        {
            go.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID = _initialGroups[go.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID];
            go.GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing = _initialKings[go.GetComponent<ViewShape>().dataModelShape.modelBase.shapeID];
        }

        selectedShapes.Clear();
        selectedShapes.AddRange(_initialShapes);
        OnSelectionChanged();

        ToggleGrouping();
    }

    public void CancelBoolean()
    {
        foreach (GameObject go in shapes)
        {
            // Set all non-wireframe objects back to original state
            ViewShape vs = go.GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.wasMergedByBoolean)
            {
                continue; // Skip any intersect or difference masters, as they have already been consumed
            }

            if (vs.dataModelShape.modelBase.modifiers.Contains(ModifierType.IntersectShape)) {
                vs.RemoveModifier(ModifierType.IntersectShape);
            }
            else if (vs.dataModelShape.modelBase.modifiers.Contains(ModifierType.DifferenceShape))
            {
                vs.RemoveModifier(ModifierType.DifferenceShape);
            }
            if (vs.appliedCSG)
            {
                vs.OnMeshChanged();
                vs.EvaluateShape(currentTime, false);
            }
            else if (vs.mergedByCSG != ModifierType.None)
            {
                CSGObject csg = vs.collisionObject.GetComponent<CSGObject>();
                if (csg != null)
                {
                    Destroy(csg);
                }
            }

            vs.collisionObject.GetComponent<Renderer>().enabled = false; // Hide the collision object
            go.GetComponent<Renderer>().enabled = true;
        }

        // Get back to using editing controls
        booleanModeActive = false;

        ShowOrHidePanelShields(false);

        SetActiveManipulationControls(true);
    }

    public void ToggleSnapping()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Snap");
            return;
        }
        if(SocialManager.Instance.m_bIsConnectedToInternet && !_usedSnap)
        {
            _usedSnap = true;
            SocialManager.Instance.AwardPoints("used_control_snap");
        }

        GameObject selected = GetGroupKing();
        if (selected != null)
        {
            ViewShape vs = selected.GetComponent<ViewShape>();
            if (vs != null && vs.ToggleSnapping())
            {
                SnapSelectedShapes(true);
            }
        }
        uiActionMade = true;
    }

    public bool GetOptionSnapRotateUpright()
    {
        return mode == EnuManipulationMode.Attachment;
    }

    public bool GetOptionScaleProportional()
    {
        // Special case: Basic mesh import (AKA Custom Model)
        if (MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.CurrentObject != null)
        {
            return true;
        }

        EnuDesignType designType = editCanvasSaveInfo != null ? editCanvasSaveInfo.designType : EnuDesignType.Shaper;

        // Special case: Gears - proportional unless the controls point along Z
        if (designType == EnuDesignType.Gears)
        {
            if (selectionControlsRightNormalised.z == 0 && selectionControlsUpNormalised.z == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Shift forces "proportional resize"
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            return true;
        }

        // Otherwise use the stored preference for this design type
        int defaultValue = designType == EnuDesignType.ToyDesigner ? 1 : 0;
        string key = "OptionScaleProportional-" + designType.ToString();
        return PlayerPrefs.GetInt(key, defaultValue) == 1;
    }

    public bool ToggleOptionScale()
    {
        bool proportional = GetOptionScaleProportional();
        proportional = !proportional;
        string key = "OptionScaleProportional-" + (editCanvasSaveInfo != null ? editCanvasSaveInfo.designType : EnuDesignType.Shaper);
        PlayerPrefs.SetInt(key, proportional ? 1 : 0);

        if (scaleSprite != null)
        {
            if (proportional)
            {
                scaleSprite.spriteName = "MAK_Shape Controls_Scale";
            }
            else
            {
                scaleSprite.spriteName = "MAK_Shape Control Buttons_Free Resize";
            }
        }

        return proportional;
    }

    public void FlipShape()
    {
        if (HelpManager.Instance.helping)
        {
            HelpManager.Instance.PlayMovie("Mirror");
            return;
        }
        if(SocialManager.Instance.m_bIsConnectedToInternet && !_usedFlip)
        {
            _usedFlip = true;
            SocialManager.Instance.AwardPoints("used_control_flip");
        }

        AddSelectedAndChildrenToUndo(UndoRedoType.Flip);

        if (GetGroupKing() == null)
        {
            Debug.LogWarning("Attempted flip with nothing selected. Should never get here.");
            return;
        }

        ViewShape parentShape = GetGroupKing().GetComponent<ViewShape>();

        Vector3 pivotInWorldSpace = parentShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
        Vector3 flipAxisWorldSpace = parentShape.transform.localToWorldMatrix.MultiplyVector(selectionControlsRightNormalised);

        Debug.DrawLine(pivotInWorldSpace, pivotInWorldSpace + (flipAxisWorldSpace * 5), Color.white, 5);

        foreach (GameObject shape in selectedShapes)
        {
            ViewShape vs = shape.GetComponent<ViewShape>();

            // 1. Rotate

            // Get centre of this item in world space
            Bounds shapeBounds = vs.meshForCollision.bounds;
            Vector3 centreOfShapeInWorldSpace = vs.transform.localToWorldMatrix.MultiplyPoint(shapeBounds.center);

            // Calculate the flip axis in local space
            Vector3 flipAxisLocalSpace = vs.transform.worldToLocalMatrix.MultiplyVector(flipAxisWorldSpace);

            // Dominant local axis without sign
            Vector3 flipVectorAbsolute = GetMainAxis(flipAxisLocalSpace);

            // Basic flip scale
            Vector3 flipScale = Vector3.one - (2 * flipVectorAbsolute);

            // Get rid of all but one axis and keep its sign - we need this for the reflect vector below
            Vector3 flipVectorSigned = GetMainAxisWithSign(flipAxisLocalSpace);

            // Get flip axes for shape vector and group pivot in world space
            Vector3 shapeVector = vs.transform.localToWorldMatrix.MultiplyVector(flipVectorSigned);
            Vector3 pivotVector = parentShape.transform.worldToLocalMatrix.MultiplyVector(shapeVector);

            Vector3 reflectedVector = Vector3.Reflect(-pivotVector, selectionControlsRightNormalised);

            Vector3 reflectedVectorInWorldSpace = parentShape.transform.localToWorldMatrix.MultiplyVector(reflectedVector);

            // Rotate the shape from its axis onto the reflected axis
            Quaternion angleToFlip = Quaternion.FromToRotation(shapeVector, reflectedVectorInWorldSpace);

            vs.Rotate3D(centreOfShapeInWorldSpace, angleToFlip, currentTime);


            // 2. Scale
            vs.transform.localScale = Vector3.Scale(flipScale, vs.transform.localScale);


            // 3. Move the shape to its mirrored position about the pivot

            // Get the bounds center of the shape in world space again this time after it has been scaled
            Vector3 shapeCenterInWorldSpace = vs.transform.localToWorldMatrix.MultiplyPoint(shapeBounds.center);

            // Get distance that the shape is away from the pivot in the flip axis
            float distanceToPivot = Vector3.Dot(centreOfShapeInWorldSpace - pivotInWorldSpace, flipAxisWorldSpace);

            // Calculate your destination by flipping the original position in the flip axis
            Vector3 newCenterOfShape = centreOfShapeInWorldSpace - (2 * distanceToPivot * flipAxisWorldSpace);

            vs.Move(newCenterOfShape - shapeCenterInWorldSpace, currentTime, true, true);


            // Save flip in data model to persist across sessions
            vs.dataModelShape.modelBase.isFlipped = vs.transform.localScale.x < 0;
            vs.dataModelShape.modelBase.isFlippedY = vs.transform.localScale.y < 0;
            vs.dataModelShape.modelBase.isFlippedZ = vs.transform.localScale.z < 0;
        }
        _flip.GetComponent<UIButtonSelectable>().ChangeSelection(
            selectionControlsRightNormalised.x != 0 
            ? parentShape.dataModelShape.modelBase.isFlipped 
            : selectionControlsRightNormalised.y != 0
            ? parentShape.dataModelShape.modelBase.isFlippedY 
            : parentShape.dataModelShape.modelBase.isFlippedZ);
        ActionComplete();
        uiActionMade = true;
    }

    private Vector3 GetMainAxis(Vector3 source)
    {
        Vector3 a = Vector3.zero;

        if (Mathf.Abs(source.x) > Mathf.Abs(source.y))
        {
            if (Mathf.Abs(source.x) > Mathf.Abs(source.z))
            {
                a.x = 1;
            }
            else
            {
                a.z = 1;
            }
        }
        else
        {
            if (Mathf.Abs(source.y) > Mathf.Abs(source.z))
            {
                a.y = 1;
            }
            else
            {
                a.z = 1;
            }
        }

        return a;
    }

    private Vector3 GetMainAxisWithSign(Vector3 source)
    {
        Vector3 a = Vector3.zero;

        if (Mathf.Abs(source.x) > Mathf.Abs(source.y))
        {
            if (Mathf.Abs(source.x) > Mathf.Abs(source.z))
            {
                a.x = 1 * Mathf.Sign(source.x);
            }
            else
            {
                a.z = 1 * Mathf.Sign(source.z);
            }
        }
        else
        {
            if (Mathf.Abs(source.y) > Mathf.Abs(source.z))
            {
                a.y = 1 * Mathf.Sign(source.y);
            }
            else
            {
                a.z = 1 * Mathf.Sign(source.z);
            }
        }

        return a;
    }

    public Vector3 GetWorldCenterOfGroupedShapes(string groupUid)
    {
        List<GameObject> groupObjects = new List<GameObject>();

        foreach (GameObject go in shapes)
        {
            ViewShape viewShape = go.GetComponent<ViewShape>();
            if (viewShape.dataModelShape.modelBase.groupUID == groupUid)
            {
                groupObjects.Add(go);
            }
        }

        GameObject gokOb = groupObjects[0];
        ViewShape vs = gokOb.GetComponent<ViewShape>();
        Bounds vsBounds = vs.meshForDisplay.bounds;

        foreach (GameObject x in groupObjects)
        {
            if (x == gokOb)
            {
                continue;
            }

            Bounds xBounds = x.GetComponent<ViewShape>().meshForDisplay.bounds;
            xBounds.center = gokOb.transform.worldToLocalMatrix.MultiplyPoint(x.transform.position) - new Vector3(0, 0, xBounds.extents.z);

            vsBounds.Encapsulate(xBounds);
        }

        return gokOb.transform.localToWorldMatrix.MultiplyPoint(vsBounds.center);
    }

    public bool ToggleRotationHandles()
    {
        rotationHandlesOn = !rotationHandlesOn;
        if (selectedShapes.Count > 0)
        {
            SetActiveManipulationControls(true);
            StartCoroutine(SetIconState());
        }
        if (DimensionsManager.Instance._enabled)
        {
            DimensionsManager.Instance.SetAllActive(!rotationHandlesOn);
            if (!rotationHandlesOn)
            {
                DimensionsManager.Instance.UpdateNow();
            }
        }
        return rotationHandlesOn;
    }

    public void SelectAttachmentPoint(Transform attachmentPoint)
    {
        selectedAttachmentPoint = attachmentPoint.gameObject;
        CreateAttachmentDisplay();

        uiActionMade = true;
    }

    // Zoom related

    public void ZoomEvent(bool zoomAtTouchPosition)
    {
        if (ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize == 4.0f)
        { // If we're in the normal screen, zoom in
            ZoomIn(zoomAtTouchPosition);
        }
        else if (PanelSlider.bottomPanelVisible)
        { // If we're zoomed in and there is a visible bottom panel
            ReCenterDesignToCamera();
        }
        else if (!ShapeEditor.IsShapeEditorEnabled)
        {
            // If we're zoomed, but there's no visible bottom panel, then zoom back to the original screen
            ZoomCanvasToNormal();
        }
    }

    public void ZoomIn(bool zoomAtTouchPosition)
    {
        OnPinchOccurred(-zoomInStep, 1, zoomAtTouchPosition);
    }

    public void OnPinchOccurred(float val, float zoomMultiplier, bool zoomAtTouchPosition = false)
    {
        float multiplier = 0.15f;
        float zoomVal = val * multiplier;

        bool mesh = MeshImporter.Instance.CurrentObject != null;
        bool shapeCapture = ShapeCapture.Instance.rootPanel.activeSelf;
        if (Instance.GetDesign() != null || mesh || shapeCapture)
        {
            Camera camera = mesh ? MeshImporter.Instance.modelCamera : shapeCapture ? ShapeCapture.Instance.CurrentCamera : ReferenceManagerSplash.Instance.editorShapesCamera;
            camera.gameObject.GetComponent<CameraOrbit>().DoZoom(zoomVal);
        }

        OnZoom();
    }

    public void ShowColourPicker()
    {
        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            PopupTutorials.Instance.SetOverlaysActive(false);
            PopupTutorials.Instance.PauseTutorial();
        }

        if (editCanvasSaveInfo != null)
        {
            AnalyticsManager.Instance.LogEvent(GetFriendlyModuleName(editCanvasSaveInfo.designType) + ":OpenColourPicker", -1);
        }

        EnuDesignType dType = GetDesign().designType;

        SetSphereRendererToCurrentColor();
        UpdateColourPicker(DesignManager.Instance.origColor);

        DesignManager.Instance.ToggleShieldOnTabButtons(true);
        ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(true);
        ReferenceManagerStart.Instance.helpButton.SetActive(false);

        if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType != EnuDesignType.Hero)
        {
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
            ReferenceManagerStart.Instance.normalPropertyPanel.SetActive(dType != EnuDesignType.Voxel);
        }
        else
        {
            ReferenceManagerStart.Instance.materialPropertiesPanel.SetActive(false);
        }
    }

    public void SetSphereRendererToCurrentColor()
    {
        if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Hero)
        {
            if (HeroEditor.Instance.selectedSlot == MeshType.HeroSkin)
                DesignManager.Instance.origColor = HeroEditor.Instance.skinColour;
            else if (HeroEditor.Instance.selectedSlot == MeshType.HeroHead || HeroEditor.Instance.selectedSlot == MeshType.HeroBrows)
                DesignManager.Instance.origColor = HeroEditor.Instance.hairColour;
            else if (HeroEditor.Instance.selectedPreset != null && HeroEditor.Instance.selectedPreset.sprites.Length > 0)
                DesignManager.Instance.origColor = HeroEditor.Instance.selectedPreset.sprites[0].color;

            DesignManager.Instance.sphereRenderer.material.color = DesignManager.Instance.origColor;
        }
        else
        {
            DesignManager.Instance.sphereRenderer.material.color = ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color;

            PaletteColor palCol = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>();
            DesignManager.Instance.sphereRenderer.material.SetFloat("_Metallic", palCol.metallic);
            DesignManager.Instance.sphereRenderer.material.SetFloat("_Glossiness", palCol.smoothness);
            DesignManager.Instance.sphereRenderer.material.SetFloat("_BumpScale", palCol.normalStrength);
            DesignManager.Instance.origColor = ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color;
            DesignManager.Instance.origMetallic = palCol.metallic;
            DesignManager.Instance.origSmoothness = palCol.smoothness;
            DesignManager.Instance.origNormal = palCol.normalStrength;
        }
    }

    /// <summary>
    /// One marker named "AttachmentPoint" at each attachment point of the first selected shape;
    /// the selected point's marker is drawn larger.
    /// </summary>
    private void CreateAttachmentDisplay()
    {
        if (_attachmentPoints != null)
        {
            foreach (GameObject att in _attachmentPoints)
            {
                if (att != null && att != selectedAttachmentPoint)
                    Destroy(att);
            }
        }
        _attachmentPoints = new GameObject[0];
        if (selectedShapes.Count == 0)
            return;
        ViewShape vs = selectedShapes[0].GetComponent<ViewShape>();
        if (vs == null || vs.dataModelMesh == null || vs.dataModelMesh.attachmentPoints == null)
            return;
        Vector3 selectedPosition = selectedAttachmentPoint != null ? selectedAttachmentPoint.transform.position : Vector3.one * float.MaxValue;
        if (selectedAttachmentPoint != null)
            Destroy(selectedAttachmentPoint);
        selectedAttachmentPoint = null;
        Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, vs.currentScale / 20f) * vs.currentShearMatrix * vs.currentExtraMatrix;
        List<GameObject> markers = new List<GameObject>();
        for (int i = 0; i < vs.dataModelMesh.attachmentPoints.Length; i++)
        {
            GameObject marker = attachmentPointPrefab != null ? Instantiate(attachmentPointPrefab) : new GameObject();
            marker.name = "AttachmentPoint";
            marker.transform.parent = panelManipulationControl.transform;
            marker.transform.position = vs.transform.TransformPoint(m.MultiplyPoint(vs.dataModelMesh.attachmentPoints[i]));
            Vector3 euler = vs.dataModelMesh.attachmentRotations != null && i < vs.dataModelMesh.attachmentRotations.Length ? vs.dataModelMesh.attachmentRotations[i] : Vector3.zero;
            marker.transform.rotation = vs.transform.rotation * Quaternion.Euler(euler);
            bool selected = Vector3.Distance(marker.transform.position, selectedPosition) < 0.01f;
            marker.transform.localScale = Vector3.one * (selected ? 1.3f : 1f);
            if (selected)
                selectedAttachmentPoint = marker;
            markers.Add(marker);
        }
        _attachmentPoints = markers.ToArray();
    }

    /// <summary>
    /// The shape standing at a position (an attachment point holds the shape placed on it).
    /// </summary>
    public GameObject ShapeAtPosition(Vector3 position)
    {
        foreach (GameObject shape in shapes)
        {
            if (shape != null && Vector3.Distance(shape.transform.position, position) < 0.01f)
                return shape;
        }
        return null;
    }
}
