/*
 * Holds the shape editor's action and handle enums, helpers for drawing dotted selection lines and
 * for 2D geometry tests, colour application to the current selection, and the logic that picks the
 * manipulation mode. EvaluateMode is the main entry. It chooses Attachment or RovingControls. When
 * something is selected or moving, it uses the group king's orientation relative to the editor
 * camera to set the selection control vectors. It then refreshes the controls and bounds. Every
 * path that reaches its end resets the orbit camera's y limits. It shares the selection lists and
 * the selectionControls fields with the rest of the class.
 */
using System;
using UnityEngine;
using Vectrosity;

public partial class ShapeManager : MonoBehaviour
{
	public enum ActionType
	{
		None,
		Move,
		Rotate,
		Scale,
		Shear
	};

	/// <summary>
	/// Finer-grained editor actions than ActionType, covering 3D rotations, camera moves and tool
	/// actions.
	/// </summary>
	public enum ShapeActionType
	{
		None,
		Move,
		Scale,
		Shear,
		Rotate,
		Extrude,
		Raise,
		Rotate3D,
		Rotate3Dx,
		Rotate3Dy,
		Rotate3Dz,
		Rotate3Dfree,
		CameraOrbit,
		CameraPan,
		CameraZoom,
		BendCenter,
		Loading,
		AdjustGear,
		DrawJoiningRod,
		Delete,
		Flip,
		Capture,
		/// <summary>
		/// CaptureImages is an alias with Capture's value, so SelectDimension takes Capture's value
		/// plus one, not plus two.
		/// </summary>
		CaptureImages = Capture,
		SelectDimension,
		DoNothing,
	};

	/// <summary>
	/// Move plus the eight resize handles, running clockwise from the top-left corner.
	/// </summary>
	enum EnuSelectContolType
	{
		None,
		Move,
		TopLeft,
		Top,
		TopRight,
		Right,
		BottomRight,
		Bottom,
		BottomLeft,
		Left
	}

	/// <summary>
	/// Static reference to the manager, null until assigned; SetMaker3DColor reads selection and
	/// time through it.
	/// </summary>
	public static ShapeManager Instance = null;

	private enum EnuDragType
	{
		none,
		SingleMove,
		MultiMove,
		MultiRotation,
		MultiScale,
		Shear,
		Zoom
	}

	/// <summary>
	/// Needs at least two points; the first segment's direction and length set the rotation and the
	/// texture tiling. The caller's points array is rotated in place, so it holds rotated values
	/// after the call.
	/// </summary>
	void DrawLines(ref VectorLine line, Vector3[] points, bool rotate, Color color, bool dotted = true)
	{
		Quaternion rot = Quaternion.identity;
		if (rotate)
		{
			// In this branch the line is turned about an axis perpendicular to both the
			// camera-to-centre vector and world forward, tilted by how far the first segment is
			// from forward.
			Vector3 vToZ = (points [1] - points [0]);
			vToZ.Normalize ();
			Vector3 box_center = Vector3.zero;
			for (int i = 0; i < points.Length; i++)
			{
				box_center += points [i];
			}
			box_center /= points.Length;
			Vector3 camToCenter = box_center - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			Vector3 cross = Vector3.Cross (camToCenter, Vector3.forward);
			cross.Normalize ();
			float angleCross = 90f - Vector3.Angle (vToZ, Vector3.forward);
			Quaternion rotCross = Quaternion.AngleAxis (angleCross, cross);
			Vector3 vectCross = (rotCross * Vector3.forward);
			float angleZ = 0f;
			// A half turn about the segment is added when the tilted forward points away from the
			// camera, and that choice is reversed when the segment lies mostly across forward
			// (|dot| < 0.5).
			if (Vector3.Dot (camToCenter, vectCross) > 0f)
			{
				angleZ = 180f;
			}
			else
			{
				angleZ = 0f;
			}
			if (Mathf.Abs (Vector3.Dot (vToZ, Vector3.forward)) < 0.5f)
			{
				angleZ = 180f - angleZ;
			}
			rot = rotCross * Quaternion.AngleAxis (angleZ, vToZ);
		}
		else
		{
			// In this branch the line is turned about its own first segment by the angle between
			// the camera-to-first-point vector and world forward, inverted when the segment points
			// toward the camera's left.
			Vector3 vectorUp = (points [1] - points [0]);
			vectorUp.Normalize ();
			float angle = Vector3.Angle (points [0] - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position, Vector3.forward);
			rot = Quaternion.AngleAxis (angle, vectorUp);
			if (Vector3.Dot (vectorUp, ReferenceManagerSplash.Instance.editorShapesCamera.transform.right) < 0f)
			{
				rot = Quaternion.Inverse (rot);
			}
		}
		for (int i = 0; i < points.Length; i++)
		{
			points [i] = rot * points [i];
		}
		// A reused line keeps its own buffer; points are copied index by index, so the new array
		// must not be longer than the one the line was created with.
		if (line == null)
		{
			line = new VectorLine ("Lines", points, (dotted ? selectionLineMaterial : subtractionLineMaterial), currentControlScaler * selectionLineWidth, LineType.Discrete);
		}
		else
		{
			line.lineWidth = currentControlScaler * selectionLineWidth;
			for (int i = 0; i < points.Length; i++)
			{
				line.points3 [i] = points [i];
			}
		}
		// The inverse rotation on the object cancels the rotation applied to the points, so the
		// vertices land back at their original world positions.
		line.vectorObject.transform.rotation = Quaternion.Inverse (rot);
		Material mat = line.vectorObject.GetComponent<Renderer> ().material;
		if (dotted)
		{
			mat.color = color;
		}
		float length = (points [1] - points [0]).magnitude;
		// Tiling by the first segment's length keeps the dash pattern at a constant world spacing;
		// for example, a segment of length 4 repeats the texture four times.
		mat.mainTextureScale = new Vector2 (length, 1f);
		mat.mainTextureOffset = new Vector2 (0.25f, 0f);
		line.active = true;
		line.Draw3D ();
		line.vectorObject.layer = LayerMask.NameToLayer ("Shapes");
	}

	/// <summary>
	/// Snaps a drag to one screen axis by its angle from +y. Between 60° and 120° only x is kept,
	/// and under 30° or over 150° only y is kept. The 30°–60° and 120°–150° diagonal bands return
	/// zero. Example: delta (3, 1) gives atan2(3, 1) ≈ 71.6°, so the result is (3, 0, 0).
	/// </summary>
	Vector3 SetOneSideMoveDelta(Vector3 delta)
	{
		Vector2 normalized = new Vector2 (delta.x, delta.y).normalized;
		float angle = Mathf.Atan2 (normalized.x, normalized.y) * 180 / Mathf.PI;
		if (Mathf.Abs (angle) < 120f && Mathf.Abs (angle) > 60)
		{
			return new Vector3 (delta.x, 0f, 0f);
		}
		else if (Mathf.Abs (angle) < 30 || Mathf.Abs (angle) > 150)
		{
			return new Vector3 (0f, delta.y, 0f);
		}
		else
		{
			return Vector3.zero;
		}
	}

	/// <summary>
	/// Barycentric test: p = a + u·(c − a) + v·(b − a). Points on the edges through a count as
	/// inside, but the strict u + v &lt; 1 excludes the edge from b to c.
	/// </summary>
	bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
	{
		// Compute vectors        
		var v0 = c - a;
		var v1 = b - a;
		var v2 = p - a;
		// Compute dot products
		var dot00 = Vector2.Dot (v0, v0);
		var dot01 = Vector2.Dot (v0, v1);
		var dot02 = Vector2.Dot (v0, v2);
		var dot11 = Vector2.Dot (v1, v1);
		var dot12 = Vector2.Dot (v1, v2);
		// Compute barycentric coordinates
		var invDenom = 1f / (dot00 * dot11 - dot01 * dot01);
		var u = (dot11 * dot02 - dot01 * dot12) * invDenom;
		var v = (dot00 * dot12 - dot01 * dot02) * invDenom;
		// Check if point is in triangle
		return (u >= 0f) && (v >= 0f) && (u + v < 1f);
	}

	/// <summary>
	/// Reflects current across mirror, i.e. 2·mirror − current; for example, 3 mirrored around 1
	/// gives −1.
	/// </summary>
	float MirrorFloatAround(float current, float mirror)
	{
		return ((current - mirror) * -1f) + mirror;
	}

	/// <summary>
	/// Inclusive range test. Clamping and then comparing with Mathf.Approximately means values at
	/// min or max report true.
	/// </summary>
	bool FloatInsideRange(float min, float max, float val)
	{
		float clamped = Mathf.Clamp (val, min, max);
		if (Mathf.Approximately (clamped, val))
		{
			return true;
		}
		return false;
	}

	public void SetMaker3DColor(Color color, PaletteColor paletteColor)
	{
		// The undo entry is recorded before any change, so undoing restores the material settings
		// from before this call.
		Instance.AddToUndo (Instance.selectedShapes, DataModel.UndoRedoType.MaterialSettings, string.Empty);
		foreach (GameObject viewObject in Instance.selectedShapes)
		{
			ViewShape viewShape = viewObject.GetComponent<ViewShape> ();
			viewShape.SetColor ("_Color", color, Instance.CurrentTime, false);
			viewShape.SetMetallic (paletteColor.metallic, Instance.CurrentTime, false);
			viewShape.SetSmoothness (paletteColor.smoothness, Instance.CurrentTime, false);
			// Only this last setter passes true; the colour, metallic and smoothness calls before
			// it pass false.
			viewShape.SetNormalStrength (paletteColor.normalStrength, Instance.CurrentTime, true);
		}
		colorMaker3DObject = color;
		ShapePanelManager.Instance.finishButtonShield.SetActive (false);
		// Records that a colour was chosen for the current selection; the finish button's shield
		// is hidden and the colour is kept for later 3D objects.
		colorWasSetSinceSelection = true;
	}

	/// <summary>
	/// Returns false when there is no reference manager, the editor is disabled, grouping is
	/// active, or no group king is found. Otherwise it returns true after setting _mode and, if
	/// needed, the control orientation.
	/// </summary>
	public bool EvaluateMode()
	{
		if (ReferenceManagerSplash.Instance == null)
		{
			return false;
		}
		bool ret = false;
		if (!isEditorEnabled || groupingActive)
		{
			return ret;
		}
		// Attachment mode applies only to ToyDesigner canvases with the advanced-control toggle
		// off; every other case starts as RovingControls.
		if (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.ToyDesigner && ShapePanelManager.Instance != null && !ShapePanelManager.Instance.advancedControlToggle.value)
		{
			// attachment
			_mode = EnuManipulationMode.Attachment;
			ret = true;
		}
		else
		{
			// controls
			_mode = EnuManipulationMode.RovingControls;
		}
		// A voxel canvas with a brush transform counts as having something to manipulate, even
		// when nothing is selected.
		if (selectedShapes.Count > 0 || unselectedObjectsMoving.Count > 0 || (editCanvasSaveInfo != null && editCanvasSaveInfo.designType == EnuDesignType.Voxel && VoxelPersistance.BrushTransformObject != null))
		{
			GameObject groupKing = GetGroupKing ();
			if (groupKing == null)
			{
				return false;
			}
			Transform parent = groupKing.transform;
			Vector3 parentVector = parent.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			// Each dot product measures how much the king's local axis lines up with the line of
			// sight. The axis with the largest magnitude is the one the camera looks along; ties
			// fall to the up/right branch.
			float dotUp = Vector3.Dot (parent.up, parentVector);
			float dotRight = Vector3.Dot (parent.right, parentVector);
			float dotForward = Vector3.Dot (parent.forward, parentVector);
			float absDotUp = Mathf.Abs (dotUp);
			float absDotRight = Mathf.Abs (dotRight);
			float absDotForward = Mathf.Abs (dotForward);
			// Each branch below sets selectionTopLeftNormalised, a corner given as ±1 per axis,
			// along with the local axes that the controls treat as up and right on screen.
			if (absDotForward > absDotRight && absDotForward > absDotUp)
			{
				// Forward dominant
				float dotImageUp = Vector3.Dot (parent.right, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
				float dotImageRight = Vector3.Dot (parent.up, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
				// This picks whichever of the king's right or up axes lies closer to the camera's
				// up vector to serve as the controls' up.
				if (Mathf.Abs (dotImageRight) > Mathf.Abs (dotImageUp))
				{
					// parent up dominant
					if (dotImageRight > 0f)
					{
						// Example: viewed along +forward with the king upright, the corner is (−1,
						// 1, −1) with up = up and right = right, giving a forward of Cross(right,
						// up) = (0, 0, 1).
						selectionTopLeftNormalised = new Vector3 (-1f, 1f, -1f);
						selectionControlsUpNormalised = Vector3.up;
						selectionControlsRightNormalised = Vector3.right;
					}
					else
					{
						selectionTopLeftNormalised = new Vector3 (1f, -1f, -1f);
						selectionControlsUpNormalised = Vector3.down;
						selectionControlsRightNormalised = Vector3.left;
					}
				}
				else
				{
					if (dotImageUp > 0f)
					{
						selectionTopLeftNormalised = new Vector3 (1f, 1f, -1f);
						selectionControlsUpNormalised = Vector3.right;
						selectionControlsRightNormalised = Vector3.down;
					}
					else
					{
						selectionTopLeftNormalised = new Vector3 (-1f, -1f, -1f);
						selectionControlsUpNormalised = Vector3.left;
						selectionControlsRightNormalised = Vector3.up;
					}
				}
				// Seen from behind, the screen-right axis flips and the corner is moved across to
				// the other side. For example, with right = left, (−1, 1, −1) − 2·(−1, 0, 0) gives
				// (1, 1, −1), and z becomes 1.
				if (dotForward < 0f)
				{
					selectionControlsRightNormalised = -selectionControlsRightNormalised;
					selectionTopLeftNormalised = selectionTopLeftNormalised - 2f * selectionControlsRightNormalised;
					selectionTopLeftNormalised.z = 1f;
				}
			}
			else
			{
				// right or up dominant, which don't need further distinction anyway
				float dotImageUp = Vector3.Dot (parent.forward, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
				float dotImageRight = Vector3.Dot (parent.right, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
				float dotImageForward = Vector3.Dot (parent.up, ReferenceManagerSplash.Instance.editorShapesCamera.transform.up);
				// When the view runs along the king's up axis, the king's forward or right axis
				// becomes the controls' up, depending on which lies closer to the camera's up. The
				// sign of dotUp then chooses the mirrored set.
				if (Mathf.Abs (dotUp) > Mathf.Abs (dotRight))
				{
					// parent up dominant
					if (Mathf.Abs (dotImageUp) > Mathf.Abs (dotImageRight))
					{
						// image up dominant
						if (dotImageUp > 0)
						{
							// image up positive
							if (dotUp > 0f)
							{
								// local up positive
								selectionTopLeftNormalised = new Vector3 (1f, -1f, 1f);
								selectionControlsUpNormalised = Vector3.forward;
								selectionControlsRightNormalised = Vector3.left;
							}
							else
							{
								// local up negative
								selectionTopLeftNormalised = new Vector3 (-1f, 1f, 1f);
								selectionControlsUpNormalised = Vector3.forward;
								selectionControlsRightNormalised = Vector3.right;
							}
						}
						else
						{
							// image up negative
							if (dotUp > 0f)
							{
								// local up positive
								selectionTopLeftNormalised = new Vector3 (-1f, -1f, -1f);
								selectionControlsUpNormalised = Vector3.back;
								selectionControlsRightNormalised = Vector3.right;
							}
							else
							{
								// local up negative
								selectionTopLeftNormalised = new Vector3 (1f, 1f, -1f);
								selectionControlsUpNormalised = Vector3.back;
								selectionControlsRightNormalised = Vector3.left;
							}
						}
					}
					else
					{
						// image right dominant
						if (dotImageRight > 0f)
						{
							// image right +ve
							if (dotUp > 0f)
							{
								// up +ve
								selectionTopLeftNormalised = new Vector3 (1f, -1f, -1f);
								selectionControlsUpNormalised = Vector3.right;
								selectionControlsRightNormalised = Vector3.forward;
							}
							else
							{
								// up -ve
								selectionTopLeftNormalised = new Vector3 (1f, 1f, 1f);
								selectionControlsUpNormalised = Vector3.right;
								selectionControlsRightNormalised = Vector3.back;
							}
						}
						else
						{
							// image right -ve
							if (dotUp > 0f)
							{
								// up +ve
								selectionTopLeftNormalised = new Vector3 (-1f, -1f, 1f);
								selectionControlsUpNormalised = Vector3.left;
								selectionControlsRightNormalised = Vector3.back;
							}
							else
							{
								// up -ve
								selectionTopLeftNormalised = new Vector3 (-1f, 1f, -1f);
								selectionControlsUpNormalised = Vector3.left;
								selectionControlsRightNormalised = Vector3.forward;
							}
						}
					} 
				} // parent right dominant
				else
				{
					// When the view runs along the king's right axis, the king's forward or up
					// axis becomes the controls' up, depending on which lies closer to the
					// camera's up. The sign of dotRight then chooses the mirrored set.
					if (Mathf.Abs (dotImageUp) > Mathf.Abs (dotImageForward))
					{
						// image up dominant
						if (dotImageUp > 0)
						{
							// image up positive
							if (dotRight > 0f)
							{
								// local right positive
								selectionTopLeftNormalised = new Vector3 (-1f, -1f, 1f);
								selectionControlsUpNormalised = Vector3.forward;
								selectionControlsRightNormalised = Vector3.up;
							}
							else
							{
								// local right negative
								selectionTopLeftNormalised = new Vector3 (1f, 1f, 1f);
								selectionControlsUpNormalised = Vector3.forward;
								selectionControlsRightNormalised = Vector3.down;
							}
						}
						else
						{
							// image up negative
							if (dotRight > 0f)
							{
								// local right positive
								selectionTopLeftNormalised = new Vector3 (-1f, 1f, -1f);
								selectionControlsUpNormalised = Vector3.back;
								selectionControlsRightNormalised = Vector3.down;
							}
							else
							{
								// local right negative
								selectionTopLeftNormalised = new Vector3 (1f, -1f, -1f);
								selectionControlsUpNormalised = Vector3.back;
								selectionControlsRightNormalised = Vector3.up;
							}
						}
					}
					else
					{
						// image forward dominant
						if (dotImageForward > 0f)
						{
							// image forward positive
							if (dotRight > 0f)
							{
								// local right positive
								selectionTopLeftNormalised = new Vector3 (-1f, 1f, 1f);
								selectionControlsUpNormalised = Vector3.up;
								selectionControlsRightNormalised = Vector3.back;
							}
							else
							{
								// local right negative
								selectionTopLeftNormalised = new Vector3 (1f, 1f, -1f);
								selectionControlsUpNormalised = Vector3.up;
								selectionControlsRightNormalised = Vector3.forward;
							}
						}
						else
						{
							// image forward -ve
							if (dotRight > 0f)
							{
								// local right positive
								selectionTopLeftNormalised = new Vector3 (-1f, -1f, -1f);
								selectionControlsUpNormalised = Vector3.down;
								selectionControlsRightNormalised = Vector3.forward;
							}
							else
							{
								// local right negative
								selectionTopLeftNormalised = new Vector3 (1f, -1f, 1f);
								selectionControlsUpNormalised = Vector3.down;
								selectionControlsRightNormalised = Vector3.back;
							}
						}
					}
				}
			} // forward not dominant parent dim
			// The cross product of right and up gives the facing direction. Clearing
			// _lastShapeActionForDisplay when it changes means the stored action no longer matches
			// the new orientation.
			Vector3 newForward = Vector3.Cross (selectionControlsRightNormalised, selectionControlsUpNormalised);
			if (newForward != selectionControlsForwardNormalised)
			{
				selectionControlsForwardNormalised = newForward;
				_lastShapeActionForDisplay = ShapeActionType.None;
			}
			ret = true;
		}// selected shapes > 0
		else
		{
			// With nothing to manipulate, this replaces any Attachment choice made above.
			_mode = EnuManipulationMode.RovingControls;
			ret = true;
		}
		// Controls are hidden and bounds recalculated only when shapes are actually selected;
		// moving-only or voxel-brush cases skip this.
		if (ret && selectedShapes.Count > 0)
		{
			HideManipulationControls ();
			CalculateBounds ();
		}
		SetCameraYLimits ();
		return ret;
	}

	void SetCameraYLimits()
	{
		CameraOrbit camOrbit = 
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit> ();
		camOrbit.yMaxLimit = 89f;
		camOrbit.yMinLimit = -89f;
	}

	/// <summary>
	/// Resets only the mode; the selection orientation vectors keep their last values.
	/// </summary>
	public void ResetMode()
	{
		_mode = EnuManipulationMode.RovingControls;
	}
}
