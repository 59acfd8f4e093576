/*
 * Turns mouse drags into edits of the selected shapes: shear, planar and 3D rotation, extrusion
 * along local z, raising, dropping raised shapes back down and resetting 3D rotation. The drag
 * handlers take the current and previous pointer positions, express their difference in the group
 * king's local frame, derive one amount, apply it at currentTime to every shape in selectedShapes
 * and then call CalculateBounds so the selection handles follow. ActionBegun and ActionComplete
 * bracket an action through the shared anyActionMade flag: the first ActionBegun after a
 * completion snapshots bounds, rotation, position and scale, and ActionComplete clears the flag,
 * records the change, re-evaluates CSG shapes and, in gear designs, rebuilds pinholes, connecting
 * rods and power flow. Shear, rotate, extrude and raise call ActionBegun before changing anything;
 * RotateShape3D, ResetRaise and Reset3DRotation set anyActionMade directly instead.
 */
using UnityEngine;
using System;
using DataModel;

/// <summary>
/// This class manages the shapes and groups of shapes.
/// There are various utility functions for working with these shapes,
/// such as transposing a group of shapes nondestructively in various ways, 
/// and other helpful features
/// </summary>
public partial class ShapeManager : MonoBehaviour 
{
	/// <summary>
	/// Shear the currently selected shapes in a uniform way.
	/// </summary>
	public void ShearShape(Vector3 currentMousePos, Vector3 previousMousePos)
	{
		// While online, the first shear awards points, and latching _usedShear stops any repeat
		// award for as long as the flag stays set.
		if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedShear)
		{
			_usedShear = true;
			SocialManager.Instance.AwardPoints("used_control_shear", null, false);
		}
		
		// Runs on every drag update, but undo state is only snapshotted on the first update of an
		// action because ActionBegun checks anyActionMade.
		ActionBegun();		

		GameObject primaryActionShape = GetGroupKing();
		if (primaryActionShape == null)
		{
		    Debug.LogWarning("Attempted shear with no shape selected. Should never get here");
		    return;			
		}
		ViewShape primaryActionView = primaryActionShape.GetComponent<ViewShape>();
		
		// MultiplyVector ignores translation, so only the drag's direction and length in the
		// primary shape's local frame matter, not where the pointer is.
		Vector3 actionDrag = primaryActionShape.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
		
		Vector2 actionTransposeAmount = Vector2.zero;
		// Outside roving controls only the local x drag counts; in roving mode the drag is
		// projected onto selectionControlsRightNormalised. Either way the shear has no y
		// component.
		if (_mode != EnuManipulationMode.RovingControls)
		{
			actionTransposeAmount = new Vector2(actionDrag.x, 0);			
		}
		else
		{
			actionTransposeAmount = new Vector2(Vector3.Dot(selectionControlsRightNormalised, actionDrag), 0);
		}

		// Example: a local x drag of 4 becomes a shear amount of (0.2, 0).
		actionTransposeAmount *= .05f;
	    foreach (GameObject shape in selectedShapes)
	    {
	        ViewShape viewShape = shape.GetComponent<ViewShape>();
	        // Every selected shape shears about the same selectionActionPivot, so the group moves
	        // as one piece.
	        viewShape.Shear(selectionActionPivot, actionTransposeAmount, currentTime);
	    }
		
		// Keep the 'thumb handle' attached
		CalculateBounds();

		primaryActionView.RemoveWireframeObject();
	}
	
	
	/// <summary>
	/// Rotate the currently selected shapes around the 'up' axis
	/// </summary>
	public void RotateShape(Vector3 currentMousePos, Vector3 previousMousePos)
	{
		// As usual, we work through the primary action shape
		if (selectedShapes.Count <= 0)
		{
			// An empty selection returns before ActionBegun, so no undo snapshot is taken for a
			// rotate that cannot happen.
			return;
		}

		ActionBegun();
		
		if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedRotate)
		{
			_usedRotate = true;
			SocialManager.Instance.AwardPoints("used_control_rotate", null, false);
		}
				
		GameObject primaryActionShape = GetGroupKing();
		if (primaryActionShape == null)
		{
		    Debug.LogWarning("Attempted rotate with no shape selected. Should never get here!");
		    return;			
		}
		ViewShape primaryActionView = primaryActionShape.GetComponent<ViewShape>();
		
		// Work out the action's final rotation
		Vector3 actionDrag = primaryActionShape.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
		actionDrag.y *= -1;
		
		Vector3 basePoint = Vector3.zero;
		Vector3 baseAxis = Vector3.zero;
		// Outside roving mode the pivot is the selection bounds' centre pushed out to its +z face
		// in the primary shape's frame, and the axis is that shape's forward. In roving mode the
		// pivot is offset by the extents scaled per component by a combination of the control
		// direction vectors, and the axis is the controls' forward turned by
		// currentSelectionRotation.
		if (_mode != EnuManipulationMode.RovingControls)
		{
			Matrix4x4 activePointTransform = primaryActionShape.transform.localToWorldMatrix;
			basePoint = activePointTransform.MultiplyPoint(currentSelectionBounds.center + new Vector3(0, 0, currentSelectionBounds.extents.z));
			baseAxis = primaryActionShape.transform.forward;
		}
		else
		{
		    // Vector3.Scale multiplies component by component, e.g. extents (2,3,4) scaled by
		    // (0,0,1) gives an offset of (0,0,4) from the centre.
		    Vector3 scaledExtents = Vector3.Scale(currentSelectionBounds.extents, (selectionTopLeftNormalised - (selectionControlsUpNormalised) + selectionControlsRightNormalised));
			basePoint = primaryActionShape.transform.localToWorldMatrix.MultiplyPoint(currentSelectionBounds.center + scaledExtents);
		    baseAxis = currentSelectionRotation * selectionControlsForwardNormalised;
		}
		
		Debug.DrawRay(basePoint, Vector3.back * 20, Color.magenta);
		
		// Find the angle of rotation of the current drag against the previous one
		Vector3 previousArm = previousMousePos - basePoint;
		Vector3 currentArm = currentMousePos - basePoint;

		// Vector3.Angle is unsigned (0 to 180), so the sign comes from testing which side of
		// previousArm × baseAxis the current arm lies on; a 10 degree drag on the negative side
		// becomes -10.
		float angle = Vector3.Angle(previousArm, currentArm);
		Vector3 rotationDirection = Vector3.Cross(previousArm, baseAxis);
		if (Vector3.Dot(currentArm, rotationDirection) < 0)
		{
			angle = -angle;
		}
		
		// Rotate all the currently selected shapes about the active point by that much
	    foreach (GameObject shape in selectedShapes)
	    {
	        ViewShape viewShape = shape.GetComponent<ViewShape>();
	        // The planar path passes the signed angle straight to Rotate, while the roving path
	        // builds a quaternion about baseAxis from -angle, so the two modes use opposite sign
	        // conventions for the same drag.
	        if (_mode != EnuManipulationMode.RovingControls)
	        {
	            viewShape.Rotate(basePoint, angle, currentTime);
	        }
	        else
	        {
	            viewShape.Rotate3D(basePoint, Quaternion.AngleAxis(-angle, baseAxis), currentTime);
	        }
		}
		
		// For a gear, each connected gear that is not touching the primary gear is also turned by
		// the same angle. Its pivot comes from the primary gear's collision-mesh bounds (centre
		// pushed to the +z face) but is mapped through the connected shape's own transform.
		if (primaryActionView.IsGear)
		{
			// need to rotate all the non spokes as well, and prevent the gear being moved with setting connectedness as false
			foreach (ViewShape viewShape in primaryActionView.connectedShapes)
			{
				if (primaryActionView.IsGear && viewShape.IsGear && !primaryActionView._gearGen.gear.isTouching(viewShape._gearGen.gear))
				{
					Bounds shapesMeshBound = primaryActionView.meshForCollision.bounds;
                    Vector3 spokePoint;
                    Matrix4x4 activePointTransform = viewShape.transform.localToWorldMatrix;
                    spokePoint = activePointTransform.MultiplyPoint(shapesMeshBound.center + new Vector3(0, 0, shapesMeshBound.extents.z));
					viewShape.Rotate(spokePoint, angle, currentTime);
				}
			}
		}

		// Keep the 'thumb handle' attached
		CalculateBounds();
	}
	
	/// <summary>
	/// Extrude the currently selected shapes in their local forward Z direction
	/// </summary>
	public void ExtrudeShape(Vector3 currentMousePos, Vector3 previousMousePos, float forcedZDimension = -1, GameObject joinedShape = null)
	{
		// As usual, we work through the primary action shape	
		if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedExtrude)
		{
			_usedExtrude = true;
			SocialManager.Instance.AwardPoints("used_control_extrude", null, false);
		}
		
		ActionBegun();
		
		// Passing joinedShape makes the extrusion run on that shape instead of the group king;
		// this is how the method recurses to a joined partner.
		GameObject primaryActionShape = joinedShape == null ? GetGroupKing() : joinedShape;
		if (primaryActionShape == null)
		{
		    Debug.LogWarning("Attempted extrude with no shape selected. We should never get here!");
		    return;
		}
		ViewShape primaryActionView = primaryActionShape.GetComponent<ViewShape>();

		Vector3 actionDrag = primaryActionShape.transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
	    // Only the local z part of the drag is kept, so extrusion never moves shapes sideways.
	    actionDrag.x = 0.0f;
	    actionDrag.y = 0.0f;

		// In a recursive call joinedShape is non-null, so joinedShapeView is null and no further
		// partner is looked up; recursion stops after one level.
		ViewShape joinedShapeView = joinedShape == null ? primaryActionView.GetJoinedShape() : null;
		// Only a hinged rod between the pair is found here; its config joints are removed and its
		// height refreshed before resizing, and ActionComplete re-adds hinge joints after an
		// Extrude.
		ConnectingRod connectingRodView = joinedShapeView != null ? GearsManager.Instance.GetShapesConnectingRod(primaryActionView, joinedShapeView, ConnectingRod.ConnectionType.hingedRod) : null;

		if (primaryActionView.GetMeshInfo().meshType == DataModel.MeshType.Gear)
		{
			// Gear pinholes are hidden while extruding; ActionComplete decides their visibility
			// again with HasRoomForPinholes for Extrude actions.
			primaryActionView.gearPinholesVisible = false;
			primaryActionView.gearMeshUpdated = true;
		}

		if (joinedShapeView != null)
		{
			if (joinedShapeView.IsGear)
			{
				joinedShapeView._gearGen.gear.GetComponent<ViewShape>().gearPinholesVisible = false;
				joinedShapeView._gearGen.gear.GetComponent<ViewShape>().gearMeshUpdated = true;
			}
			if (connectingRodView != null)
			{
				connectingRodView.RemoveAllConfigJoints(false);
				connectingRodView.RefreshHeight();
			}
		}

		// Depth ratio: a free drag gives (originalZ - dz) / originalZ, e.g. originalZ 10 and dz -2
		// gives 1.2 (depth 12); a forced size gives forced / originalZ, e.g. 5 / 10 = 0.5. The
		// value -1 means no forced size.
		float originalZ = currentSelectionBounds.size.z;
		float scaler;

		if (forcedZDimension == -1)
		{
			scaler = (originalZ - actionDrag.z) / originalZ;
		}
		else
		{
			scaler = forcedZDimension / originalZ;
		}

		#region CLAMP SCALING
		
		// Clamps the resulting depth rather than the ratio: if minimumShapeHeight were 1 and
		// originalZ 10, a ratio of 0.05 (depth 0.5) becomes 0.1. Only the non-gear branch below
		// uses scaler; gears are sized through actionDrag.z.
		if (editCanvasSaveInfo.designType == EnuDesignType.Gears)
		{
		    if (originalZ * scaler < GearsManager.Instance.minimumGearThickness)
			{
				scaler = GearsManager.Instance.minimumGearThickness / originalZ;
			}
			if (originalZ * scaler > GearsManager.Instance.maximumGearThickness)
			{
				scaler = GearsManager.Instance.maximumGearThickness / originalZ;
			}
		}
		else
		{
			// "normal" mode
			if (originalZ * scaler < minimumShapeHeight)
			{
				scaler = minimumShapeHeight / originalZ;
			}
			if (originalZ * scaler > maximumShapeHeight)
			{
				scaler = maximumShapeHeight / originalZ;
			}
		}
		#endregion

		Vector3 basePoint;
		Matrix4x4 activePointTransform = primaryActionView.transform.localToWorldMatrix;
		// The selection bounds' centre moved to its +z face, in the primary shape's frame, is the
		// origin passed to Scale for every non-gear shape.
		basePoint = activePointTransform.MultiplyPoint(currentSelectionBounds.center + new Vector3(0, 0, currentSelectionBounds.extents.z));

	    foreach (GameObject shape in selectedShapes)
	    {
	        ViewShape viewShape = shape.GetComponent<ViewShape>();
		    // The branch is chosen from each shape's own mesh type, but the gear branch extrudes
		    // and moves primaryActionView rather than the loop's shape.
		    DataModelMesh meshData = MeshManager.Instance.GetMeshData(viewShape.dataModelShape.modelBase.meshUID);
	        if (meshData.meshType == DataModel.MeshType.Gear)
	        {
		        if (forcedZDimension != -1)
		        {
			        // A forced size is turned into a drag equal to current thickness minus target,
			        // e.g. thickness 6 and target 4 give dz 2, matching the free-drag sign where a
			        // positive dz thins the shape.
			        actionDrag.z = primaryActionView._gearGen.thickness - forcedZDimension;
		        }

		        // Extrude returns the z change it actually applied, which replaces the requested
		        // drag; the shape is then moved by half of that in its local z, e.g. a change of 2
		        // moves it (0,0,1) locally before conversion to world space.
		        actionDrag.z = primaryActionView.Extrude(actionDrag.z, currentTime);
		        
		        // primaryActionView is the action shape and if there was thickness change - then move the shape
		        Vector3 correctedActionDrag = primaryActionShape.transform.localToWorldMatrix.MultiplyVector(0.5f * actionDrag);
		        primaryActionView.Move(correctedActionDrag, currentTime);

		        // The partner is extruded only when this gear's thickness really changed, so a
		        // clamped or zero step does not propagate.
		        if (joinedShapeView != null && actionDrag.z != 0)
		        {
			        ExtrudeShape(currentMousePos, previousMousePos, forcedZDimension, joinedShapeView.gameObject);
		        }
		        
		        if (connectingRodView)
		        {
			        connectingRodView.RefreshPins();
		        }
		        
		        // With a forced size on a gear, the action is finished inside this call by setting
		        // Extrude as the action type and running ActionComplete, which regenerates
		        // pinholes and rods.
		        if (forcedZDimension != -1 && primaryActionView.IsGear)
		        {
			        currentShapeAction = ShapeActionType.Extrude;
			        ActionComplete();
		        }
	        }
	        else
	        {
				viewShape.Scale(basePoint, new Vector3(1, 1 , scaler), false, currentTime);
				
				if (forcedZDimension != -1 && !primaryActionView.IsGear)
				{
					primaryActionView.meshForCollision = primaryActionView.meshForDisplay;
				}

				// Unlike the gear branch, non-gear shapes recurse to the partner whenever one
				// exists, even if scaling changed nothing.
				if (joinedShapeView != null)
				{
					ExtrudeShape(currentMousePos, previousMousePos, forcedZDimension, joinedShapeView.gameObject);
				}

				if (connectingRodView)
				{
					connectingRodView.RefreshPins();
				}
	        }
		}
		
		CalculateBounds();
	}
	
	
	/// <summary>
	/// Raise the currently selected shapes in the Y global axis
	/// </summary>
	public void RaiseShape(Vector3 currentMousePos, Vector3 previousMousePos)
	{
		// Raising is disabled in gear designs, before any undo snapshot or points award.
		if (GetDesign().designType == EnuDesignType.Gears)
		{
			return;
		}
		
		// As usual, we work through the primary action shape
		ActionBegun();

		if (SocialManager.Instance.m_bIsConnectedToInternet && !_usedRaise)
		{
			_usedRaise = true;
			SocialManager.Instance.AwardPoints("used_control_raise", null, false);
		}
		
		if (GetGroupKing() == null)
		{
		    Debug.LogWarning("Attempted RaiseShape with nothing selected. Should never get here!");
		    return;			
		}

		// The drag's component along the group king's local z axis, mapped back to world space, is
		// the raise: a local drag of (3,1,2) becomes 2 local units along that axis.
		Vector3 actionDrag = GetGroupKing().transform.worldToLocalMatrix.MultiplyVector(currentMousePos - previousMousePos);
	    actionDrag.x = 0.0f;
	    actionDrag.y = 0.0f;

		Vector3 raiseAmount = GetGroupKing().transform.localToWorldMatrix.MultiplyVector(actionDrag);

	    foreach (GameObject shape in selectedShapes)
		{
			ViewShape viewShape = shape.GetComponent<ViewShape>();
			viewShape.Move(raiseAmount, currentTime, false, true);
		}
		
		// Keep the 'thumb handle' attached
		CalculateBounds();
	}

	/// <summary>
	/// Puts the selected shapes down etc
	/// </summary>
	public void ResetRaise(bool stackOnShapes = true)
	{
		if (GetDesign().designType == EnuDesignType.Gears)
		{
			return;
		}
		
		// ANY selected shapes will need taking care of
	    if ((selectedShapes.Count == 0) || (selectedShapes[0] == null))
	    {
	        Debug.LogWarning("ResetRaise attempted with nothing selected. Should never get here");
	        return;
	    }

	    GameObject primaryActionShape = selectedShapes[0];
		ViewShape primaryActionView = primaryActionShape.GetComponent<ViewShape>();
	    Bounds absBounds = primaryActionView.meshForDisplay.bounds;

		Vector3 basePoint;
		Matrix4x4 activePointTransform = primaryActionShape.transform.localToWorldMatrix;
		basePoint = activePointTransform.MultiplyPoint(absBounds.center + new Vector3(0, 0, absBounds.extents.z));

		bool placedOnShape = false;
		Vector3 snapPoint = Vector3.zero;
		if (stackOnShapes)
		{
			// A mask with only the "Shapes" layer bit set, so the rays ignore everything else.
			int drawableShapesMask = 1 << LayerMask.NameToLayer("Shapes");

			// Backwards
			Ray ray = new Ray(basePoint - 100 * primaryActionShape.transform.forward, primaryActionShape.transform.forward);
			
			// We can keep shooting rays further back until we don't hit the originating shape
			RaycastHit hitInfo;
		    // If the first cast hits nothing, placedOnShape stays false and nothing moves.
		    if (Physics.Raycast(ray, out hitInfo, Mathf.Infinity, drawableShapesMask))
			{
				placedOnShape = true;
				// Hits on the shape itself or any shape parented under it are skipped by
				// restarting the ray surfaceThicknessThreshold past the hit; if a restarted cast
				// misses, placedOnShape becomes false and the stale snapPoint is never used.
				while (placedOnShape && (hitInfo.collider.gameObject == primaryActionShape || ShapeHasParent(hitInfo.collider.gameObject, primaryActionShape)))
				{
					ray.origin = hitInfo.point + surfaceThicknessThreshold * primaryActionShape.transform.forward;
					placedOnShape = Physics.Raycast(ray, out hitInfo, Mathf.Infinity, drawableShapesMask);
				}

				snapPoint = hitInfo.point;
			}
		}
		else
		{
			// Doesn't have to be placed on the turntable, just anywhere beneath us
			placedOnShape = true;
			// Without stacking, the target is the z = 0 plane under the base point, e.g. base
			// point (1,2,5) gives a move of (0,0,-5).
			snapPoint = new Vector3(basePoint.x, basePoint.y, 0);
		}

		if (placedOnShape)
		{
			foreach (GameObject shape in selectedShapes)
			{
				ViewShape viewShape = shape.GetComponent<ViewShape>();
				// Every selected shape gets the same offset, so the group keeps its shape while
				// its base lands on the snap point.
				viewShape.Move(snapPoint - basePoint, currentTime);
			}		
		}

		CalculateBounds();
		// Set directly rather than through ActionBegun, so no undo snapshot is taken by this
		// method.
		anyActionMade = true;
	}

	/// <summary>
	/// Walks the parent chain by ID: -1 ends it with false, a direct match gives true, otherwise
	/// the first shape in shapes whose shapeID equals the parent ID is tested recursively. It also
	/// returns false if either object lacks a ViewShape or the parent ID matches no listed shape.
	/// </summary>
	public bool ShapeHasParent(GameObject shapeToTest, GameObject parent)
	{
		ViewShape viewShapeOne = shapeToTest.GetComponent<ViewShape>();
		ViewShape viewShapeParent = parent.GetComponent<ViewShape>();

		if (viewShapeOne != null && viewShapeParent != null)
		{
			if (viewShapeOne.dataModelShape.modelBase.parentShapeID == -1)
			{
				return false;
			}
			
			if (viewShapeOne.dataModelShape.modelBase.parentShapeID == viewShapeParent.dataModelShape.modelBase.shapeID)
			{
				return true;
			}

			foreach (GameObject shape in shapes)
			{
				ViewShape viewShapeTwo = shape.GetComponent<ViewShape>();
				if (shape != shapeToTest && (viewShapeOne.dataModelShape.modelBase.parentShapeID == viewShapeTwo.dataModelShape.modelBase.shapeID))
				{
					return ShapeHasParent(shape, parent);
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Whether or not objects are in the same gorup
	/// </summary>
	public bool ShapeInGroup(GameObject shape1, GameObject shape2)
	{
		ViewShape viewShape1 = shape1.GetComponent<ViewShape>();
		ViewShape viewShape2 = shape2.GetComponent<ViewShape>();

		if (viewShape1 != null && viewShape2 != null)
		{
			// The same shape compared with itself is always in its group. For two different shapes
			// the groupUIDs are compared only when shape1's groupUID is not String.Empty, so
			// ungrouped pairs return false.
			if ((viewShape1 == viewShape2) || viewShape1.dataModelShape.modelBase.groupUID != String.Empty)
			{
				return (viewShape1.dataModelShape.modelBase.groupUID == viewShape2.dataModelShape.modelBase.groupUID);
			}
		}

		return false;
	}

	/// <summary>
	/// Rotate all shapes in 3D.  
	/// Currently not hooked up as a mouse option
	/// </summary>
	public void RotateShape3D(Vector3 currentMousePos, Vector3 previousMousePos, Vector3 allowedAxes, bool useCameraAxis)
	{
		// The target is picked in priority order: an importer object while the importer panel is
		// open, else the poser's current bone in avatar designs, else the group king.
		bool rotatingParticipant = MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.CurrentObject != null;
		bool rotatingCharacter = false;

		if (!rotatingParticipant && editCanvasSaveInfo.designType == EnuDesignType.Avatar)
		{
				rotatingCharacter = true;
		}

		GameObject primaryActionShape = rotatingParticipant ? MeshImporter.Instance.CurrentObject : rotatingCharacter ? Controller.Instance.characterPoser.CurrentBone : GetGroupKing();

		if (primaryActionShape == null)
		{
		    Debug.LogWarning("Null shape in RotateShape3D");
		    return;			
		}

		ViewShape primaryActionView = rotatingCharacter ? null : primaryActionShape.GetComponent<ViewShape>();

		Vector3 basePoint = primaryActionShape.transform.position;
		
		Vector3 activePoint;
		if (rotatingCharacter)
		{
			activePoint = primaryActionShape.transform.position;
		}
		else
		{
			Matrix4x4 activePointTransform = primaryActionShape.transform.localToWorldMatrix;
			// Pivot: the bone's position for characters, the display-mesh bounds centre for an
			// imported object, otherwise the selection bounds' centre, each in world space.
			activePoint = activePointTransform.MultiplyPoint(rotatingParticipant ? primaryActionView.meshForDisplay.bounds.center : currentSelectionBounds.center);
		}

		
		// Find the angle of rotation of the current drag against the previous one
		Vector3 previousArm = previousMousePos - activePoint;
		Vector3 currentArm = currentMousePos - activePoint;

		float angle = Vector3.Angle(previousArm, currentArm);

		Quaternion exactRotation = Quaternion.identity;

		// With more than one axis allowed, pick the one that best faces the editor camera
		if (allowedAxes.sqrMagnitude > 1)
		{
			float zDot = Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, primaryActionShape.transform.right);
			float yDot = Vector3.Dot (ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, primaryActionShape.transform.up);
			if (Mathf.Abs (zDot) > Mathf.Abs (yDot)) {
				allowedAxes = Vector3.right;
			} else {
				allowedAxes = Vector3.forward;
			}
		}

		Vector3 rotationAxis;
		// Mapping of allowedAxes: x selects transform.right, y selects transform.forward and
		// anything else, including Vector3.forward, selects transform.up.
		if (allowedAxes.x == 1)
		{
			rotationAxis = primaryActionShape.transform.right;
		}
		else if (allowedAxes.y == 1)
		{
			rotationAxis = primaryActionShape.transform.forward;
		}
		else
		{
			rotationAxis = primaryActionShape.transform.up;
		}

		Vector3 circleSpinRotationDirection = Vector3.Cross(previousArm, -rotationAxis);

		if (Vector3.Dot(currentArm, circleSpinRotationDirection) < 0)
		{

			angle = -angle;
		}

		Vector3 rotCamToCenter = activePoint - (rotatingParticipant ? 
		                                        MeshImporter.Instance.modelCamera.transform.position 
		                                        : 
		                                        ReferenceManagerSplash.Instance.editorShapesCamera.transform.position);

		rotCamToCenter.Normalize();

		// Unless the axis points within about 26 degrees of the camera-to-pivot line (|dot| at
		// least 0.9), the arm angle is replaced by the drag projected onto axis × view direction
		// at -3 degrees per unit: a projection of 2 gives -6 degrees.
		float testRot = Vector3.Dot (rotationAxis, rotCamToCenter);
		float testRotFlipped = Mathf.Abs(testRot);
	    if (testRotFlipped < 0.9f) // Just need special handling in this case, but skip directly facing up/down ones
		{
			Vector3 rotationAxisCrossDesiredRotationAxis = Vector3.Cross(rotationAxis, rotCamToCenter);
			float rotAmount = Vector3.Dot(rotationAxisCrossDesiredRotationAxis, currentMousePos - previousMousePos);
			
			float testRotationMultiplier = 60;
			float testRotRot = -180*rotAmount/testRotationMultiplier;
			angle =  testRotRot;

			Debug.DrawRay (activePoint, rotationAxis*10, Color.blue, 2);
			Debug.DrawRay (activePoint, rotationAxisCrossDesiredRotationAxis*10, Color.cyan, 2);
			Debug.DrawLine(previousMousePos, currentMousePos, Color.green, 2);
			Debug.DrawRay(activePoint, circleSpinRotationDirection, Color.black, 2);
		}

		// Rotate all the currently selected shapes about the active point by that much
			if (MeshImporter.Instance.AcceptingRotation)
			{
				MeshImporter.Instance.currentRotationDrag += angle;
				// Which is the nearest snap increment
				int currentAngleIncrement = (int)Mathf.Round(MeshImporter.Instance.currentRotationDrag/MeshImporter.Instance.rotationSnapIncrement) * MeshImporter.Instance.rotationSnapIncrement;

				angle = 0;
				if (currentAngleIncrement != MeshImporter.Instance.previousAngleIncrement)
				{
					// Then snap
					MeshImporter.Instance.previousAngleIncrement = currentAngleIncrement;
					MeshImporter.Instance.currentRotationDrag = 0;
					angle = currentAngleIncrement;
				}

				// From here the snapped step replaces the raw drag angle, and it is applied only
				// on the update where the step changes.

				if (angle != 0)
				{
					// ShowSnapRotation is given the negated whole-degree step.
					int snapAngle = -(int)angle;
					MeshImporter.Instance.ShowSnapRotation(allowedAxes, snapAngle);
				}
			}


		exactRotation = Quaternion.AngleAxis(angle, rotationAxis);


		if (rotatingCharacter)
		{
			// Move the actual bone avatar poser shape
				GameObject bone = Controller.Instance.characterPoser.CurrentBone;
				// Pre-multiplying applies the new rotation about the world-space axis on top of
				// the bone's current world rotation.
				Quaternion newRotation = exactRotation * bone.transform.rotation;
				bone.transform.rotation = newRotation;
				Controller.Instance.characterPoser.isPosed = true;
				Controller.Instance.characterPoser.needsBoneRotationUpdate = true;

				// While online, posing awards points at most once per three minutes, measured from
				// lastHasPosedDailyCheck.
				if (SocialManager.Instance.m_bIsConnectedToInternet && DateTime.Now > Controller.Instance.characterPoser.lastHasPosedDailyCheck.AddMinutes(3))
				{
					
					Controller.Instance.characterPoser.lastHasPosedDailyCheck = DateTime.Now;
					SocialManager.Instance.AwardPoints("pose_character", null, false);
				}
		}
		else
		{
			if (rotatingParticipant)
			{
					primaryActionView.Rotate3D(activePoint, exactRotation, currentTime);
			}
			else
			{
				foreach (GameObject shape in selectedShapes)
				{
					ViewShape viewShape = shape.GetComponent<ViewShape>();
					viewShape.Rotate3D(activePoint, exactRotation, currentTime);
				}
			}
			
			// Keep the 'thumb handle' attached
			rotatingParticipant = false; // Keep this explicit because it controls whether to recalc bounds here
			if (!rotatingParticipant)
			{
				CalculateBounds();
			}
		}
		
		if (!rotatingParticipant)
		{
			anyActionMade = true;	
		}
	}
	
	/// <summary>
	/// Make the object upside normally and not rotated to weird angles.
	/// </summary>
	public void Reset3DRotation(GameObject shape)
	{
		if (shape == null)
		{
			Debug.LogWarning("Null shape to Reset3DRotation");
			return;
		}
		
		ViewShape viewShape = shape.GetComponent<ViewShape>();
		Bounds absBounds = viewShape.meshForCollision.bounds;

		Vector3 basePoint = shape.transform.position;
		Matrix4x4 activePointTransform = shape.transform.localToWorldMatrix;
		// World position of the collision-bounds centre before the reset; the move below returns
		// that centre here after rotating.
		Vector3 activePoint = activePointTransform.MultiplyPoint(absBounds.center);

		// Refreshing state
		viewShape.dataModelShape.SetSnapRotation(Quaternion.identity, currentTime);
		
		// Rotate all the currently selected shapes about the active point by that much
		Quaternion previous = viewShape.transform.rotation;
	    float rotation = viewShape.dataModelShape.GetRotation(currentTime);
        // Replaces any 3D tilt with a pure rotation about -z by the model's stored angle for
        // currentTime.
        viewShape.transform.localRotation = Quaternion.AngleAxis(rotation, -Vector3.forward);
        // The world-space change from the old rotation to the new one, which child shapes then
        // receive about the shape's position.
        Quaternion newRotation = viewShape.transform.rotation * Quaternion.Inverse(previous);
	    
		viewShape.RotateAllChildShapes(viewShape.transform.position, newRotation, currentTime);
		
		// Keep the 'thumb handle' attached
		Vector3 centerDiff = activePoint - basePoint;
		Vector3 rotatedCenterDiff = newRotation * centerDiff;
		// The shape turns about its transform position, which carries the bounds centre to base +
		// newRotation * centerDiff; adding centerDiff - newRotation * centerDiff brings it back to
		// activePoint.
		Vector3 movementNeeded = centerDiff - rotatedCenterDiff;
		viewShape.Move(movementNeeded, currentTime);

		CalculateBounds();
		
		anyActionMade = true;
	}
	
	/// <summary>
	/// Stores the bounds and other temporary action state if it is the first time it's called
	/// </summary>
	public void ActionBegun()
	{
		// For the auto-save to be fully effective, we need to not save the action state until it actually adjusts something 
		// e.g. when I tap it adds undo state, which isn't good - because there is no change 

		if (!anyActionMade)
		{
			previousSelectionBounds = new Bounds(currentSelectionBounds.center,currentSelectionBounds.size);
			unSnappedSelectionBounds = new Bounds(currentSelectionBounds.center, currentSelectionBounds.size);
			previousSelectionRotation = currentSelectionRotation;

			if (GetGroupKing() != null)
			{
				// To retain positional and scale reset
				previousLocalPosition = GetGroupKing().transform.localPosition;

				// Just for a scale change point return
				ViewShape viewShape = GetGroupKing().GetComponent<ViewShape>();
				if (viewShape != null)
				{
					previousScale = viewShape.dataModelShape.GetScale(currentTime);
				}
			}
		}
		
		// Set on every call, so later calls within the same action skip the snapshot until
		// ActionComplete clears it.
		anyActionMade = true;

		// In gear designs machine power is toggled off on every call, not just the first.
		if (GetDesign().designType == EnuDesignType.Gears)
		{
			GearsManager.Instance.ToggleMachinePower(false, true, true);
		}

	    // Gears are skipped; every other shape gets ActionBegun, and CSG shapes are re-evaluated
	    // on each drag update.
	    foreach (GameObject shape in Instance.shapes)
		{
			ViewShape viewShape = shape.GetComponent<ViewShape>();
			
			if (viewShape.IsGear)
			{
				continue;
			}

			viewShape.ActionBegun();
			if (viewShape.dataModelShape.GetCSGType() != ModifierType.None)
			{
				viewShape.EvaluateShape(currentTime);
			}
		}
	}

	/// <summary>
	/// Shape manager puts the previous transform back into place if it changed, and puts the selection manager into its normal mode
	/// </summary>
	/// <returns>True if an undo frame is created, so it knows to push the resultant temporary design state to the editcanvas clone - plus a backup file</returns>
	public bool ActionComplete()
	{
		// The action type is read before being reset to None, because the rest of the method
		// branches on it.
		ShapeActionType actionType = currentShapeAction;
		
		GameObject actionedShape;
		// The actioned shape is the first selected shape, or failing that the first moving
		// unselected object, or null.
		if (selectedShapes.Count > 0)
		{
		    actionedShape = selectedShapes[0];
		}
		else
		{
		    actionedShape = unselectedObjectsMoving.Count > 0 ? unselectedObjectsMoving[0] : null;
		}

		currentShapeAction = ShapeActionType.None;

		// Without save info the method returns early with currentShapeAction already None but
		// anyActionMade left as it was.
		if (editCanvasSaveInfo == null)
		{
			return false;
		}

		// Objects moved without being selected lose their selected flag and the list is emptied
		// for the next action.
		foreach (GameObject shape in unselectedObjectsMoving)
		{
			if (shape != null)
			{
				ViewShape viewShape = shape.GetComponent<ViewShape>();
				viewShape.Selected = false;
			}
		}
		unselectedObjectsMoving.Clear();

		// Just don't need the hassle if nothing happened! Also prevents the undo state being wiped by fudging of state each action!
		if (anyActionMade && actionType != ShapeActionType.None) 
		{
			editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
			Debug.Log("SetDesignPrintable ActionComplete");
			PrinterManager.Instance.SetDesignPrintable(true);

			// Propagate this, actions are what it's looking for in terms of UI refresh
			if (actionType != ShapeActionType.CameraOrbit && actionType != ShapeActionType.CameraPan && actionType != ShapeActionType.CameraZoom)
			{
				DesignManager.Instance.actions++;
			}
		}

		// Cleared so the next ActionBegun takes a fresh snapshot.
		anyActionMade = false;
		
		if (editCanvasSaveInfo.designType == EnuDesignType.ParticipantModel ||
		    editCanvasSaveInfo.designType == EnuDesignType.Shaper || 
		    editCanvasSaveInfo.designType == EnuDesignType.ToyDesigner || 
		    editCanvasSaveInfo.designType == EnuDesignType.Gears)
		{

			// The clear and finish shields are shown only when the design is empty.
			bool actionSelection = DesignManager.Instance.DesignIsEmpty(editCanvasSaveInfo);
			if (ShapePanelManager.Instance != null)
			{
				ShapePanelManager.Instance.clearButtonShield.SetActive(actionSelection);
				ShapePanelManager.Instance.finishButtonShield.SetActive(actionSelection);
			}

			bool isGears = editCanvasSaveInfo.designType == EnuDesignType.Gears;
            
			// csg boolean changes whether all the shapes beneath become invisisble as they are removed from the boolean change
			foreach (GameObject shape in ShapeManager.Instance.shapes)
			{
				if (shape == null)
				{
					continue;
				}

				ViewShape view = shape.GetComponent<ViewShape>();
				
				if (view.IsGear || view.dataModelShape.modelBase.wasMergedByBoolean)
				{
					continue;
				}
				
				view.mergedByCSG = ModifierType.None;
				view.GetComponent<Renderer>().enabled = true;
			}

			foreach (GameObject shape in ShapeManager.Instance.shapes)
			{
				if (shape == null)
				{
					continue;
				}

				ViewShape view = shape.GetComponent<ViewShape>();
				
				if (view.IsGear || view.dataModelShape.modelBase.wasMergedByBoolean)
				{
					continue;
				}
							
				// In non-gear designs every CSG shape is marked pending; pending shapes are then
				// evaluated, with the loading indicator shown except in gear designs outside the
				// STL toy editor.
				if (view.dataModelShape.GetCSGType() != ModifierType.None && !isGears && !view.dataModelShape.modelBase.wasMergedByBoolean)
				{
					view.evaluationPending = true;
				}

				bool isToyEditor = SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType == EnuProductType.STLFile;
				if (view.evaluationPending)
				{
					if (!isGears || isToyEditor)
					{
						ShowLoadingIndicator();
					}
					
					view.EvaluateShape(currentTime);
				}
			}
			
			EvaluateMode();

			// Non-gear designs of these types return true here; gear designs continue to the gear
			// handling below.
			if (!isGears)
			{
				return true;
			}
		}
		
		// The gear branch acts only when the actioned shape has pin subtractors. gearGen requests
		// a power-flow update after a Move or after a Scale that separates connected gears, and
		// ggp requests tooth and pinhole regeneration after Scale, Extrude or AdjustGear.
		if (editCanvasSaveInfo.designType == EnuDesignType.Gears)
		{
			// Turn the power flow back on if it was switched off for this gear editor session
			if (GearsManager.Instance.restoreMachinePower)
			{
				GearsManager.Instance.ToggleMachinePower(true, false, false);
			}

			bool gearGen = actionType == ShapeActionType.Move;
			bool ggp = actionType == ShapeActionType.Scale || actionType == ShapeActionType.Extrude || actionType == ShapeActionType.AdjustGear;

			if (actionedShape != null)
			{
				ViewShape viewAction =  actionedShape.GetComponent<ViewShape>();
			    if (viewAction.pinSubtractors.Count > 0)
			    {
			        if (viewAction.IsGear)
			        {
						// A custom gear that is being aligned is regenerated even for other action
						// types.
						if (!ggp && viewAction.dataModelMesh.meshName.Contains("custom"))
						{
							ggp = viewAction.aligningGearInProgress;
						}
			            if (ggp)
						{
							// A Move that changed the tooth count of an unconnected gear restores
							// the stored count; -1 marks no stored count and is written back
							// afterwards.
							if (actionType == ShapeActionType.Move && viewAction.dataModelShape.modelBase.toothCount != viewAction._gearGen.gear.toothCountBeforeMove && viewAction._gearGen.gear.toothCountBeforeMove != -1 && viewAction.connectedShapes.Count == 0)
							{
								viewAction.dataModelShape.modelBase.toothCount = viewAction._gearGen.gear.toothCountBeforeMove;
							}
							viewAction._gearGen.gear.toothCountBeforeMove = -1;
							viewAction.GearToothCountRefresh();
							// The result of HasRoomForPinholes is stored directly as the
							// visibility flag.
							viewAction.gearPinholesVisible = viewAction.HasRoomForPinholes();
							if (viewAction.gearPinholesVisible)
							{
								viewAction.GearPinholeRefresh();
							}
						}
						if (viewAction.aligningGearInProgress)
						{
							GearsManager.Instance.ProcessViewShapeUpdates(viewAction, true, true);
						}
			            viewAction.aligningGearInProgress = false;
						
			            if (viewAction.gearPinholesVisible)
			            {
							foreach (GameObject subtractorPin in viewAction.pinSubtractors)
							{
								if (subtractorPin != null)
								{
									subtractorPin.GetComponent<Collider>().enabled = false;
									subtractorPin.GetComponent<Collider>().enabled = true;
								}
							}
			            }

			            // A Scale that leaves the gear no longer touching its connected gear marks
			            // the pair as disconnected and triggers a power-flow update.
			            if (actionType == ShapeActionType.Scale)
			            {
			                ViewShape gearConnected = GearsManager.Instance.GetGearConnectedToThisGear(viewAction._gearGen.gear);
			                if (gearConnected != null && !viewAction._gearGen.gear.isTouching(gearConnected._gearGen.gear))
			                {
			                    GearsManager.Instance.SetShapesConnectedState(false, viewAction, gearConnected, false);
			                    gearGen = true;
			                }
			            }
			        }
			        if (actionType == ShapeActionType.Extrude || actionType == ShapeActionType.Move)
			        {
			            ViewShape joinedShape = viewAction.GetJoinedShape();
			            if (joinedShape != null)
			            {
			                // After an Extrude a joined gear is regenerated and its pinholes
			                // decided again, matching the pinholes hidden during ExtrudeShape.
			                if (joinedShape.IsGear && actionType == ShapeActionType.Extrude)
			                {
			                    joinedShape._gearGen.ggp.GenerateGear(joinedShape._gearGen);
			                    joinedShape.gearPinholesVisible = joinedShape.HasRoomForPinholes();
			                    
			                    if (joinedShape.gearPinholesVisible)
			                    {
			                        joinedShape.GearPinholeRefresh();
			                        foreach (GameObject subtractorPin in joinedShape.pinSubtractors)
			                        {
			                            if (subtractorPin != null)
			                            {
			                                subtractorPin.GetComponent<Collider>().enabled = false;
			                                subtractorPin.GetComponent<Collider>().enabled = true;
			                            }
			                        }
			                    }
			                }

			                ConnectingRod connectingRodView = GearsManager.Instance.GetShapesConnectingRod(viewAction, joinedShape, ConnectingRod.ConnectionType.hingedRod);
			                if (actionType == ShapeActionType.Extrude)
			                {
					            // Falls back to a joining rod when no hinged rod links the pair;
					            // hinge joints removed during extrusion are re-added only for a
					            // hinged rod.
					            if (connectingRodView == null)
					            {
						            connectingRodView = GearsManager.Instance.GetShapesConnectingRod(viewAction, joinedShape, ConnectingRod.ConnectionType.joiningRod);
					            }
				                if (connectingRodView != null)
				                {
				                    connectingRodView.RefreshHeight();
				                }
			                    if (connectingRodView != null && connectingRodView.connectionType == ConnectingRod.ConnectionType.hingedRod)
					            {
						            connectingRodView.AddHingeJoints();		
					            }
			                }
			                else if (connectingRodView != null)
			                {
			                    // Move
			                    if (connectingRodView.viewOne != viewAction && !connectingRodView.viewOne.IsGear)
			                    {
			                        GearsManager.Instance.ProcessViewShapeUpdates(connectingRodView.viewOne, true, true);
			                    }
			                    else if (connectingRodView.viewTwo != viewAction && !connectingRodView.viewTwo.IsGear)
			                    {
			                        GearsManager.Instance.ProcessViewShapeUpdates(connectingRodView.viewTwo, true, true);
			                    }
			                }
			            }
			        }
			    }
			}
			
			if (gearGen)
			{
				GearsManager.Instance.UpdatePowerFlow(false, true);
			}

			// Gear designs always report a completed action here; other design types fall through
			// to false.
			return true;
		}

		return false;
	}
}
