/*
 * Moves, snaps and scales editor shapes: the selected shapes or, when none are selected, the
 * shapes being moved while unselected. MoveShape turns a cursor delta into a clamped offset,
 * applies it through ViewShape.Move, then calls SnapSelectedShapes. SnapSelectedShapes asks
 * SnapShapeToBelow about each moving shape, applies the single best snap, and carries the others
 * along. ScaleShape turns a drag or a typed dimension into per-axis scale factors about
 * selectionActionPivot; SetDimensionOfSelected drives it with typed values after recording undo.
 * These methods share selectedShapes, unselectedObjectsMoving, currentSelectionBounds, currentTime
 * and selectionActionPivot, and each manipulation ends with CalculateBounds so the bounds match
 * the new shapes before the next call.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using SmartLocalization;
using System;
using CommonExtensions;

public partial class ShapeManager : MonoBehaviour
{
    #region SHAPE MANIPULATION

    // Returns bounding box world points
    public Vector3[] GetBoundsPoints(GameObject go) {
        // A new array is allocated on each call.
        Vector3[] boundsPoints = new Vector3 [8];

        // Without a MeshFilter the method returns null, not the array, so callers must check for
        // null before indexing.
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf == null) {
            Debug.Log("No MeshFilter on object");
            for (int i = 0; i < boundsPoints.Length; ++i) {
                boundsPoints [i] = go.transform.position;
            }
            return null;
        }
        Transform t = go.transform;
        // The bounds come from the mesh in local space, and each corner is passed through
        // TransformPoint. The eight points therefore follow the object's position, rotation and
        // scale, forming an oriented box rather than a world axis-aligned one.
        var center = mf.mesh.bounds.center;
        var extents = mf.mesh.bounds.extents;
        // Each corner is center plus or minus extents on each axis. "Front" is the -z side and
        // "Back" is +z, in the object's local frame.
        boundsPoints [0] = t.TransformPoint (new Vector3 (center.x - extents.x, center.y + extents.y, center.z - extents.z));  // Front Top Left
        boundsPoints [1] = t.TransformPoint (new Vector3 (center.x + extents.x, center.y + extents.y, center.z - extents.z));  // Front Top Right
        boundsPoints [2] = t.TransformPoint (new Vector3 (center.x - extents.x, center.y - extents.y, center.z - extents.z));  // Front Bottom Left
        boundsPoints [3] = t.TransformPoint (new Vector3 (center.x + extents.x, center.y - extents.y, center.z - extents.z));  // Front Bottom Right
        boundsPoints [4] = t.TransformPoint (new Vector3 (center.x - extents.x, center.y + extents.y, center.z + extents.z));  // Back Top left
        boundsPoints [5] = t.TransformPoint (new Vector3 (center.x + extents.x, center.y + extents.y, center.z + extents.z));  // Back Top Right
        boundsPoints [6] = t.TransformPoint (new Vector3 (center.x - extents.x, center.y - extents.y, center.z + extents.z));  // Back Bottom Left
        // Back Bottom Right, completing the +z face.
        boundsPoints [7] = t.TransformPoint (new Vector3 (center.x + extents.x, center.y - extents.y, center.z + extents.z));
        return boundsPoints;
    }


    /// <summary>
    /// Returns true if at least one moving shape found a snap. When several do, only the one whose
    /// snap delta has the smallest dot product with the camera's forward vector is used. For
    /// example, deltas with dots 2.0 and -1.0 choose the -1.0 shape, the one that moves least into
    /// the screen. Its rotation, position and snap rotation are applied, and every other moving
    /// shape is shifted by the same delta.
    /// </summary>
    public bool SnapSelectedShapes(bool addUndo = false) {

        // Starting at float.MaxValue ensures the first successful snap always becomes the current
        // best.
        float dotMax = float.MaxValue;
        Vector3 deltaMax = Vector3.zero;
        Quaternion rotationMax = Quaternion.identity;
        RaycastHit hitMax = new RaycastHit();
        ViewShape snappingShape = null;
        bool didSnap = false;

        Vector3 delta;
        Quaternion rotation;
        RaycastHit hit;

        // The same source list (selected shapes if any, otherwise unselectedObjectsMoving) is used
        // here and again when carrying the other shapes along, so both loops see the same set.
        foreach (GameObject go in selectedShapes.Count > 0 ? selectedShapes : unselectedObjectsMoving)
        {
            if (go == null)
            {
                continue;
            }

            // addUndo is passed through as addUndoState. SnapShapeToBelow records undo only on its
            // rotate-upright path, which is why the undo below is skipped when that option is on.
            if (SnapShapeToBelow(go, out delta, out rotation, out hit, false, addUndo))
            {
                ViewShape sc = go.GetComponent<ViewShape>();

                // The projection of the candidate move onto the camera's viewing direction is the
                // score. Smaller is better.
                float dot = Vector3.Dot(delta, ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward);
                if (dot < dotMax)
                {
                    dotMax = dot;
                    deltaMax = delta;
                    rotationMax = rotation;
                    snappingShape = sc;
                    hitMax = hit;
                    didSnap = true;


                }
            }
        }

        if (didSnap == true)
        {
            // Undo is taken here only when rotate-upright is off. With it on, SnapShapeToBelow
            // already recorded undo for the first selected shape.
            if (addUndo == true && GetOptionSnapRotateUpright() == false) {
                AddToUndo ((selectedShapes.Count > 0 ? selectedShapes : unselectedObjectsMoving), UndoRedoType.Manipulate);
            }

            // Combine the new floor rotation with any rotation that shape had in its own reference frame, identified via slider
            float shapeRot = snappingShape.dataModelShape.GetRotation(currentTime);
            // The world rotation before the change is kept so the exact rotation applied can be
            // computed and passed on to child shapes.
            Quaternion prevRot = snappingShape.transform.rotation;
            // The shape's own slider angle, rotated about -Z, is applied after the surface
            // rotation. This keeps the user's spin relative to the new surface.
            snappingShape.transform.localRotation = rotationMax * Quaternion.AngleAxis(shapeRot, -Vector3.forward);
            Quaternion diffRot = default(Quaternion);
            // new * inverse(old) is the world rotation that takes the old orientation to the new
            // one. Child shapes are rotated by it about the snapping shape's position so they stay
            // attached.
            diffRot = snappingShape.transform.rotation * Quaternion.Inverse(prevRot);
            snappingShape.RotateAllChildShapes(snappingShape.transform.position, diffRot, currentTime);

            // Move surface so that shape is not half burried in it

			if (MeshManager.Instance.GetMeshData(snappingShape.dataModelShape.modelBase.meshUID).meshType == MeshType.Canvas)
			{
				// For canvas objects, we assume that the pivot is on the edge of the canvas that needs to be placed on the platform, not in the center where we usually have it for other objects
				Bounds meshBounds = snappingShape.meshForDisplay.bounds;

				// World position of the canvas mesh's bounds center, the point the snap offset is
				// measured from.
				Vector3 currentPosition = snappingShape.transform.localToWorldMatrix.MultiplyPoint(meshBounds.center);

				Vector3 hitPosition = hitMax.point;
				Vector3 finalHitPosition = hitPosition;

				// Offset the final position of the shape by the depth of the canvas object in the event we didn't click on the top object
				// (If we clicked on the top object then the hit position is already calculated on the right spot)
				Vector3 displacementOfShapeFromSnapPositionVector = new Vector3(0, 0, meshBounds.extents.z);
				// MultiplyVector applies rotation and scale but not translation, so this is the
				// local half-depth expressed as a world-space offset.
				Vector3 displacementOfShapeFromSnapPosition = snappingShape.transform.localToWorldMatrix.MultiplyVector(displacementOfShapeFromSnapPositionVector);

				// The canvas is pulled back from the hit point by its half-depth along its own z
				// axis.
				finalHitPosition = hitPosition - displacementOfShapeFromSnapPosition;

				// Leave the offset from the center as <position where we clicked - bounds center>
				deltaMax = finalHitPosition - currentPosition;
			}

			// The same delta goes to the transform and to the data model, so the view and the
			// stored position move together.
			snappingShape.transform.localPosition += deltaMax;
            snappingShape.dataModelShape.Move(deltaMax, currentTime, true);

            // store snap rotation
            snappingShape.dataModelShape.SetSnapRotation(rotationMax, currentTime);

            // Carry the other moving shapes along with the snapped one
            foreach (GameObject go in selectedShapes.Count > 0 ? selectedShapes : unselectedObjectsMoving)
            {
                // The snapping shape is skipped here because it was already moved by deltaMax
                // above; moving it again would double its offset.
                if (go == null || go == snappingShape.gameObject)
                {
                    continue;
                }
                ViewShape otherShape = go.GetComponent<ViewShape>();
                if (otherShape != null)
                {
                    // The other shapes get the plain deltaMax translation only, not the snap
                    // rotation.
                    otherShape.Move(deltaMax, currentTime, true, true);
                }
            }

            // Update the selected surface with a mesh displaying the surface on which the shape will snap
            Mesh surfaceMesh = null;
            Material surfaceMaterial = null;


            // The hit collider may be null when the chosen snap came from a path that does not set
            // the hit, so it is checked before use.
            ViewShape surfaceShape = hitMax.collider != null ? hitMax.collider.GetComponent<ViewShape>() : null;

			// A surface is highlighted per vertex only if it is a ViewShape with a Renderer.
			bool surfaceIsTangible = (hitMax.collider != null) && surfaceShape != null && hitMax.collider.GetComponent<Renderer>() != null;
			if (surfaceIsTangible)
			{
				surfaceMesh = surfaceShape.meshForDisplay;
				if (hitMax.collider.GetComponent<Renderer>() != null)
				{
					surfaceMaterial = hitMax.collider.GetComponent<Renderer>().material;
				}
			}

			// Attempt to update the material of the object the shape will snap to, to visualise it
			bool useVertexColoursForSurface = surfaceMesh != null && surfaceMaterial != null && surfaceMesh.vertexCount < 1000;
			if (useVertexColoursForSurface == true)
            {
                // One colour per vertex, because Mesh.colors must match vertexCount.
                Color[] surfaceMeshColours = new Color[surfaceMesh.vertexCount];
                // set all colours to white except surface it will snap to
                for (int i = 0; i < surfaceMesh.vertexCount; i++)
                {
                    // A dot product above 0.8 marks vertices whose normal roughly matches the hit
                    // face's normal, so only that face takes snapColor.
                    if (Vector3.Dot(surfaceMesh.normals[i], hitMax.normal) > 0.8f)
                    {
                        surfaceMeshColours[i] = snapColor;
                    }
                    else
                    {
                        surfaceMeshColours[i] = Color.white;
                    }
                }
                surfaceMesh.colors = surfaceMeshColours;
                // The shader is switched so the vertex colours just written become visible.
                surfaceMaterial.shader = Shader.Find("Custom/VertexColored");
                // The highlighted object is passed on, so other snap-face displays can be reset
                // while this one is kept.
                ResetSnapFaceDisplays(hitMax.collider.gameObject);
            }
            else if (hitMax.collider != null && hitMax.collider.tag == "BackGround")
            {
                // A hit tagged BackGround is treated as the platform, so the platform base
                // renderer is tinted instead of a mesh.
                ReferenceManagerEditor.Instance.platformBaseRenderer.material.color = snapColor;
                ResetSnapFaceDisplays(ReferenceManagerEditor.Instance.platformBaseRenderer.gameObject);
            }
            else
            {
                // null means no surface is being highlighted.
                ResetSnapFaceDisplays(null);
            }
        }

        return didSnap;
    }

    // Compute a features to create a local up normal vector for snapping in the move method
    // Ignores "manipulation controls" colliders. Snaps to the top surface
    // This is used not only for placing a new shape, but once placed for snapping movement, when we run into
    // something - to see if we should snap that new surface too.
    public bool SnapShapeToBelow(GameObject shape, out Vector3 moveDelta, out Quaternion snapRotation, out RaycastHit hit,
                                 bool attachmentMode = false, bool addUndoState = false)
    {
        // Computes, without moving anything, the delta and rotation that would seat the shape on a
        // surface; hit receives the final raycast. There are two modes. With rotate-upright off,
        // the shape is pushed along the camera-to-shape line until its far side meets whatever
        // lies behind it, and the rotation stays identity. With it on, a ray from the shape's +z
        // face finds a surface and the shape is turned to lie on it. Returns false when snapping
        // is disabled or nothing suitable is hit.
        ViewShape viewShape = shape.GetComponent<ViewShape>();
        Camera mainCam = ReferenceManagerSplash.Instance.editorShapesCamera;
        // Bit mask for the "Shapes" layer, so every raycast here ignores colliders on other
        // layers.
        int layerMask = 1 << LayerMask.NameToLayer("Shapes");
        Ray ray = new Ray();
        bool hasHit = true;
        moveDelta = Vector3.zero;
        snapRotation = Quaternion.identity;

        // With zero or one shape selected, snapping runs only if this shape's isSnapping flag is
        // set or the mode is Attachment.
        if (selectedShapes.Count < 2 && viewShape.dataModelShape.modelBase.isSnapping == false && mode != EnuManipulationMode.Attachment)
        {
            hit = new RaycastHit();
            return false;
        }
        GameObject selectedShapesGroupKing = GetGroupKing();

        {
            if (selectedShapesGroupKing == null)
            {
                Debug.LogWarning("Attempted SnapShapeToBelow with nothing selected. Should never get here!");
                moveDelta = Vector3.zero;
                hit = new RaycastHit();
                return false;
            }

            // With fewer than two selected shapes, the shape itself supplies the transform for the
            // bounds. Otherwise the group king does.
            ViewShape selectedShapesGroupKingViewShape = selectedShapes.Count < 2 ? viewShape : selectedShapesGroupKing.GetComponent<ViewShape>();


            // For a multi-selection, the group king's isSnapping flag decides for the whole
            // selection.
            if (selectedShapes.Count >= 2 && selectedShapesGroupKingViewShape.dataModelShape.modelBase.isSnapping == false)
            {
                hit = new RaycastHit();
                return false;
            }

            Bounds localBounds = viewShape.meshForDisplay.bounds;
            // World-space center of the shape's display mesh, the origin for both rays in the
            // non-upright mode.
            Vector3 center = shape.transform.localToWorldMatrix.MultiplyPoint(localBounds.center);

            {
                if (!GetOptionSnapRotateUpright())
                {
                    // Direction from the camera through the shape center. Both rays below run
                    // along this line.
                    Vector3 ShapeToCenterVector = center - mainCam.transform.position;
                    Vector3 ShapeToCenter = ShapeToCenterVector.normalized;

                    Vector3 scaledWorldBounds = selectedShapesGroupKingViewShape.transform.localToWorldMatrix.MultiplyVector(currentSelectionBounds.size);

                    // This will give us the correct offset for the depth from the point we hit
                    Vector3 position = center;
                    // Sums the absolute bounds size weighted by the absolute direction components,
                    // giving the selection's size along the ray. For a direction of (0,0,1) and a
                    // size of (2,3,4) this is 4, so farPoint starts 8 units past the center,
                    // safely outside the shape.
                    float projectionOfBoundsOntoSnapDirection = Vector3.Dot(new Vector3(Mathf.Abs(ShapeToCenter.x),
                        Mathf.Abs(ShapeToCenter.y),
                        Mathf.Abs(ShapeToCenter.z)), new Vector3(Mathf.Abs(scaledWorldBounds.x),
                            Mathf.Abs(scaledWorldBounds.y),
                            Mathf.Abs(scaledWorldBounds.z)));

                    Vector3 farPoint = center + 2 * projectionOfBoundsOntoSnapDirection * ShapeToCenter;


                    // The first ray runs back toward the camera from behind the shape, to find the
                    // shape's far surface.
                    ray = new Ray(farPoint, -ShapeToCenter);

                    if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
                    {
                        // Hits on manipulation controls and on colliders for which ShapeInGroup is
                        // false are stepped past, by surfaceThicknessThreshold along the ray.
                        // Reaching the BackGround ends the search as a miss.
                        while (hasHit && (hit.collider.tag == "ManipulationControls" || !ShapeInGroup(hit.collider.gameObject, shape)))
                        {
                            ray.origin = hit.point - (surfaceThicknessThreshold * ShapeToCenter);
                            hasHit = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);



                            if (hasHit && hit.collider != null && hit.collider.tag == "BackGround")
                            {
                                hasHit = false;
                            }
                        }
                    }
                    else
                    {
                        hasHit = false;
                    }

                    if (hasHit)
                    {
                        // On success the far-side point replaces the center as the point that will
                        // touch the surface. On a miss, hasHit is already false and the whole
                        // result becomes false.
                        position = hit.point;
                    }

                    // The second ray goes from the camera through the shape to find the first
                    // surface that is not this shape, its group or its children.
                    ray = new Ray(mainCam.transform.position, ShapeToCenter);
                    if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
                    {
                        // hasHit is not reset by the raycast above. If the first phase missed,
                        // this loop never runs and the method still returns false.
                        while (hasHit && (hit.collider.tag == "ManipulationControls" ||
                                          (hit.collider.gameObject == shape || ShapeInGroup(hit.collider.gameObject, shape) ||
                                           ShapeHasParent(hit.collider.gameObject, shape))))
                        {
                            ray.origin = hit.point + (surfaceThicknessThreshold * ShapeToCenter);
                            hasHit = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
                        }
                    }
                    else
                    {
                        hasHit = false;
                    }
                    if (hasHit)
                    {
                        // Moving by this delta brings the shape's far-side point onto the surface
                        // found behind it.
                        moveDelta = hit.point - position;

                    }

                }
                else
                {

                    Vector3 position;

                    // Take the ray from the feet of the model instead of the center
                    Vector3 feet = shape.transform.localToWorldMatrix.MultiplyPoint(localBounds.center +
                        new Vector3(0, 0, localBounds.extents.z));

                    Quaternion rotation = Quaternion.identity;

                    Vector3 d = viewShape.dataModelShape.GetPosition(currentTime);

                    if (editCanvasSaveInfo.designType == EnuDesignType.ToyDesigner && MeshManager.Instance.GetMeshData(viewShape.dataModelShape.modelBase.meshUID).meshType != MeshType.Canvas)
                    {
                        // In ToyDesigner designs, non-canvas shapes use the data model position
                        // instead of the +z face.
                        feet = d;
                    }

                    // The ray starts 100 units before the feet, against the camera's forward
                    // direction, so surfaces slightly in front of the feet are also found.
                    ray = new Ray(feet - (100 * mainCam.transform.forward), mainCam.transform.forward);

                    if (attachmentMode)
                    {
                        // In attachment mode the ray follows the shape's own forward axis instead
                        // of the camera's.
                        ray = new Ray(feet - (100 * shape.transform.forward), shape.transform.forward);
                    }

                    if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
                    {
                        // Skipped hits are manipulation controls, the shape itself, its children,
                        // and shapes sharing its non-empty groupUID. In attachment mode the
                        // BackGround is also skipped, as is any shape other than the first
                        // selected one, when that first selection is a different shape.
                        while (hasHit && (hit.collider.tag == "ManipulationControls" ||
                                          (hit.collider.gameObject == shape) ||
                                          ShapeHasParent(hit.collider.gameObject, shape) ||
                                          (shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID != string.Empty &&
                                           hit.collider.gameObject.GetComponent<ViewShape>() != null &&
                                           hit.collider.gameObject.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID ==
                                           shape.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID ||
                                           (attachmentMode && (hit.collider.tag == "BackGround" ||
                                                               (selectedShapes.Count > 0 && selectedShapes[0] != shape &&
                                                                selectedShapes[0] != hit.collider.gameObject))))))
                        {
                            // The step past a skipped hit uses the same axis as the ray, so the
                            // search keeps moving forward.
                            ray.origin = hit.point + (surfaceThicknessThreshold * mainCam.transform.forward);
                            if (attachmentMode)
                            {
                                ray.origin = hit.point + (surfaceThicknessThreshold * shape.transform.forward);
                            }
                            hasHit = Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask);
                        }
                        if (hasHit)
                        {
                            // Only the first selected shape is recorded for undo on this path.
                            if (addUndoState && selectedShapes.Count > 0) {
                                AddToUndo (selectedShapes [0], UndoRedoType.Manipulate);
                            }

                            // Forward points into the surface, against its normal, and up is kept
                            // as close to world -Z as possible. The shape's +z face therefore lies
                            // against the surface.
                            rotation = Quaternion.LookRotation(-hit.normal, Vector3.back);

                            Vector3 point = hit.point;

                            // The difference between the hit point and the feet is the translation
                            // that seats the feet on the surface.
                            moveDelta = point - feet;
                            snapRotation = rotation;

                            Mesh surfaceMesh = null;
                            Material surfaceMaterial = null;

                            ViewShape hitViewShape = hit.collider.GetComponent<ViewShape>();
                            if (hitViewShape) {
                                surfaceMesh = hitViewShape.meshForDisplay;
                                surfaceMaterial = hit.collider.GetComponent<Renderer> ().material;
                                // parentShapeID is written here as a side effect: the hit shape's
                                // id, or -1 when the hit has no ViewShape. A call made only to
                                // probe a snap still updates the data model.
                                viewShape.dataModelShape.modelBase.parentShapeID = hitViewShape.dataModelShape.modelBase.shapeID;
                            } else {
                                viewShape.dataModelShape.modelBase.parentShapeID = -1;
                            }


                            if (surfaceMesh != null && surfaceMaterial != null)
                            {
                                if (surfaceMesh.vertexCount < 1000)
                                {
                                    Color[] surfaceMeshColours = new Color[surfaceMesh.vertexCount];
                                    // set all colours to white except surface it will snap to
                                    for (int i = 0; i < surfaceMesh.vertexCount; i++)
                                    {
                                        if (Vector3.Dot(surfaceMesh.normals[i], hit.normal) > 0.8f)
                                        {
                                            // A fixed highlight colour, written inline here, while
                                            // SnapSelectedShapes uses snapColor.
                                            surfaceMeshColours[i] = new Color(0.9529412f, 0.47058824f, 0.1254902f);
                                        }
                                        else
                                        {
                                            surfaceMeshColours[i] = Color.white;
                                        }
                                    }
                                    surfaceMesh.colors = surfaceMeshColours;
                                    surfaceMaterial.shader = Shader.Find("Custom/VertexColored");
                                    // Face highlighting follows the same 0.8 normal test and
                                    // 1000-vertex limit as SnapSelectedShapes.
                                    ResetSnapFaceDisplays(hit.collider.gameObject);

                                }
                                else
                                {
                                    ResetSnapFaceDisplays(null);
                                }
                            }
                            else
                            {
                                ResetSnapFaceDisplays(null);
                            }
                        }
                    }
                    if (!hasHit)
                    {
                        // Any leftover highlight is cleared when no surface was found.
                        ResetSnapFaceDisplays(null);
                    }

                }
            }
        }
        return hasHit;
    }

    // Called from ShapeCursor with new position, and our manipulation mode
    public void MoveShape(Vector3 currentMousePos, Vector3 previousMousePos, bool oneSideMovement)
    {
        // The method does nothing while an active, still-locked tutorial forbids movement or while
        // grouping is active.
        if (PopupTutorials.Instance.ActiveTutorial != null &&
            !PopupTutorials.Instance.ActiveTutorial.unlocked &&
            PopupTutorials.Instance.ActiveTutorial.lockMovement)
        {
            return;
        }
        if (groupingActive) {
            return;
        }

        // While rotation handles are showing, moving is refused and a hint appears at the top
        // instead.
        if (rotationHandles != null && rotationHandles.activeSelf)
        {
			string t = "Exit rotate mode to move shape";
			// The localised text is used only for the Maker3D application; other applications show
			// the literal English string.
			if (SocialManager.Instance.application == EnuApplication.Maker3D)
			{
				t = LanguageManager.Instance.GetTextValue("EditorScreen41");
			}
            ShowMessageAtTop(t, "edit-rotate");
            return;
        }

        ActionBegun();

        // The cursor delta, in world units, between the previous and current cursor positions.
        Vector3 delta = currentMousePos - previousMousePos;

        if (oneSideMovement) {
            delta = SetOneSideMoveDelta (delta);
        }

        // Scale position based on canvas scale (other code may expect to be mapped to 100x100x100 space)
        delta /= canvas.localScale.x;
        // A single call can move a shape at most 10 units, however far the cursor jumped.
        delta = Vector3.ClampMagnitude(delta, 10.0f);

        if (selectedShapes.Count > 0)
        {
            Vector3 shouldBeCenter = currentSelectionBounds.center + delta;
            // The selection center is kept within a sphere of radius 100 around the origin. With
            // the center at (95,0,0) and a delta of (10,0,0), the target (105,0,0) clamps to
            // (100,0,0), so the delta becomes (5,0,0).
            Vector3 correctedShouldBeCenter = Vector3.ClampMagnitude(shouldBeCenter, 100f);
            delta = correctedShouldBeCenter - currentSelectionBounds.center;

            GameObject selectedShapesGroupKing = GetGroupKing();
            Vector3 currentCenter = selectedShapesGroupKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
            // When the move would bring the world-space center to z >= 0, delta.z is set so the
            // center ends exactly at z = 0.
            if (delta.z + currentCenter.z >= 0)
            {
                delta.z = -currentCenter.z;
            }
            // Move all selected shapes
            foreach (GameObject go in selectedShapes)
            {
                // In Gears designs, depth is locked during moves unless the current action is
                // Extrude. The delta is shared, so once zeroed it stays zero for the remaining
                // shapes.
                if (editCanvasSaveInfo.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    delta.z = 0;
                }
                ViewShape viewShape = go.GetComponent<ViewShape>();
                viewShape.Move(delta, currentTime, false, true);
            }
            // Snap other surfaces
            bool didSnap = SnapSelectedShapes();

            // In attachment mode, a move that snaps to nothing is undone by applying the opposite
            // delta.
            if (didSnap == false && mode == EnuManipulationMode.Attachment)
            {
                // Move selectedShapes shapes back from snapped surface
                foreach(GameObject go in selectedShapes)
                {
                    ViewShape viewShape = go.GetComponent<ViewShape>();
                    viewShape.Move(-delta, currentTime, false, true);
                }
            }

            if (_bendCenter != null)
            {
                // When a bend center exists, it follows the first selected shape, offset by
                // bendCenterOffset and the MegaBend offset.
                MegaBend mb = selectedShapes[0].GetComponent<MegaBend>();
                if (mb != null)
                {
                    _bendCenter.transform.position = selectedShapes[0].transform.position - bendCenterOffset - mb.Offset;
                }
            }
        }
        else if (unselectedObjectsMoving.Count > 0)
        {
            // Each return inside this loop leaves the whole method. Later shapes are not moved,
            // and neither SnapSelectedShapes nor CalculateBounds runs.
            foreach (GameObject go in unselectedObjectsMoving)
            {
                ViewShape viewShape = go.GetComponent<ViewShape>();
                if (PopupTutorials.Instance.ActiveTutorial		!= null &&
                    PopupTutorials.Instance.ActiveTutorial.unlocked	== false)
                {
                    if (PopupTutorials.Instance.ActiveTutorial.lockMovement)
                    {
                        return;
                    }
                    // A shape is also frozen if its id is in the tutorial's locked list, or
                    // throughout the "Fish out of water" tutorial while it is locked.
                    if (PopupTutorials.Instance.ActiveTutorial.lockShapeIds.Contains(viewShape.dataModelShape.modelBase.shapeID) == true ||
                        PopupTutorials.Instance.ActiveTutorialName == "Fish out of water")
                    {
                        return;
                    }
                }
                if (IsShapeLocked(editCanvasSaveInfo, viewShape.dataModelShape))
                {
                    return;
                }

				Vector3 currentPosition = go.transform.position + delta;

				// Don't allow for items to be placed outside the environment
				Vector3 correctedPosition = Vector3.ClampMagnitude(currentPosition, 100.0f);

				// delta is overwritten per shape, so each later shape in the list starts from the
				// clamped delta left by the one before.
				delta = correctedPosition - go.transform.position;

                if (editCanvasSaveInfo.designType == EnuDesignType.Gears && currentShapeAction != ShapeActionType.Extrude)
                {
                    delta.z = 0;
                }
                viewShape.Move(delta, currentTime, false, true);
                // Selected is set only for display. Nothing is added to selectedShapes.
                viewShape.Selected = true; // select so it displays its snap color
                if (mode == EnuManipulationMode.Attachment)
                {
                    {
                        // Only get rotation here, delta is calculated, but we DONT need it
                        Vector3 delta2;
                        Quaternion rotation2;
                        RaycastHit hit2;
                        // Called only for its yes/no answer. It still updates parentShapeID and
                        // the surface highlight.
                        bool didSnap = SnapShapeToBelow(go, out delta2, out rotation2, out hit2, false);

                        if (!didSnap)
                        {
                            // cancel movement
                            viewShape.Move(-delta, currentTime, false, true);
                        }
                    }
                }
            }
            // A single snap pass runs after every unselected shape has moved, and it is not
            // reached if the loop returned early.
            SnapSelectedShapes();
        }

        // Recomputes currentSelectionBounds, which the next MoveShape or ScaleShape call reads.
        CalculateBounds ();
    }

    public void SetDimensionOfSelected(string dimensionLabelName, float value)
    {
        // Clears focus from the active text field, so typing the value does not keep editing it.
        if (UIInput.current != null) { UIInput.current.isSelected = false; }


        // Avatar designs ignore typed dimensions.
        if (editCanvasSaveInfo.designType != EnuDesignType.Avatar)
        {
            AddSelectedAndChildrenToUndo(UndoRedoType.Manipulate);

            // Zero cursor vectors make the drag delta zero, so the size comes only from value (as
            // desiredSize) applied to the axis named by the label.
            ScaleShape(Vector3.zero, Vector3.zero, false, false, value, dimensionLabelName);
            // The dimension display is refreshed right away to show the new size.
            DimensionsManager.Instance.UpdateNow();
        }

    }
    /// <summary>
    /// Clears the per-control usage flags that gate one-time point awards, such as the scale award
    /// in ScaleShape.
    /// </summary>
    public void ResetHasUsedBools()
    {
        _usedSnap = false;
        _usedShear = false;
        _usedScale = false;
        _usedRotate = false;
        _usedRaise = false;
        _usedFlip = false;
        _usedExtrude = false;

    }
    /// <summary>
    /// Scales the grabbed shape, group or imported mesh. The size comes either from a cursor drag,
    /// moved into the king's local space, or from desiredSize on the axis named by axisLabel. The
    /// code first picks a pivot and a delta, then builds a clamped target size and turns it into
    /// per-axis ratios against the current bounds. The ratios are evened out for proportional, gear
    /// or drag cases, applied with ViewShape.Scale about selectionActionPivot, and the bounds are
    /// recalculated. A desiredSize of -1 means no typed value.
    /// </summary>
    public void ScaleShape(Vector3 currentMousePos, Vector3 previousMousePos, bool keepAspectRatio, bool resizeFromCenter, float desiredSize = -1f, string axisLabel = "", bool meshImport = false)
    {
        // Points are awarded once while connected; ResetHasUsedBools allows the award again.
        if (SocialManager.Instance.m_bIsConnectedToInternet == true && !_usedScale)
        {
            _usedScale = true;
            SocialManager.Instance.AwardPoints("used_control_scale");
        }

        // ActionBegun is skipped for mesh imports.
        if (meshImport == false)
        {
            ActionBegun();
        }

        {
            // Resize grabbed shape/group king.
            // Selections can be multiple selected shapes or a group
            Vector3 oldSize = currentSelectionBounds.size;
            Vector3 newSize = oldSize;

            Vector3 delta = Vector3.zero;

            // For an import, the importer's current object is scaled instead of the selection's
            // group king.
            GameObject king = meshImport ? MeshImporter.Instance.CurrentObject : GetGroupKing();
            if (king == null)
            {
                Debug.LogWarning("Scaling with no object selected. Should never get here!");
                return;
            }
            ViewShape viewShapeOfKing = king.GetComponent<ViewShape>();
            // A gear scaled non-proportionally is also extruded first, using the same cursor
            // movement.
            if (viewShapeOfKing.IsGear && !GetOptionScaleProportional())
            {
                ExtrudeShape(currentMousePos, previousMousePos, -1f);
            }
            // Single shapes and imports use the collision mesh bounds for the pivot.
            if (selectedShapes.Count == 1 || meshImport)
            {
                Bounds boundsToUse = viewShapeOfKing.meshForCollision.bounds;
                if (viewShapeOfKing.pinSubtractors.Count > 0)
                {
                    viewShapeOfKing.gearPinholesVisible = false;
                    viewShapeOfKing.gearMeshUpdated = true;
                }

                // MultiplyVector moves the cursor delta into the king's local axes without
                // translation, so dragging works whatever the shape's rotation.
                delta = king.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
                if (_mode != EnuManipulationMode.RovingControls)
                {
                    delta.y = -delta.y;
                    Vector3 flipSwitch = new Vector3(viewShapeOfKing.dataModelShape.modelBase.isFlipped ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedY ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                    // The pivot is the bounds corner at center plus extents, mirrored on each
                    // flipped axis. With no flips it is the +x,+y,+z corner, in world space.
                    selectionActionPivot = king.transform.localToWorldMatrix.MultiplyPoint(boundsToUse.center + Vector3.Scale(boundsToUse.extents, flipSwitch));
                    if (viewShapeOfKing.dataModelShape.modelBase.isFlipped)
                    {
                        // A horizontally flipped shape has its x drag reversed so dragging still
                        // grows it the expected way.
                        delta.x = -delta.x;

                    }
                }
                else
                {
                    Vector3 flipSwitch = new Vector3(viewShapeOfKing.dataModelShape.modelBase.isFlipped ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedY ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                    // Picks the bounds corner opposite the roving controls. For example, with
                    // extents (1,1,1), a top-left of (-1,1,0) and an up of (0,1,0), the factor is
                    // (-1,-1,0) and the pivot sits at center + (-1,-1,0).
                    Vector3 doubleChange = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - (2 * selectionControlsUpNormalised))), flipSwitch);
                    selectionActionPivot = king.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + doubleChange);

                    // The delta is mirrored on flipped axes to match the mirrored pivot.
                    delta.Scale(flipSwitch);
                }
            }
            else
            {
                delta = viewShapeOfKing.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
                if (_mode != EnuManipulationMode.RovingControls)
                {
                    // A multi-selection with fixed controls pivots on the bounds corner at -x, +y,
                    // +z.
                    selectionActionPivot = king.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + new Vector3(-currentSelectionBounds.extents.x, currentSelectionBounds.extents.y, currentSelectionBounds.extents.z));
                }
                else
                {
                    Vector3 flipSwitch = new Vector3(viewShapeOfKing.dataModelShape.modelBase.isFlipped ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedY ? -1 : 1, viewShapeOfKing.dataModelShape.modelBase.isFlippedZ ? -1 : 1);
                    Vector3 doubleChange = Vector3.Scale(Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - (2 * selectionControlsUpNormalised))), flipSwitch);
                    selectionActionPivot = king.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + doubleChange);

                    delta.Scale(flipSwitch);
                }
            }

            // When a roving control points along a negative axis, that axis's delta is reversed,
            // so dragging outward always grows the shape.
            if (_mode == EnuManipulationMode.RovingControls)
            {
                // Handle flips
                if (selectionControlsUpNormalised == Vector3.left || selectionControlsRightNormalised == Vector3.left) {
                    delta.x = -delta.x;
                }
                if (selectionControlsUpNormalised == Vector3.down || selectionControlsRightNormalised == Vector3.down) {
                    delta.y = -delta.y;
                }
                if (selectionControlsUpNormalised == Vector3.back || selectionControlsRightNormalised == Vector3.back) {
                    delta.z = -delta.z;
                }
            }

            // Clamp size of new desired grouping of objects
            newSize = currentSelectionBounds.size + delta;

            // Extrude when proportional is enabled, i.e. get bigger on both x and y when dragging only on x
            if (GetOptionScaleProportional())
            {
                // In proportional mode the delta is counted twice. With a size of 2 and a delta of
                // 0.5 on x, the target x becomes 3.
                newSize += delta;
            }

            // Axis that received the typed size: 0 = x, 1 = y, 2 = z
            int scaledAxis = -1;

            // This is required to clamp the bounds aspect ratio
            if (desiredSize != -1f)
            {
                // A typed size scales about the selection center, not a corner.
                selectionActionPivot = viewShapeOfKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);

                newSize = meshImport ? viewShapeOfKing.meshForCollision.bounds.size : currentSelectionBounds.size;
                // Width, and every gear label, goes to whichever axis the right-hand control
                // points along. Imports always use x.
                if (axisLabel.Contains("Width") || viewShapeOfKing.IsGear)
                {
                    if (meshImport || selectionControlsRightNormalised.x != 0)
                    {
                        newSize.x = desiredSize;
                        scaledAxis = 0;
                    }
                    else if (selectionControlsRightNormalised.y != 0)
                    {
                        newSize.y = desiredSize;
                        scaledAxis = 1;
                    }
                    else {
                        newSize.z = desiredSize;
                        scaledAxis = 2;
                    }
                }
                else if (axisLabel.Contains("Height"))
                {
                    // Height goes to the axis the up control points along. Imports always use y.
                    if (meshImport || selectionControlsUpNormalised.y != 0)
                    {
                        newSize.y = desiredSize;
                        scaledAxis = 1;
                    }
                    else if (selectionControlsUpNormalised.x != 0)
                    {
                        newSize.x = desiredSize;
                        scaledAxis = 0;
                    }
                    else {
                        newSize.z = desiredSize;
                        scaledAxis = 2;
                    }
                }
                else if (axisLabel.Contains("Depth"))
                {
                    // Depth always sets z and leaves scaledAxis at -1. In proportional mode the z
                    // ratio is then chosen.
                    newSize.z = desiredSize;
                }
            }

            // Every axis is kept between minimumShapeScale and maximumShapeScale before ratios are
            // taken.
            newSize.x = Mathf.Clamp(newSize.x, minimumShapeScale, maximumShapeScale);
            newSize.y = Mathf.Clamp(newSize.y, minimumShapeScale, maximumShapeScale);
            newSize.z = Mathf.Clamp(newSize.z, minimumShapeScale, maximumShapeScale);
            Vector3 normalizedDeltas = Vector3.zero;
            if (meshImport)
            {
                // A ratio of new size to current size per axis. A size of 2 targeted at 3 gives
                // 1.5.
                normalizedDeltas = new Vector3(newSize.x / viewShapeOfKing.meshForCollision.bounds.size.x,
                    newSize.y / viewShapeOfKing.meshForCollision.bounds.size.y,
                    newSize.z / viewShapeOfKing.meshForCollision.bounds.size.z);
            }
            else {
                normalizedDeltas = new Vector3(newSize.x / currentSelectionBounds.size.x,
                    newSize.y / currentSelectionBounds.size.y,
                    newSize.z / currentSelectionBounds.size.z);
            }

            // If proportional, create correct shape from delta
            if (GetOptionScaleProportional())
            {
                if (desiredSize != -1f)
                {
                    // Allows you to get a correct scale on an axis in proportional mode
                    float scaleFactor = (scaledAxis == 0 || viewShapeOfKing.IsGear) ? normalizedDeltas.x : (scaledAxis == 1) ? normalizedDeltas.y : normalizedDeltas.z;
                    normalizedDeltas = Vector3.one * scaleFactor;
                }
                else
                {
                    // A proportional drag uses whichever of x and y was dragged further. Depth
                    // drags never choose the factor.
                    float scaleFactor = Mathf.Abs(delta.x) > Mathf.Abs(delta.y) ? normalizedDeltas.x : normalizedDeltas.y;

                    normalizedDeltas = Vector3.one * scaleFactor;
                }
                // Proportional scaling pivots on the center, or on the import's data model
                // position.
                selectionActionPivot = meshImport ? viewShapeOfKing.dataModelShape.GetPosition(currentTime) : viewShapeOfKing.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center);
            }
            else if (viewShapeOfKing.IsGear) {
                // Non-proportional gear scaling changes only z; the width was handled by the
                // extrude above.
                normalizedDeltas.x = 1;
                normalizedDeltas.y = 1;
            }
            else if (desiredSize == -1f)
            {
                // This is the magic that makes sure each direction is evenly handled regardless of aspect ratio coming into this point
                // When we drag in a direction, we scale the entire group up in such a way that each shape within the group scales up in global space in the exact same amount, regardless where in the group the shape is.
                unSnappedSelectionBounds.size = Vector3.Scale(normalizedDeltas, unSnappedSelectionBounds.size);
                // Actual size change since the previous bounds, per axis.
                Vector3 objectScaleChanges = new Vector3(currentSelectionBounds.size.x / previousSelectionBounds.size.x,
                    currentSelectionBounds.size.y / previousSelectionBounds.size.y,
                    currentSelectionBounds.size.z / previousSelectionBounds.size.z);
                // Intended size change since the previous bounds, per axis.
                Vector3 calulatedScaleChanges = new Vector3(unSnappedSelectionBounds.size.x / previousSelectionBounds.size.x,
                    unSnappedSelectionBounds.size.y / previousSelectionBounds.size.y,
                    unSnappedSelectionBounds.size.z / previousSelectionBounds.size.z);


                Vector3 differences = objectScaleChanges - Vector3.one;
                Vector3 key = calulatedScaleChanges - Vector3.one;

                float keyThreshold = .05f;

                // An axis whose actual size moved less than 5% is corrected. If the intended size
                // moved more than 5%, the intended ratio is used. Otherwise the actual change is
                // cancelled. For example, with previous x 2 and current 2.05 (ratio 1.025): an
                // intended 2.2 gives 1.1, and an intended 2.04 gives 1/1.025, about 0.976.
                if (Mathf.Abs(differences.x) < keyThreshold)
                {
                    if (Mathf.Abs(key.x) > keyThreshold)
                    {
                        normalizedDeltas.x = calulatedScaleChanges.x;

                    }
                    else {
                        normalizedDeltas.x = 1 / objectScaleChanges.x;
                    }
                }
                if (Mathf.Abs(differences.y) < keyThreshold)
                {
                    if (Mathf.Abs(key.y) > keyThreshold)
                    {
                        normalizedDeltas.y = calulatedScaleChanges.y;

                    }
                    else {
                        normalizedDeltas.y = 1 / objectScaleChanges.y;
                    }
                }
                if (Mathf.Abs(differences.z) < keyThreshold)
                {
                    if (Mathf.Abs(key.z) > keyThreshold)
                    {
                        normalizedDeltas.z = calulatedScaleChanges.z;

                    }
                    else {
                        normalizedDeltas.z = 1 / objectScaleChanges.z;

                    }
                }

            }

            if (meshImport)
            {
                // The guts of a Scale()
                viewShapeOfKing.Scale(selectionActionPivot, normalizedDeltas, false, currentTime);
            }
            else {
                foreach (GameObject go in selectedShapes)
                {
                    ViewShape viewShape = go.GetComponent<ViewShape>();



                    // During the "Grow your hair" tutorial with proportional scaling, a shape
                    // whose x scale is already over 37 can only shrink. The capped ratios then
                    // apply to the remaining shapes in the loop as well.
                    if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Grow your hair" &&
                     GetOptionScaleProportional()) {
                        //Do not grow beard too long.
                        if (viewShape.dataModelShape.GetScale(currentTime).x > 37f) {
                            normalizedDeltas = Vector3.Min(Vector3.one, normalizedDeltas);
                        }
                    }
                    // Every selected shape is scaled about the same pivot, so the group scales as
                    // one piece.
                    viewShape.Scale(selectionActionPivot, normalizedDeltas, false, currentTime);

                }
            }

            if (desiredSize != -1f && viewShapeOfKing.IsGear)
            {
                // After a typed gear size, pinholes are shown only if the new size still has room,
                // and are rebuilt if so.
                viewShapeOfKing.gearPinholesVisible = viewShapeOfKing.HasRoomForPinholes();
                if (viewShapeOfKing.gearPinholesVisible)
                {
                    viewShapeOfKing.GearPinholeRefresh();
                }
            }

            // Bounds are recomputed so the next drag compares against the scaled shapes.
            CalculateBounds();
            viewShapeOfKing.RemoveWireframeObject();
        }
    }

    // This function will create errors if it successfuly executes, as it is not possible to create a box in 0 angles that is
    // correct across all axes - essentially if we do something about the width with a very tall pillar we should make sure that
    // feature is set on the pillar too. This was just going to be a little hack to guarantee an object couldnt be scaled to 0
    // All features directly adjustable are prevented from being smaller than a tiny value anyway.
    public void AssureMinimalShapeSize(List<GameObject> shapes)
    {
        // Each shape is adjusted about the selectionActionPivot left by the most recent scale, and
        // the bounds are recomputed afterwards.
        foreach (GameObject go in shapes)
        {
            ViewShape viewShape = go.GetComponent<ViewShape>();
            viewShape.AssureMinimalSize(selectionActionPivot, currentTime);
        }
        
        CalculateBounds();
    }

    #endregion // SHAPE MANIPULATION
}
