/*
 * Manages the shapes of a design in the editor: it resets the camera and zoom, creates shape
 * GameObjects with their data models and undo entries, swaps shapes for wireframes when the camera
 * moves inside them, and drives a few UI pieces (slide panels, save icon, top message). Shapes
 * live in two shared lists, the data models in dataShapes and the GameObjects in shapes, which
 * OnZoom, OnCameraMove, ProcessingCSGs, SubtractShape and ResetSnapFaceDisplays walk. The first
 * AddShape overload builds a new data model from a mesh ID and appends to both lists. The second
 * rebuilds a view from an existing data model when loading or duplicating: it appends to shapes,
 * touches dataShapes only when it reuses a matching shape, and can defer boolean-generated shapes
 * to shapesToGenerateByBoolean instead of building them. AddAndSelectShape wraps the first
 * overload and then selects the last entry of shapes, so AddShape must append before it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Unity.Editor;
using Firebase.Storage;
using System.Linq;
using DataModel;
using IOHelper;
using SimpleJSON;
using QRCoder;
using System.IO.Compression;
using UnityEngine.UI;
using SmartLocalization;
using BooleanRTLib;
using UnityEngine.Rendering;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using UnityStandardAssets.ImageEffects;
using RenmeVia;
using ObjectIO;
using UnityEngine.SceneManagement;
using GameAnalyticsSDK;
using BabylonExport.Entities;

public partial class ShapeManager : MonoBehaviour 
{
    /// <summary>
    /// Puts the editor camera back to its default view for the current application and design type,
    /// then calls OnZoom so shape bounds, manipulation controls and zoom buttons match the new
    /// view.
    /// </summary>
    public void ZoomCanvasToNormal()
    {
        // Outside Maker3D the editor camera is used orthographically, so a size of 4 at the origin
        // is the normal view; OnZoom treats size 4 as "normal" and disables the zoom-normal
        // button.
        if (SocialManager.Instance.application != EnuApplication.Maker3D)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize = 4.0f;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = Vector3.zero;
        }
        else
        {
            // With an active game the game defaults are applied first. A Voxel or Hero design then
            // overwrites them, and any other design falls through to the tween reset below.
            if (GameMaker.Instance.activeGame != null)
            {
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultGameCameraPosition;
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultGameCameraRotation;
                ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultGameCameraFOV;
                // UpdateInternalValues runs after the transform and field of view are written, so
                // CameraOrbit works from the new values rather than the previous view.
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();
            }

            if (GetDesign() != null && GetDesign().designType == EnuDesignType.Voxel)
            {
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultBlockerCameraPosition;
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultBlockerCameraRotation;
                ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultBlockerCameraFOV;
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();
            }
            else if (GetDesign() != null && GetDesign().designType == EnuDesignType.Hero)
            {
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = DesignInfo.defaultHeroCameraPosition;
                ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = DesignInfo.defaultHeroCameraRotation;
                ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.defaultHeroCameraFOV;
                // Unlike the game and voxel branches, the Hero branch does not call
                // UpdateDefaultPosition.
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
            }
            else
            {
                // Other Maker3D designs animate back: the tween is rewound, played forward, and
                // passed to CameraOrbit.ResetView.
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>().ResetToBeginning();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>().PlayForward();
                ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().ResetView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
            }
        }

        OnZoom();
    }

    /// <summary>
    /// Only outside Maker3D does anything happen: the orthographic camera goes back to size 4 and
    /// to local height -640, and OnZoom refreshes bounds and buttons. Maker3D callers get no
    /// change.
    /// </summary>
    public void ReCenterDesignToCamera()
    {
        if (SocialManager.Instance.application != EnuApplication.Maker3D)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize = 4.0f;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = new Vector3(0, -640.0f, 0);

            OnZoom();
        }
    }

    /// <summary>
    /// Refreshes anything that depends on the view after a zoom or camera reset. Mesh bounds are
    /// recalculated first so that CalculateBounds or the voxel controls built next use current
    /// extents.
    /// </summary>
    public void OnZoom()
    {
        foreach (GameObject shape in shapes)
        {
            // The list can hold destroyed entries or objects without a mesh, so each level is
            // checked before RecalculateBounds.
            if (shape != null)
                if (shape.GetComponent<MeshFilter>() != null)
                    if (shape.GetComponent<MeshFilter>().sharedMesh != null)
                        shape.GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
        }

        // A non-empty selection gets its bounds recalculated. With nothing selected, a Voxel
        // design rebuilds the brush controls from the stored brush bounds and rotation instead.
        if (selectedShapes.Count > 0)
        {
            CalculateBounds();
        }
        else if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Voxel)
        {
            CreateVoxelManipulationControls(VoxelPersistance.BrushSourceBounds, VoxelPersistance.BrushRotationQuantised);
        }

        // The zoom-normal button is enabled whenever the size is not exactly 4.
        if (buttonZoomNormal)
            buttonZoomNormal.isEnabled = ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize != 4.0f;
        // Zoom-in stays enabled while the size is at least 1/zoomMax; for example, zoomMax 4
        // allows zooming in until the size drops below 0.25.
        if (buttonZoomIn)
            buttonZoomIn.isEnabled = ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize >= (1.0f / zoomMax);
    }   

    /// <summary>
    /// Decides for each eligible shape whether the camera point newPos lies inside it by casting
    /// rays along the world z axis against its collider. Shapes found inside are drawn as a
    /// half-transparent wireframe with their renderer hidden, and others get their renderer back.
    /// The doWireframeWhenInsideShapes argument is not read here.
    /// </summary>
    public void OnCameraMove(Vector3 newPos, bool doWireframeWhenInsideShapes)
    {
        // During boolean mode the shapes are left as they are.
        if (booleanModeActive)
            return;

        for (int i = 0; i < shapes.Count; i++)
        {
            var shape = shapes[i];

            bool isInsideShape = false;

            var viewShape = shape.GetComponent<ViewShape>();

            // With grouping active, only selected shapes are tested; otherwise every shape is.
            if (groupingActive==false || selectedShapes.Contains(shape) )
            {
               Bounds bound = viewShape.GetBound(false);

            
                var playerCollider =viewShape.GetComponent<Collider>();

                // Shapes without a collider cannot be ray-tested and are skipped, keeping their
                // current wireframe state.
                if (playerCollider == null)
                    continue;

                // The bound's diagonal is the longest distance through the shape, so it serves as
                // the maximum ray length.
                var length = bound.size.magnitude;
                RaycastHit hit;
                var toClosestSurface = playerCollider.Raycast(new Ray(newPos, Vector3.forward), out hit, length);

                var distToHit = (hit.point - newPos).magnitude;
                if (toClosestSurface)
                {
                    // After a forward hit, a second ray goes from that hit point back toward
                    // newPos. The camera counts as inside when this back ray also meets the
                    // collider closer to newPos than the first hit.
                    var toOtherSurface = playerCollider.Raycast(new Ray(newPos + Vector3.forward * distToHit, -Vector3.forward), out hit, distToHit);

                    var distToOther = (hit.point - newPos).magnitude;
                    isInsideShape = toOtherSurface && distToOther < distToHit;
                }
                else
                {
                    // With no forward hit within length, the ray starts length ahead and is cast
                    // back toward newPos. Any surface it meets counts as inside.
                    var surfaceInfront = playerCollider.Raycast(new Ray(newPos + Vector3.forward * length, -Vector3.forward), out hit, length);
                    isInsideShape = surfaceInfront;
                }


                if (isInsideShape)
                {
                    // The copy takes the shape's first material colour, used at alpha 0.5 for the
                    // fill and opaque for the wire colour, so the shape stays recognisable while
                    // the camera is inside it.
                    Material newMat = new Material(wireframeInsideObject);
                    Color color = viewShape.currentMaterials[0].color;
                    Color transparentColor = color;
                    transparentColor.a = .5f;
                    newMat.SetColor("_Color", transparentColor);
                    newMat.SetColor("_V_WIRE_Color", color);

                    // The wireframe child is created once and reused; later passes only swap its
                    // material and reactivate it.
                    if (viewShape.wireframeObject == null)
                    {
                        viewShape.wireframeObject = viewShape.AddWireframeObject(viewShape.transform, viewShape.meshForDisplay, newMat);
                    }
                    else
                    {
                        var wireRenderer = viewShape.wireframeObject.GetComponent<MeshRenderer>();
                        if (wireRenderer.sharedMaterial != newMat)
                        {
                            // Only a copy made here is destroyed; the shared wireframe materials stay.
                            Material oldMat = wireRenderer.sharedMaterial;
                            // The shared wireframe materials are compared against by reference so
                            // that only per-call copies are destroyed.
                            if (oldMat != null && oldMat != wireframeInsideObject && oldMat != wireframeMaterialMaker3DObject && oldMat != wireframeMaterialInGroup && oldMat != wireframeMaterialNotInGroup)
                                Destroy(oldMat);
                            wireRenderer.sharedMaterial = newMat;
                        }

                        viewShape.wireframeObject.SetActive(true);
                    }

                    // The solid renderer is hidden so only the wireframe shows while the camera is
                    // inside.
                    shape.GetComponent<Renderer>().enabled = false;
                }
                else if (viewShape.wireframeObject != null)
                {
                    // The renderer is re-enabled only if the wireframe was showing, so a renderer
                    // that was off for another reason is not turned back on.
                    if (viewShape.wireframeObject.activeSelf)
                        shape.GetComponent<Renderer>().enabled = true;

                    viewShape.wireframeObject.SetActive(false);
                }
            }
        }
    }

    // Create a new shape with a texture
    public GameObject AddShape(string textureID, string meshID, Vector3 vInitialPosition, bool isText = false, string fontName = "", string text = "", bool addToUndo = true)
    {
        // For Gears designs the add is refused with a popup once the shape count is above
        // maxGears; for example, with maxGears 10 a shape can still be added at 10 existing shapes
        // but not at 11.
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears && shapes.Count > GearsManager.Instance.maxGears)
        {
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitleMaxGears"),
                LanguageManager.Instance.GetTextValue("PopupContentMaxGears"),
                LanguageManager.Instance.GetTextValue("ButtonOk"), null, string.Empty, PopupType.warning, string.Empty);
            return null;
        }

        // Mesh data supplies the initial scale, mesh type, name and attachment points used below.
        DataModelMesh md = MeshManager.Instance.GetMeshData(meshID);

        // The scale is uniform from initialScale, and flat meshes get zero depth; for example,
        // initialScale 2 gives (2,2,2), or (2,2,0) for a flat mesh.
        Vector3 vInitialScale = Vector3.one * md.initialScale;
        if (md.meshType == MeshType.Flat) vInitialScale.z = 0.0f; // don't scale the z-axis if it's flat :)
        
        DataModelShape dmshape = DataModelShape.CreateShape(meshID, textureID, vInitialPosition, vInitialScale);
        dmshape.modelBase.isText = isText;
        dmshape.modelBase.text = text;
        dmshape.modelBase.fontName = fontName;
        // The data model is registered before the view exists, so dataShapes gains an entry even
        // if later steps fail.
        dataShapes.Add(dmshape);        

        // The new object is parented under canvas, and the ViewShape component added next is what
        // later code reads through GetComponent<ViewShape>.
        GameObject newShape = new GameObject(md.meshName);
        newShape.transform.parent = canvas;
        ViewShape vs = newShape.AddComponent<ViewShape>();

        if (md.meshType == MeshType.Gear)
        {
            GearsManager.Instance.SetupGear(newShape);
        }

       
        // A selected palette colour is written at the current time before SetupView builds the
        // view from dmshape, together with its metallic, smoothness and normal strength.
        if (ReferenceManagerStart.Instance.currentColor)
        {            
            vs.dataModelShape = dmshape;
            PaletteColor paletteColor = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>();            
            vs.SetColor("_Color", ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.color, Instance.CurrentTime, false);
            vs.SetMetallic(paletteColor.metallic, Instance.currentTime, false);
            vs.SetSmoothness(paletteColor.smoothness, Instance.currentTime, false);
            vs.SetNormalStrength(paletteColor.normalStrength, Instance.currentTime, false);
        }

        vs.SetupView(dmshape, currentTime);


        // In Gears designs every new shape gets a number. Gear meshes are pushed 2.5 units back in
        // z and their gear mesh is processed, while other meshes get pinhole subtractors and are
        // flagged for a pinhole refresh.
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears)
        {
            GearsManager.Instance.AssignShapeNumber(vs);

            if (md.meshType == MeshType.Gear)
            {
                newShape.transform.position -= new Vector3(0,0,2.5f); 
                GearsManager.Instance.ProcessViewShapeUpdates(vs);
                vs.gearMeshUpdated = true;
            }
            else
            {
                GearsManager.Instance.AddPinholeSubtractors(vs);
                vs.gearNeedsPinholeRefresh = true;
            }
        }

        // The shape joins shapes before snapping, undo and attachment points, which
        // AddAndSelectShape relies on when it picks the last entry.
        shapes.Add(newShape);

        // In Attachment mode with a chosen point, the new shape takes the point's rotation and
        // keeps its position, which AddAndSelectShape has already set to the point.
        bool newObjectAttachedToPoint = mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null;

        if (newObjectAttachedToPoint)
        {
            vs.SetSnapRotation(selectedAttachmentPoint.transform.rotation, currentTime);
            vs.transform.rotation = selectedAttachmentPoint.transform.rotation;
        }
        Vector3 finalPosition;

        RaycastHit hitObject;
        Quaternion placementSnapRotation;

        // SnapShapeToBelow works out where the shape should rest given what lies under it. Its
        // position is applied only when the shape is not attached to a point.
        SnapShapeToBelow(newShape, out finalPosition, out placementSnapRotation, out hitObject, newObjectAttachedToPoint);        

        if (!newObjectAttachedToPoint)
        {
            vs.Move(finalPosition, currentTime, true, true);
        }

        if (addToUndo)
        {
            // newDrawnShape is a one-shot flag: it marks the next undo entry as a drawn shape and
            // is cleared, so later adds are recorded as copies.
            if (newDrawnShape)
            {                
                AddToUndo(newShape, UndoRedoType.NewDrawnShape);
                newDrawnShape = false;
            }
            else
            {
                AddToUndo(newShape, UndoRedoType.CopyShape);
            }
        }

        // Each attachment point in the mesh data becomes an empty child named "AttachmentPoint" at
        // that local position and rotation. attachmentRotations is indexed in step with
        // attachmentPoints, so it must be at least as long.
        if (vs.dataModelMesh.attachmentPoints != null)
        {
            for (int i = 0; i < vs.dataModelMesh.attachmentPoints.Length; i++)
            {
                GameObject attachmentPoint = new GameObject();
                attachmentPoint.transform.parent = newShape.transform;
                attachmentPoint.transform.localPosition = vs.dataModelMesh.attachmentPoints[i];
                attachmentPoint.transform.localRotation = Quaternion.Euler(vs.dataModelMesh.attachmentRotations[i]);
                attachmentPoint.name = "AttachmentPoint";
            }
        }

        // Two-sided shadows let open or flat meshes cast shadows from both faces.
        newShape.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.TwoSided;

        return newShape;
    }

    /// <summary>
    /// Builds a view for an existing data model, used when loading a design (fillingCanvas),
    /// duplicating, or adding under a parent. It can return an existing shape, return null when the
    /// shape must be generated later by boolean processing, or create a new GameObject.
    /// </summary>
    public GameObject AddShape(DataModelShape dataShape, GameObject parentObject, bool addUndoAction, bool duplicated = false, bool fillingCanvas = false, bool createCollision = true)
    {
        // Over the gear limit this overload returns null silently, without the popup the first
        // overload shows.
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears && shapes.Count > GearsManager.Instance.maxGears)
        {
            return null;
        }

        // Walking the modifiers from the end lets RemoveModifier shrink the list without skipping
        // entries.
        if (fillingCanvas)
        {
            //newer additions to the modifiers list should be removed, so as to be re-added properly at the end by LoadAllShapes (if not wasMergedByBoolean)
            for (int i = dataShape.modelBase.modifiers.Count - 1; i >= 0; i--)
            {
                if (dataShape.modelBase.modifiers[i] == DataModel.ModifierType.CSG ||
                    dataShape.modelBase.modifiers[i] == DataModel.ModifierType.Fracture ||
                    dataShape.modelBase.modifiers[i] == DataModel.ModifierType.Group)
                {
                    if (!dataShape.modelBase.wasMergedByBoolean)
                        dataShape.RemoveModifier(dataShape.modelBase.modifiers[i]);
                }
            }

            // A loaded shape is matched against existing shapes by mesh UID plus position,
            // rotation, snap rotation and scale at currentTime; all five must be equal.
            foreach (GameObject shape in shapes)
            {
                var existing = shape.GetComponent<ViewShape>();

                //if dataShape matches existing 
                if (existing.dataModelShape.modelBase.meshUID == dataShape.modelBase.meshUID &&
                    existing.dataModelShape.GetPosition(currentTime) == dataShape.GetPosition(currentTime) &&
                    existing.dataModelShape.GetRotation(currentTime) == dataShape.GetRotation(currentTime) &&
                    existing.dataModelShape.GetSnapRotation(currentTime) == dataShape.GetSnapRotation(currentTime) &&
                    existing.dataModelShape.GetScale(currentTime) == dataShape.GetScale(currentTime))
                {
					Debug.Log("Updating shape because it has duplicate. Same DMS? " + (existing.dataModelShape == dataShape) + " IDs are " + existing.dataModelShape.modelBase.shapeID + " and " + dataShape.modelBase.shapeID);

                    // On a match the existing GameObject is reused with the new data model. Every
                    // dataShapes entry with the same shapeID is replaced, or the model is appended
                    // if none matches, and no new view is built.
                    existing.dataModelShape = dataShape;

                    bool found = false;

                    for (int i = 0; i < dataShapes.Count; i++)
                    {
                        if (dataShape.modelBase.shapeID == dataShapes[i].modelBase.shapeID)
                        {
                            dataShapes[i] = dataShape;
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        dataShapes.Add(dataShape);
                    }

                    return shape;
                }
            }
        }

        GameObject newShape = new GameObject();
        
        DataModelMesh md = MeshManager.Instance.GetMeshData(dataShape.modelBase.meshUID);
        // && binds tighter than ||, so this branch runs when the mesh is missing, or when loading
        // a shape built from other shapes whose ID is not yet in shapeIDsCreatedByBoolean.
        if (md == null || fillingCanvas && dataShape.modelBase.createdByShapes != null && dataShape.modelBase.createdByShapes.Count > 0 && !shapeIDsCreatedByBoolean.Contains(dataShape.modelBase.shapeID))
        {
            if (dataShape.modelBase.createdByShapes != null && dataShape.modelBase.createdByShapes.Count > 0)
            {
                // Boolean-generated shapes are deferred by default: they are queued in
                // shapesToGenerateByBoolean and null is returned, leaving later processing to
                // rebuild them.
                bool deferForProcessingAfter = true;
				
				if (md != null)
				{
					// This float is only logged. As a worked case, "v3.8.6" gives "3" + "." +
					// "86", that is 3.86.
					float appVersionAsFloat = editCanvasSaveInfo.appVersion != null && editCanvasSaveInfo.appVersion.Length > 3 ? float.Parse(editCanvasSaveInfo.appVersion.Substring(1, 1) + "." + editCanvasSaveInfo.appVersion.Substring(3).Replace(".", string.Empty), System.Globalization.CultureInfo.InvariantCulture) : 0f;
					Debug.Log("Design app version is " + appVersionAsFloat);
					//check design is newer than when save/load was fixed
					if (IsAppVersionAtLeast(editCanvasSaveInfo.appVersion, 3, 8, 6) && !SocialManager.Instance.isImageMaker)
					{													
						deferForProcessingAfter = false;
					}
					else
					{
						MeshManager.Instance.RemoveMesh(md.uniqueID);				
					}
				}

                if (deferForProcessingAfter)
                {
                    shapesToGenerateByBoolean.Add(dataShape);
                    return null;
                }
            }
            else
            {
                // A missing mesh with no source shapes falls back to the first Box mesh found
                // while enumerating MeshManager.Meshes, and the data model is rewritten to point
                // at it.
                foreach (var mesh in MeshManager.Instance.Meshes)
                {
                    DataModelMesh mesh2 = mesh.Value;
                    if (mesh2 != null && mesh2.meshType == MeshType.Box)
                    {
                        md = mesh2;
                        break;
                    }
                }
                dataShape.modelBase.meshUID = md.uniqueID;
            }
        }

        newShape.name = md.meshName;
        // The shape goes under parentObject when one is given, otherwise under canvas. Its local
        // scale is then reset to one, so size comes from the data model.
        newShape.transform.parent = parentObject != null ? parentObject.transform : canvas;

        newShape.transform.localScale = Vector3.one;

        ViewShape vs = newShape.AddComponent<ViewShape>();

        if (md.meshType == MeshType.Gear)
        {
            GearsManager.Instance.SetupGear(newShape, dataShape);
        }

        // Collision creation is optional here through createCollision.
        vs.SetupView(dataShape, currentTime, false, createCollision: createCollision);



        // Gear numbers are assigned only for duplicates, because loaded shapes already carry
        // theirs. Non-gear shapes get pinhole subtractors. Gears have their mesh and pins
        // refreshed, and pinholes are redrawn only for loaded gears whose pinholes are visible.
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears)
        {
            //only assign if duplicating, else we're loading from save so dataModelShape already exists
            if (duplicated)
                GearsManager.Instance.AssignShapeNumber(vs);

            if (md.meshType != MeshType.Gear)
            {
                GearsManager.Instance.AddPinholeSubtractors(vs);
                vs.gearNeedsPinholeRefresh = true;
            }
            else
            {
                GearsManager.Instance.ProcessViewShapeUpdates(vs);
                vs.gearMeshUpdated = true;
                vs.gearNeedsPinholeRefresh = true;
                vs.GearMeshRefresh();
                if (!duplicated && vs.gearPinholesVisible)
                    vs.GearPinholeRefresh();
                vs.UpdatePinDimensions();
            }
        }

        // Shapes carrying the Bend modifier need InitialiseBend once their view is set up.
        if (dataShape.modelBase.modifiers.Contains(ModifierType.Bend))
        {
            InitialiseBend(vs);
        }

        // Add to shapes list.
        shapes.Add(newShape);

        // Add shape to undo queue.
        if (parentObject == null && addUndoAction)
            AddToUndo(newShape, UndoRedoType.CopyShape);
         
        if (vs.dataModelMesh.attachmentPoints != null)
        {
            for (int i = 0; i < vs.dataModelMesh.attachmentPoints.Length; i++)
            {
                GameObject attachmentPoint = new GameObject();
                attachmentPoint.transform.parent = newShape.transform;
                attachmentPoint.transform.localPosition = vs.dataModelMesh.attachmentPoints[i];
                attachmentPoint.transform.localRotation = Quaternion.Euler(vs.dataModelMesh.attachmentRotations[i]);
                attachmentPoint.name = "AttachmentPoint";
            }
        }

        newShape.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.TwoSided;

        // In the image maker test with meshTypeForTest 1, the shape is moved by the negative of
        // the world position of its scaled bounds centre, bringing that centre to the origin.
        if (SocialManager.Instance.isImageMaker && ProductCreator.meshTypeForTest == 1)
        {
            if (ProductCreator.meshRendering || ProductCreator.meshTester)
            {
                Bounds textBound = vs.meshForDisplay.bounds;
                Vector3 currentPosition = vs.transform.localToWorldMatrix.MultiplyPoint(md.initialScale * textBound.center);
                vs.Move(-currentPosition, currentTime, true, true);
            }
        }

        // Shapes merged into a boolean result stay in shapes but are hidden and, when they have a
        // collider, made non-collidable.
        if (vs.dataModelShape.modelBase.wasMergedByBoolean)
        {
            vs.GetComponent<Renderer>().enabled = false;
            if (vs.GetComponent<Collider>() != null)
                vs.GetComponent<Collider>().enabled = false;
        }

        // Product rendering picks each shape's role by its position in shapes: the first is the
        // background, the second the border, and every later one a foreground shape. The offsets
        // below use the bounds centre scaled by 1.08 and the border's x extent.
        if (SocialManager.Instance.isImageMaker && ProductCreator.meshRendering)
        {
            Bounds textBound = vs.meshForDisplay.bounds;
            Vector3 currentPosition = vs.transform.localToWorldMatrix.MultiplyPoint(md.initialScale * textBound.center);
            Vector3 newPosition = vs.transform.localToWorldMatrix.MultiplyPoint(md.initialScale * 1.08f * textBound.center);
            Vector3 borderExtents = vs.transform.localToWorldMatrix.MultiplyVector(md.initialScale * 1.08f * textBound.extents);

            if (shapes.Count == 1)
            {
                //BG
                newShape.layer = LayerMask.NameToLayer("ManipulationControls");
            }
            else if (shapes.Count == 2)
            {
                //Border
                newShape.layer = LayerMask.NameToLayer("Water");
                // Accessing Renderer.material gives this shape its own material instance, so
                // changing its shader does not affect other shapes.
                newShape.GetComponent<Renderer>().material.shader = Shader.Find("Unlit/UnlitColourOnly");

                if (ProductCreator.meshTypeForTest == 1)
                {
                    // The border is shifted back by the gap between its 1.08-scaled centre and its
                    // plain centre.
                    vs.Move(-(newPosition - currentPosition), currentTime, true, true);
                }
            }
            else
            {
                //Shape
                newShape.GetComponent<Renderer>().material.shader = Shader.Find("UnlitAlpha");

                if (ProductCreator.meshTypeForTest == 1)
                {
                    // Foreground shapes move by 8% of the border x extent in x and 20% of it in z.
                    vs.Move(new Vector3(0.08f * borderExtents.x, 0f, 0.2f * borderExtents.x), currentTime, true, true);
                }
            }
        }

        return newShape;
    }

    /// <summary>
    /// Compares a version string with a major.minor.build triple after dropping its first
    /// character. For example, "v3.9.0" against 3.8.6 gives 3=3, then 9&gt;8, so true; "v3.8" reads
    /// the missing build as 0, and 0&lt;6 gives false. Null, strings of three characters or fewer,
    /// and non-numeric parts give false, and an exact match gives true.
    /// </summary>
    private static bool IsAppVersionAtLeast(string appVersion, int major, int minor, int build)
    {
        if (appVersion == null || appVersion.Length <= 3)
            return false;

        string[] parts = appVersion.Substring(1).Split('.');
        int[] wanted = { major, minor, build };
        for (int i = 0; i < wanted.Length; i++)
        {
            int value = 0;
            if (i < parts.Length && !int.TryParse(parts[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;
            if (value != wanted[i])
                return value > wanted[i];
        }
        return true;
    }

    /// <summary>
    /// Returns true as soon as any shape's ViewShape reports csgInProgress, and false for an empty
    /// list.
    /// </summary>
    public bool ProcessingCSGs()
    {
        bool processingCSGs = false;
        foreach (var shape in shapes)
        {
            var vs = shape.GetComponent<ViewShape>();
            if (vs.csgInProgress)
            {
                processingCSGs = true;
                break;
            }
        }

        return processingCSGs;
    }

    /// <summary>
    /// Adds a shape from a mesh ID, makes it the only selection and refreshes the selection UI.
    /// With clearSelection false the selection is still replaced, because that argument is not read
    /// here.
    /// </summary>
    public void AddAndSelectShape(Vector3 pos, string uniqueID, bool clearSelection = true, bool stackOnOtherShapes = false, bool applyingBoolean = false)
    {
        DataModelMesh md = MeshManager.Instance.GetMeshData(uniqueID);
        // The mesh's base data is loaded first when missing, so AddShape has what it needs to
        // build the shape.
        if (md != null && !md.isBaseDataLoaded)
            md.GetBaseData(true);

        if (mode == EnuManipulationMode.Attachment && selectedAttachmentPoint != null)
        {
            pos = selectedAttachmentPoint.transform.position;
        }

        rotationHandlesOn = false;


        // Gears after the first are laid out on a circle of radius 60, each stepping 0.4 radians
        // back, with z kept. For example, addAngle 0 becomes -0.4, giving about (55.3, -23.4).
        if (MeshManager.Instance.GetMeshData(uniqueID).meshType == MeshType.Gear && shapes.Count > 0)
        {
            addAngle -= 0.4f;
            pos = new Vector3(60 * Mathf.Cos(addAngle), 60 * Mathf.Sin(addAngle), pos.z);
        }

        // When a boolean is being applied, no undo entry is recorded and no raise reset runs
        // below.
        AddShape(string.Empty, uniqueID, pos, false, string.Empty, string.Empty, addToUndo: !applyingBoolean);
        HideLoadingIndicator();

        selectedShapes.Clear();
        // AddShape appends the new GameObject, so the last entry of shapes is the one just made.
        selectedShapes.Add(shapes[shapes.Count - 1]);

        if (isTextSelected)
            TextPanelState.Instance.OnLayerSelect(null, false);

        OnSelectionChanged();

        if (mode != EnuManipulationMode.Attachment || selectedAttachmentPoint == null)
        {
            if (!applyingBoolean)
                ResetRaise(stackOnOtherShapes);
        }

        RefreshUndoRedoClearButtons();
    }
   
    #region Spinning Top
  
    private IEnumerator DoSpinningTop()
    {
        yield break;
    }

    #endregion

    #region Rotating shapes

    /// <summary>
    /// Shows or hides the slide panel for the current design type (Voxel, Doodler, or the 3D panel
    /// for everything else), then sets the tab buttons and camera cube. Avatar designs and the
    /// no-design case are left untouched.
    /// </summary>
    public void ShowHideEditorSlidePanel(bool showPanel)
    {
        if (editCanvasSaveInfo == null || editCanvasSaveInfo.designType == EnuDesignType.Avatar)
            return;

        PanelSlider panelToShowHide = ReferenceManagerStart.Instance.slidePanel3D;
        if (editCanvasSaveInfo.designType == EnuDesignType.Voxel)
            panelToShowHide = ReferenceManagerStart.Instance.slidePanelVoxel;
        else if (editCanvasSaveInfo.designType == EnuDesignType.Doodler)
            panelToShowHide = ReferenceManagerStart.Instance.slidePanelDoodler;

        // Panel side effects run only when the visibility actually changes: the block size panel
        // follows the voxel panel, and non-voxel grids are repopulated.
        if (showPanel != panelToShowHide.gameObject.activeSelf)
        {
            if (panelToShowHide == ReferenceManagerStart.Instance.slidePanelVoxel)
                ReferenceManagerStart.Instance.blockSizePanel.SetActive(showPanel);

            panelToShowHide.gameObject.SetActive(showPanel);

            if (editCanvasSaveInfo.designType != EnuDesignType.Voxel)
                PopulateAssets.Instance.UpdateGridShapes(editCanvasSaveInfo.designType);

            if (ShapePanelManager.Instance)
                ShapePanelManager.Instance.EnableDisableShaperExclusiveButtons(editCanvasSaveInfo.designType == EnuDesignType.Shaper);
        }

        // Tab buttons show only when the panel is shown, the design is editable (not in a
        // competition, or editable there), and the type is neither Doodler nor Hero.
        if (showPanel)
        {
            if (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign())
            {
                if (editCanvasSaveInfo.designType != EnuDesignType.Doodler && editCanvasSaveInfo.designType != EnuDesignType.Hero)
                    ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);
                else
                    ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
            }
            else
                ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
        }
        else
            ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);

        // The camera cube shows only for a shown panel on an owned, editable design that was
        // loaded through the design builder.
        if (showPanel && DesignManager.Instance.ownerOfCurrentDesign)
        {
            if (DesignManager.Instance.currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign())
            {
                if (DesignManager.Instance.designLoadReason == EnuDesignLoadReason.DesignBuilder)
                {
                    ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
                }
                else
                {
                    ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
                }
            }
            else
            {
                ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
            }
        }
        else
        {
            ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        }
    }

   
    /// <summary>
    /// Draws editor gizmos for each selected shape: a green sphere at the centre of the mesh's
    /// front z face, a red one at the bounds centre, and a green one at the data model position.
    /// </summary>
    void OnDrawGizmos()
    {
        if (selectedShapes.Count > 0)
        {
            Gizmos.color = Color.green;

            foreach (var shape in selectedShapes)
            {
                if (shape == null)
                    continue;

                var viewShape = shape.GetComponent<ViewShape>();

                if (viewShape == null)
                    continue;

                var bound = viewShape.meshForDisplay.bounds;
                Vector3 frontTopLeft;
                frontTopLeft = shape.transform.localToWorldMatrix.MultiplyPoint(bound.center + new Vector3(0, 0, bound.extents.z));// just for display in editor on selection, no need to multiply global scaling here
                Gizmos.DrawSphere(frontTopLeft, 1.0f);

                Gizmos.color = Color.red;
                Vector3 centerPoint = shape.transform.localToWorldMatrix.MultiplyPoint(bound.center);
                Gizmos.DrawSphere(centerPoint, 1f);

                Gizmos.color = Color.green;
                Vector3 position = viewShape.dataModelShape.GetPosition(currentTime);
                Gizmos.DrawSphere(position, 1f);
            }
        }
    }
    #endregion
    #region Handling very long lists of shapes
    /// <summary>
    /// Runs a CUT boolean on every shape with each selected shape as the cutter. The cutters are
    /// disabled only after the loop, because removing them from shapes inside the foreach would
    /// break the enumeration.
    /// </summary>
    public void SubtractShape()
    {
        List<GameObject> toDisable = new List<GameObject>();

        foreach (var shape in shapes)
        {
            var boolRT = shape.GetComponent<BooleanRT>();
            if (boolRT == null)
                boolRT = shape.AddComponent<BooleanRT>();

            boolRT.type =  BooleanType.CUT;
            boolRT.obj1 = shape.transform;

            foreach (var selectedShape in selectedShapes)
            {
                boolRT.obj2 = selectedShape.transform;

                boolRT.ExecuteNow();

                // A cutter is added once per shape processed, so toDisable holds repeats; Remove
                // on an entry already taken out does nothing.
                toDisable.Add(selectedShape);
            }
        }

        foreach (var shape in toDisable)
        {
            DisableShape(shape);
        }
    }

    /// <summary>
    /// Takes the object out of both lists and deactivates it without destroying it.
    /// </summary>
    private void DisableShape(GameObject go)
    {
        shapes.Remove(go);

        selectedShapes.Remove(go);
       
        go.SetActive(false);
    }

    /// <summary>
    /// Removes only the list entry at index; the GameObject itself stays in the scene.
    /// </summary>
    private void DestroyShape(int index)
    {
        shapes.RemoveAt(index);
    }

    private void resetLayout()
    {
        shapes.Clear();
    }
    #endregion
    #region Show Save Icon
    /// <summary>
    /// Only with the editor enabled: every child of the save icon needs a UITweener, each of which
    /// is rewound and replayed, and the icon is hidden again three seconds later.
    /// </summary>
    public void ShowSaveIcon()
    {
        if (isEditorEnabled == true)
        {
            saveIcon.SetActive(true);

            foreach (Transform t in saveIcon.transform)
            {
                UITweener tw = t.GetComponent<UITweener>();
                tw.ResetToBeginning();
                tw.PlayForward();
            }

            // Invoke looks the method up by name, so renaming HideSaveIcon silently stops the
            // hide.
            Invoke("HideSaveIcon", 3.0f);
        }
    }

    public void HideSaveIcon()
    {
        saveIcon.SetActive(false);
    }
    #endregion
    #region Show/Hide Message At Top
    public void ShowMessageAtTop(string sText, string spriteName = "")
    {
        // Text in the fa-IR culture goes through ArabicFixer for right-to-left shaping before it
        // is shown.
        if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
        {
            sText = ArabicSupport.ArabicFixer.Fix(sText);
        }

        // A pending hide is cancelled so every new message stays up for a full three seconds.
        CancelInvoke("HideMessageAtTop");
        messagePanel.SetActive(true);
        messageLabel.text = sText;
        if (spriteName != string.Empty)
        {
            messageSprite.spriteName = spriteName;
            messageSprite.enabled = false;
            messageSprite.enabled = true;
        }
        else
        {
            messageSprite.enabled = false;
        }
        Invoke("HideMessageAtTop", 3.0f);
    }

    public void HideMessageAtTop()
    {
        // Cancelling here also stops a scheduled hide from firing again after a manual hide.
        CancelInvoke("HideMessageAtTop");

        messagePanel.SetActive(false);
    }
    #endregion
    #region Snap Effects
    /// <summary>
    /// Clears the snap face colouring from every unselected shape except objToKeepDisplaying by
    /// emptying its vertex colours and restoring the Maker3D object shader. The platform material
    /// is also reset unless the platform is the object being kept.
    /// </summary>
    private void ResetSnapFaceDisplays(GameObject objToKeepDisplaying)
    {
        foreach (var shape in shapes)
        {
            try
            {
                ViewShape viewShape = shape.GetComponent<ViewShape>();
                // Only meshes that actually have vertex colours are touched, so shapes without
                // snap colouring keep their material.
                if (viewShape && !viewShape.isSelected && shape != objToKeepDisplaying && viewShape.meshForDisplay && viewShape.meshForDisplay.colors.Length > 0)
                {
                    viewShape.meshForDisplay.colors = new Color[0];
                    viewShape.GetComponent<Renderer>().material.shader = materialMaker3DObject.shader;
                }
            }
            catch (MissingReferenceException mre)
            {
                Debug.LogWarning("ResetSnapFaceDisplays on null shape!");
            }
        }

        if(objToKeepDisplaying != ReferenceManagerEditor.Instance.platformBaseRenderer.gameObject)
            PerfManager.Instance.ResetPlatformMaterial();
    }
    #endregion
}
