/*
 * Stores a shape's animated state as a time-ordered list of keyframes inside modelBase, along with
 * shape-wide settings such as modifiers, gradient styles, gear parameters and snapping. Readers
 * like GetPosition, GetRotation and GetScale call GetKeyframeIndex in search mode and interpolate
 * between the two keyframes that enclose the requested time. Setters call it in add mode, so a
 * keyframe within 0.1 of the time is reused or a new interpolated one is inserted before any field
 * is written. Move, Rotate, Scale and Shear build the world matrix with GetMatrix, apply an edit
 * around a pivot, and hand the result to SetComponentsFromMatrix, which splits it back into stored
 * parts. Modifier parameters live in one flat float list per keyframe, with each modifier's slots
 * placed in modifier order, so adding and removing modifiers must keep every keyframe's list
 * aligned.
 */
using System;
using System.IO;
using UnityEngine;
using ProtoBuf;
using System.Collections.Generic;
using BabylonExport.Entities;
using VacuumShaders.TextureAdjustments;
using System.Linq;
using DataModel;

// Holds keyframes for position/rotation/scale
[Serializable]
public partial class DataModelShape
{    
    /// <summary>
    /// In add mode, GetKeyframeIndex reuses an existing keyframe whose time differs from the
    /// request by less than this. A request at 1.05 edits a keyframe at 1.0 instead of inserting a
    /// new one.
    /// </summary>
    private const float KEYFRAME_RESOLUTION = 0.1f; // 100ms resolution
    /// <summary>
    /// All persisted data lives here. Every getter and setter reads or writes keyframes and
    /// settings through this object, and DoSerialize writes only this object.
    /// </summary>
    public DataModelShapeBase modelBase;
    public Matrix4x4 booleanTransformMatrix = Matrix4x4.identity;
    /// <summary>
    /// Static counter shared by every instance. CreateShape and the base-taking constructor each
    /// pre-increment it, so the last ID handed out equals its current value.
    /// </summary>
    public static int lastShapeID = 0;

    #region Constructor
    /// <summary>
    /// This constructor does not set keyframes, createdByShapes or modifiers itself. CreateShape
    /// assigns fresh lists right after calling it.
    /// </summary>
    public DataModelShape()
    {
        modelBase = new DataModelShapeBase();
    }

    public DataModelShape(DataModelShapeBase dataModelBase)
    {
        // A shapeID of zero or less counts as unassigned. With lastShapeID at 7, the shape gets 8
        // and the counter becomes 8. A base that already has a positive ID keeps it and leaves the
        // counter unchanged.
        if(dataModelBase.shapeID <= 0)
            dataModelBase.shapeID =  lastShapeID += 1;
        modelBase = dataModelBase;
        // AddModifier, RemoveModifier and the other modifier methods index this list without a
        // null check, so it is created here when missing.
        if (modelBase.modifiers == null)
        {
            modelBase.modifiers = new List<ModifierType>();
        }
    }
    #endregion Constructor

    #region Data
    /// <summary>
    /// Writes modelBase through the generated serializer into an in-memory stream and returns the
    /// bytes. booleanTransformMatrix is a field of this class rather than of modelBase, so it is
    /// not part of the output.
    /// </summary>
    public byte[] DoSerialize()
    {
        var model = new DataModelSerializer();
        var ms = new MemoryStream();
        model.Serialize(ms, modelBase);
        byte[] serializedData = ms.ToArray();
        ms.Close();
        return serializedData;
    }

    public void DoDeserialize(byte[] data)
    {
        var model = new DataModelSerializer();
        var ms = new MemoryStream(data, 0, data.Length);
        // The existing modelBase instance is passed as the target of deserialization, so the
        // object this shape already holds is the one that gets filled.
        model.Deserialize(ms, modelBase, typeof(DataModelShapeBase));
        ms.Close();
        // Serialized data may carry no modifier list, so the list is restored to empty for the
        // same reason as in the constructor.
        if (modelBase.modifiers == null)
        {
            modelBase.modifiers = new List<ModifierType>();
        }
    }
    #endregion Data

    #region Helpers
    /// <summary>
    /// Interpolates each channel as a float and casts it back to byte, truncating the fraction. Red
    /// 0 to 255 at t = 0.5 gives 127.5, which becomes 127. Mathf.Lerp clamps t to 0..1, so results
    /// stay within the byte range.
    /// </summary>
    public static SerializableColor LerpColor(SerializableColor from, SerializableColor to, float t)
    {
        var result = new SerializableColor();
        result.r = (byte)Mathf.Lerp(from.r, to.r, t);
        result.g = (byte)Mathf.Lerp(from.g, to.g, t);
        result.b = (byte)Mathf.Lerp(from.b, to.b, t);
        result.a = (byte)Mathf.Lerp(from.a, to.a, t);
        return result;
    }

    public static Color32 SerializableColorToColor32(SerializableColor color)
    {
        return new Color32(color.r, color.g, color.b, color.a);
    }

    public static SerializableColor Color32ToSerializableColor(Color32 color)
    {
        return new SerializableColor(color.r, color.g, color.b, color.a);
    }

    /// <summary>
    /// All sixteen elements are overwritten, so starting from identity has no effect on the result.
    /// </summary>
    public static Matrix4x4 SerializableMatrixToMatrix4x4(SerializableMatrix m)
    {
        Matrix4x4 Matrix4x4 = Matrix4x4.identity;
        Matrix4x4.m00 = m.m00;
        Matrix4x4.m01 = m.m01;
        Matrix4x4.m02 = m.m02;
        Matrix4x4.m03 = m.m03;
        Matrix4x4.m10 = m.m10;
        Matrix4x4.m11 = m.m11;
        Matrix4x4.m12 = m.m12;
        Matrix4x4.m13 = m.m13;
        Matrix4x4.m20 = m.m20;
        Matrix4x4.m21 = m.m21;
        Matrix4x4.m22 = m.m22;
        Matrix4x4.m23 = m.m23;
        Matrix4x4.m30 = m.m30;
        Matrix4x4.m31 = m.m31;
        Matrix4x4.m32 = m.m32;
        Matrix4x4.m33 = m.m33;

        return Matrix4x4;
    }

    public static SerializableMatrix Matrix4x4ToSerializableMatrix(Matrix4x4 m)
    {
        // Arguments are passed row by row (m00, m01, m02, m03, then row 1, and so on).
        // SerializableMatrixToMatrix4x4 reads the same element names back.
        SerializableMatrix serializableMatrix = new SerializableMatrix(
        m.m00, m.m01, m.m02, m.m03,
        m.m10, m.m11, m.m12, m.m13,
        m.m20, m.m21, m.m22, m.m23,
        m.m30, m.m31, m.m32, m.m33);

        return serializableMatrix;
    }
    #endregion Helpers

    #region Initial Creation
    /// <summary>
    /// Builds a new shape with exactly one keyframe at time 0 holding default transform, color,
    /// texture and material values. The keyframe takes the caller's initial position and scale, a
    /// new ID from lastShapeID, and the given parent ID (default -1). Gear meshes also get a preset
    /// of gear parameters.
    /// </summary>
    public static DataModelShape CreateShape(string meshId, string textureId, Vector3 vInitialPosition, Vector3 vInitialScale, int parentShapeID = -1)
    {
        DataModelShape dataModelShape = new DataModelShape();
        dataModelShape.modelBase.keyframes = new List<DataKeyframe>();
        dataModelShape.modelBase.createdByShapes = new List<int>();

        // Create Initial KeyFrame
        DataKeyframe firstKeyFrame = new DataKeyframe();
        firstKeyFrame.positionX = vInitialPosition.x;
        firstKeyFrame.positionY = vInitialPosition.y;
        firstKeyFrame.positionZ = vInitialPosition.z;
        firstKeyFrame.scaleX = vInitialScale.x;
        firstKeyFrame.scaleY = vInitialScale.y;
        firstKeyFrame.scaleZ = vInitialScale.z;
        // Ramp values live in 0..1 space. SetComponentsToMaterial passes them through
        // RuntimeEditor.ConvertRange before setting _Bound and _TexBound.
        firstKeyFrame.gradRamp = 0.2f;
        firstKeyFrame.gradTexRamp = 0.2f;
        firstKeyFrame.time = 0.0f;
        firstKeyFrame.rotation = 0.0f;
        firstKeyFrame.shearX = 0.0f;
        firstKeyFrame.shearY = 0.0f;
        firstKeyFrame.colorPrimary = new SerializableColor(200, 200, 200, 255);
        firstKeyFrame.colorSecondary = new SerializableColor(100, 100, 100, 255);
        firstKeyFrame.colorOutline = new SerializableColor(40, 40, 40, 255);
        firstKeyFrame.colorGradient = new SerializableColor(0, 0, 0, 255);
        firstKeyFrame.colorTexGradient = new SerializableColor(255, 255, 255, 255);
        firstKeyFrame.texScaleX = 0.5f;
        firstKeyFrame.texScaleY = 0.5f;
        firstKeyFrame.texOffsetX = 0.0f;
        firstKeyFrame.texOffsetY = 0.0f;
        firstKeyFrame.outlineWidth = 0.0f;
        // Outline width starts at 0, so SetComponentsToMaterial skips the outline properties. Only
        // the Maker3D application starts shapes with width 1.
        if (SocialManager.Instance.application == EnuApplication.Maker3D)
        {
            firstKeyFrame.outlineWidth = 1f;
        }
        firstKeyFrame.snapOffsetZ = 0f;
        firstKeyFrame.snapRotationX = 0f;
        firstKeyFrame.snapRotationY = 0f;
        firstKeyFrame.snapRotationZ = 0f;
        // Material defaults come from ShapeManager at creation time, so changing the manager's
        // defaults later does not affect existing keyframes.
        firstKeyFrame.metallic = ShapeManager.Instance.defaultShapeMetallic;
        firstKeyFrame.smoothness = ShapeManager.Instance.defaultShapeSmoothness;
        firstKeyFrame.normalStrength = ShapeManager.Instance.defaultShapeNormalStrength;
        // An empty parameter list matches the empty modifier list set below. AddModifier appends
        // slots to every keyframe from here on.
        firstKeyFrame.modifierParams = new List<float>();

        dataModelShape.modelBase.keyframes.Add(firstKeyFrame);

        dataModelShape.modelBase.meshUID = meshId;
        dataModelShape.modelBase.textureUID = textureId;
        dataModelShape.modelBase.isVideo = false;
        // Snapping starts on only when a current design exists and its type is ToyDesigner.
        dataModelShape.modelBase.isSnapping = ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner ? true : false;
        dataModelShape.modelBase.modifiers = new List<ModifierType>();
        lastShapeID += 1;
        dataModelShape.modelBase.shapeID = lastShapeID;
        // -1 is the no-parent value. ToggleSnapping writes the same value when snapping is
        // switched off.
        dataModelShape.modelBase.parentShapeID = parentShapeID;
        // Only meshes registered as gear type get gear settings. A mesh name containing "custom"
        // selects the first preset, and any other gear mesh gets the second.
        if (MeshManager.Instance.GetMeshData(meshId) != null && MeshManager.Instance.GetMeshData(meshId).meshType == DataModel.MeshType.Gear)
        {
            if (MeshManager.Instance.GetMeshData(meshId).meshName.Contains("custom"))
            {
                dataModelShape.modelBase.gearRadius            = 20.0f;
                dataModelShape.modelBase.gearThickness         = 4.5f;
                dataModelShape.modelBase.toothCount            = 12;
                dataModelShape.modelBase.toothLength           = 6.57f;
                dataModelShape.modelBase.toothWidth            = -0.98f;
                dataModelShape.modelBase.toothAngleOffset      = 2.93f;
                dataModelShape.modelBase.toothSkew             = 3.36f;
                dataModelShape.modelBase.toothValleySize       = -1.48f;
                dataModelShape.modelBase.toothValleyAngleOffset= 2.48f;
                dataModelShape.modelBase.twistAngle            = 4.93f;
            }
            else
            {
                dataModelShape.modelBase.gearRadius             = 20.0f;
                dataModelShape.modelBase.gearThickness          = 5.0f;
                dataModelShape.modelBase.toothCount             = 10;
                dataModelShape.modelBase.toothLength            = 6f;
                dataModelShape.modelBase.toothWidth             = 0.0f;
                dataModelShape.modelBase.toothAngleOffset       = 0.0f;
                dataModelShape.modelBase.toothSkew              = 0.0f;
                dataModelShape.modelBase.toothValleySize        = 0.0f;
                dataModelShape.modelBase.toothValleyAngleOffset = 0.0f;
                dataModelShape.modelBase.twistAngle             = 0.0f;
            }
        }

        return dataModelShape;
    }
    #endregion Initial Creation

    #region Keyframes
    /// <summary>
    /// Inserts a keyframe at fTime so that nIndex is its position. Expects keyframes sorted by
    /// time, with nIndex being the first keyframe later than fTime, or Count to append. Appending
    /// copies the last keyframe and prepending copies the first, so values hold flat outside the
    /// animated range rather than extrapolate. Inserting between two keyframes blends every
    /// property.
    /// </summary>
    private void InsertKeyframe(float fTime, int nIndex)
    {
        if(nIndex >= modelBase.keyframes.Count)
        {
            modelBase.keyframes.Add(new DataKeyframe(modelBase.keyframes[nIndex - 1]));
            modelBase.keyframes[nIndex].time = fTime;
        }        
        else if(nIndex == 0)
        {
            modelBase.keyframes.Insert(0, new DataKeyframe(modelBase.keyframes[0]));
            modelBase.keyframes[0].time = fTime;
        }
        else
        {
            // Between two keyframes, need to interpolate
            float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time - modelBase.keyframes[nIndex - 1].time);
            // Example: neighbours at times 1 and 3 with positionX 0 and 8, and fTime 1.5. The
            // blend factor is (1.5 - 1) / (3 - 1) = 0.25, so the new positionX is 2.
            DataKeyframe dataKeyframe = new DataKeyframe();
            dataKeyframe.time = fTime;
            dataKeyframe.positionX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].positionX, modelBase.keyframes[nIndex].positionX, fFactor);
            dataKeyframe.positionY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].positionY, modelBase.keyframes[nIndex].positionY, fFactor);
            dataKeyframe.positionZ = Mathf.Lerp(modelBase.keyframes[nIndex - 1].positionZ, modelBase.keyframes[nIndex].positionZ, fFactor);
            dataKeyframe.rotation = Mathf.Lerp(modelBase.keyframes[nIndex - 1].rotation, modelBase.keyframes[nIndex].rotation, fFactor);
            dataKeyframe.scaleX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].scaleX, modelBase.keyframes[nIndex].scaleX, fFactor);
            dataKeyframe.scaleY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].scaleY, modelBase.keyframes[nIndex].scaleY, fFactor);
            dataKeyframe.scaleZ = Mathf.Lerp(modelBase.keyframes[nIndex - 1].scaleZ, modelBase.keyframes[nIndex].scaleZ, fFactor);
            dataKeyframe.shearX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].shearX, modelBase.keyframes[nIndex].shearX, fFactor);
            dataKeyframe.shearY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].shearY, modelBase.keyframes[nIndex].shearY, fFactor);
            dataKeyframe.colorPrimary = LerpColor(modelBase.keyframes[nIndex - 1].colorPrimary, modelBase.keyframes[nIndex].colorPrimary, fFactor);
            dataKeyframe.colorSecondary = LerpColor(modelBase.keyframes[nIndex - 1].colorSecondary, modelBase.keyframes[nIndex].colorSecondary, fFactor);
            dataKeyframe.colorOutline = LerpColor(modelBase.keyframes[nIndex - 1].colorOutline, modelBase.keyframes[nIndex].colorOutline, fFactor);
            dataKeyframe.colorGradient = LerpColor(modelBase.keyframes[nIndex - 1].colorGradient, modelBase.keyframes[nIndex].colorGradient, fFactor);
            dataKeyframe.colorTexGradient = LerpColor(modelBase.keyframes[nIndex - 1].colorTexGradient, modelBase.keyframes[nIndex].colorTexGradient, fFactor);
            dataKeyframe.texScaleX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].texScaleX, modelBase.keyframes[nIndex].texScaleX, fFactor);
            dataKeyframe.texScaleY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].texScaleY, modelBase.keyframes[nIndex].texScaleY, fFactor);
            dataKeyframe.texOffsetX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].texOffsetX, modelBase.keyframes[nIndex].texOffsetX, fFactor);
            dataKeyframe.texOffsetY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].texOffsetY, modelBase.keyframes[nIndex].texOffsetY, fFactor);
            dataKeyframe.gradRamp = Mathf.Lerp(modelBase.keyframes[nIndex - 1].gradRamp, modelBase.keyframes[nIndex].gradRamp, fFactor);
            dataKeyframe.gradTexRamp = Mathf.Lerp(modelBase.keyframes[nIndex - 1].gradTexRamp, modelBase.keyframes[nIndex].gradTexRamp, fFactor);
            dataKeyframe.outlineWidth = Mathf.Lerp(modelBase.keyframes[nIndex - 1].outlineWidth, modelBase.keyframes[nIndex].outlineWidth, fFactor);
            dataKeyframe.metallic = Mathf.Lerp(modelBase.keyframes[nIndex - 1].metallic, modelBase.keyframes[nIndex].metallic, fFactor);
            dataKeyframe.smoothness = Mathf.Lerp(modelBase.keyframes[nIndex - 1].smoothness, modelBase.keyframes[nIndex].smoothness, fFactor);
            dataKeyframe.normalStrength = Mathf.Lerp(modelBase.keyframes[nIndex - 1].normalStrength, modelBase.keyframes[nIndex].normalStrength, fFactor);
            // snapOffsetZ is set to 0 here instead of being blended like the other snap fields.
            dataKeyframe.snapOffsetZ = 0f;
            dataKeyframe.snapRotationX = Mathf.Lerp(modelBase.keyframes[nIndex - 1].snapRotationX, modelBase.keyframes[nIndex].snapRotationX, fFactor);
            dataKeyframe.snapRotationY = Mathf.Lerp(modelBase.keyframes[nIndex - 1].snapRotationY, modelBase.keyframes[nIndex].snapRotationY, fFactor);
            dataKeyframe.snapRotationZ = Mathf.Lerp(modelBase.keyframes[nIndex - 1].snapRotationZ, modelBase.keyframes[nIndex].snapRotationZ, fFactor);
            // Relies on both neighbours having equal-length parameter lists. AddModifier and
            // RemoveModifier keep those lists the same length across all keyframes.
            for(int i = 0; i < modelBase.keyframes[nIndex - 1].modifierParams.Count; i++)
            {
                dataKeyframe.modifierParams.Add(Mathf.Lerp(modelBase.keyframes[nIndex - 1].modifierParams[i], modelBase.keyframes[nIndex].modifierParams[i], fFactor));
            }
            // Inserting at nIndex moves the later neighbour to nIndex + 1, so the new keyframe
            // sits at the index GetKeyframeIndex hands back to the setter.
            modelBase.keyframes.Insert(nIndex, dataKeyframe);
        }
    }
    /// <summary>
    /// Changes only the time and does not reorder the list. Every lookup scans the list in order,
    /// so SortKeyframe should follow any move that passes a neighbour.
    /// </summary>
    public void MoveKeyframe(int keyframeIndex, float ft)
    {
        if(modelBase.keyframes.Count > 0 && keyframeIndex < modelBase.keyframes.Count)
        {
            modelBase.keyframes[keyframeIndex].time = ft;
        }
    }
    /// <summary>
    /// Restores ascending time order, which GetKeyframeIndex, InsertKeyframe and
    /// GetShapeAnimationLength all depend on. List.Sort is not stable, so keyframes with equal
    /// times may swap.
    /// </summary>
    public void SortKeyframe()
    {
        //Sort visual keyframes
        modelBase.keyframes.Sort((DataKeyframe k1, DataKeyframe k2) =>
        {
            return k1.time.CompareTo(k2.time);
        });
    }
    public void DeleteKeyframe(int keyframeIndex)
    {
        // The Count > 1 guard keeps at least one keyframe, because the search-mode getters index
        // the list once it is non-empty.
        if(modelBase.keyframes.Count > 1 && keyframeIndex < modelBase.keyframes.Count)
        {
            modelBase.keyframes.RemoveAt(keyframeIndex);
        }
    }
    public void OutputDebug(float fTime)
    {
        // Logs one line per keyframe with time, X/Y position, rotation, X/Y scale, shear and
        // primary color.
        for (int i = 0; i < modelBase.keyframes.Count; i++)
        {
            Debug.Log("keyframe " + i + " at " + modelBase.keyframes[i].time + " pos " +
                      modelBase.keyframes[i].positionX + "," + modelBase.keyframes[i].positionY +
                      " rot " + modelBase.keyframes[i].rotation + 
                      " Scale " + modelBase.keyframes[i].scaleX + "," + modelBase.keyframes[i].scaleY +
                      " Shear " + modelBase.keyframes[i].shearX + "," + modelBase.keyframes[i].shearY +
                      " Color" + SerializableColorToColor32(modelBase.keyframes[i].colorPrimary));
        }
    }

    #endregion Keyframes

    #region Getters
    /// <summary>
    /// The last keyframe's time is the length only while the list is sorted. Returns 0 when there
    /// is no base, no list, or no keyframes.
    /// </summary>
    public float GetShapeAnimationLength()
    {
        if (modelBase != null && modelBase.keyframes != null && modelBase.keyframes.Count > 0)
            return modelBase.keyframes[modelBase.keyframes.Count - 1].time;
        return 0;
    }

    /// <summary>
    /// Search mode returns the first keyframe strictly later than fTime, and sets bEnclosed when it
    /// has a predecessor to blend from. With keyframes at 0 and 2, fTime 0.5 gives index 1
    /// enclosed. fTime 2 finds nothing later and gives the last index, 1, not enclosed. An empty
    /// list gives -1. Add mode returns any keyframe within KEYFRAME_RESOLUTION, otherwise inserts
    /// one at fTime, so the returned index always holds a keyframe for that time.
    /// </summary>
    public void GetKeyframeIndex(float fTime, bool bAddIfNotExisting, out int nIndex, out bool bEnclosed)
    {
        bEnclosed = false;

        // returns the first keyframe at or after a specific time
        
        for(int i=0; i< modelBase.keyframes.Count; i++)
        {
            if(bAddIfNotExisting)
            {
                // The closeness test runs before the later-than test for the same keyframe. With
                // keyframes at 0 and 1, fTime 0.95 matches keyframe 1 (0.05 apart) instead of
                // inserting a new one before it.
                if(Mathf.Abs(modelBase.keyframes[i].time - fTime) < KEYFRAME_RESOLUTION)
                {
                    // Just find the index
                    nIndex = i;
                    return;
                }
            }
            if(fTime < modelBase.keyframes[i].time)
            {
                nIndex = i;
                // Index 0 means fTime precedes every keyframe, so callers read the first
                // keyframe's values unblended.
                if(nIndex != 0)
                {
                    bEnclosed = true;
                }
                // In add mode, bEnclosed may be left true even though nIndex now names the freshly
                // inserted keyframe. Add-mode callers use only nIndex.
                if(bAddIfNotExisting)
                {
                    // Insert a new keyframe
                    InsertKeyframe(fTime, i);
                }
                return;
            }
        }

        if(bAddIfNotExisting)
        {
            // A new one at the end
            nIndex = modelBase.keyframes.Count;
            InsertKeyframe(fTime, modelBase.keyframes.Count);
        }
        else
        {
            // Past the end in search mode, the last keyframe's values hold. With an empty list
            // this yields -1, which is why callers check Count first.
            nIndex = modelBase.keyframes.Count - 1;
        }
    }

    /// <summary>
    /// Pulls every interpolated component for fTime through GetComponents and pushes the values
    /// into the material's shader properties. Gradient styles come from shape-wide settings rather
    /// than keyframes.
    /// </summary>
    public void SetComponentsToMaterial(Material material, float fTime)
    {
        Vector3 position;
        float rotation;
        Vector3 scale;
        Matrix4x4 shearMatrix, matrix;
        Color color, color2, outlineColor, gradColor, gradTexColor;
        float texScaleX, texScaleY, texOffsetX, texOffsetY, gradRamp, gradTexRamp;
        float outline;
        Vector3 metallicSmoothnessNormalStrength;
        float metallic, smoothness, normalStrength;

        GetComponents(fTime, out position, out rotation, out scale, out shearMatrix, out matrix, out color, out color2, out outlineColor, out gradColor, out gradTexColor, out texScaleX, out texScaleY, out texOffsetX, out texOffsetY, out gradRamp, out gradTexRamp, out outline,  out metallicSmoothnessNormalStrength, out metallic, out smoothness, out normalStrength);
        material.SetColor("_Color", color);
        material.SetColor("_Color2", color2);
        // With a zero outline width, the outline properties are not written, so the material keeps
        // whatever outline values it already had.
        if (outline > 0)
        {
            material.SetColor("_OutlineColor", outlineColor);
            // The stored 0..1 width goes through RuntimeEditor.ConvertRange with bounds 0..1 and
            // 0..0.24 before it reaches _Outline.
            material.SetFloat("_Outline", RuntimeEditor.ConvertRange(0f, 1f, 0f, .24f, outline));
        }
        material.SetColor("_Gradient", gradColor);
        material.SetColor("_TexGradient", gradTexColor);
        material.SetTextureScale("_MainTex", new Vector2(texScaleX, texScaleY));
        material.SetTextureOffset("_MainTex", new Vector2(texOffsetX, texOffsetY));
        material.SetFloat("_Bound", RuntimeEditor.ConvertRange(0f, 1f, 0f, 5f, gradRamp));
        material.SetFloat("_TexBound", RuntimeEditor.ConvertRange(0f, 1f, 0f, 5f, gradTexRamp));
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Smoothness", smoothness);
        material.SetFloat("_Scale", normalStrength);
        // Style encoding: None is 0.5, Linear is 0 and Radial is 1. Orientation is written only
        // for Linear, with Horizontal as 0 and anything else as 1.
        switch (modelBase.baseGradient)
        {
            case GradientType.None :
                material.SetFloat("_GradStyle", 0.5f);
                break;
            case GradientType.Linear:
                material.SetFloat("_GradStyle", 0f);
                material.SetFloat("_GradOrientation", modelBase.baseGradientOrientation == GradientOrientation.Horizontal ? 0f : 1f);
                break;
            case GradientType.Radial:
                material.SetFloat("_GradStyle", 1f);
                break;
        }
        switch (modelBase.textureGradient)
        {
            case GradientType.None:
                material.SetFloat("_TexGradStyle", 0.5f);
                break;
            case GradientType.Linear:
                material.SetFloat("_TexGradStyle", 0f);
                material.SetFloat("_TexGradOrientation", modelBase.textureGradientOrientation == GradientOrientation.Horizontal ? 0f : 1f);
                break;
            case GradientType.Radial:
                material.SetFloat("_TexGradStyle", 1f);
                break;
        }
    }

    /// <summary>
    /// Packs metallic, smoothness and normal strength into x, y and z so all three are blended with
    /// one Vector3.Lerp. Returns zero when there are no keyframes.
    /// </summary>
    public Vector3 GetMetallicSmoothnessNormalStrength(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (modelBase.keyframes.Count > 0)
        {
            if (bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                return Vector3.Lerp(
                    new Vector3(modelBase.keyframes[nIndex - 1].metallic, modelBase.keyframes[nIndex - 1].smoothness, modelBase.keyframes[nIndex - 1].normalStrength),
                    new Vector3(modelBase.keyframes[nIndex].metallic, modelBase.keyframes[nIndex].smoothness, modelBase.keyframes[nIndex].normalStrength),
                    fFactor);
            }
            else
            {
                return new Vector3(
                    modelBase.keyframes[nIndex].metallic, modelBase.keyframes[nIndex].smoothness, modelBase.keyframes[nIndex].normalStrength);
            }
        }
        return Vector3.zero;
    }
    /// <summary>
    /// Example: keyframes at time 0 with position (0,0,0) and time 2 with position (4,0,0). fTime
    /// 0.5 gives index 1 enclosed, factor 0.25, result (1,0,0). fTime 3 is past the end and returns
    /// (4,0,0).
    /// </summary>
    public Vector3 GetPosition(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (modelBase.keyframes.Count > 0)
        {
            // set position
            if(bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                return Vector3.Lerp(
                    new Vector3(modelBase.keyframes[nIndex - 1].positionX, modelBase.keyframes[nIndex - 1].positionY, modelBase.keyframes[nIndex - 1].positionZ),
                    new Vector3(modelBase.keyframes[nIndex].positionX, modelBase.keyframes[nIndex].positionY, modelBase.keyframes[nIndex].positionZ),
                    fFactor);
            }
            else
            {
                return new Vector3(
                    modelBase.keyframes[nIndex].positionX, modelBase.keyframes[nIndex].positionY, modelBase.keyframes[nIndex].positionZ);
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Reads only the keyframe chosen by the search, without blending. That keyframe is the later
    /// neighbour when fTime falls between two. The list must be non-empty here, as there is no
    /// Count check.
    /// </summary>
    public bool IsSnapRotationZero(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        return modelBase.keyframes[nIndex].snapRotationX == 0f && modelBase.keyframes[nIndex].snapRotationY == 0f && modelBase.keyframes[nIndex].snapRotationZ == 0f;
    }

    /// <summary>
    /// Converts each neighbour's Euler angles to a quaternion and slerps between them, so the blend
    /// follows the shortest arc instead of blending each angle separately. Returns identity with no
    /// keyframes.
    /// </summary>
    public Quaternion GetSnapRotation(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (modelBase.keyframes.Count > 0)
        {
            if (bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                Quaternion from = Quaternion.Euler(new Vector3(modelBase.keyframes[nIndex - 1].snapRotationX, modelBase.keyframes[nIndex - 1].snapRotationY, modelBase.keyframes[nIndex - 1].snapRotationZ));
                Quaternion to = Quaternion.Euler(new Vector3(modelBase.keyframes[nIndex].snapRotationX, modelBase.keyframes[nIndex].snapRotationY, modelBase.keyframes[nIndex].snapRotationZ));
                return Quaternion.Slerp(from, to, fFactor);
            }
            else
            {
                return Quaternion.Euler(new Vector3(modelBase.keyframes[nIndex].snapRotationX, modelBase.keyframes[nIndex].snapRotationY, modelBase.keyframes[nIndex].snapRotationZ));
            }
        }
        return Quaternion.identity;
    }

    /// <summary>
    /// Blends degrees with plain Mathf.Lerp, which has no wrap-around. Values 350 and 10 at factor
    /// 0.5 give 180, not 0.
    /// </summary>
    public float GetRotation(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (modelBase.keyframes.Count > 0)
        {
            if (bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                return Mathf.Lerp(modelBase.keyframes[nIndex - 1].rotation, modelBase.keyframes[nIndex].rotation, fFactor);
            }
            else
            {
                return modelBase.keyframes[nIndex].rotation;
            }
        }
        return 0.0f;
    }

    /// <summary>
    /// Returns zero scale when there are no keyframes. The other getters likewise return their zero
    /// or identity values.
    /// </summary>
    public Vector3 GetScale(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
         if (modelBase.keyframes.Count > 0)
        {
            if (bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                return Vector3.Lerp(
                    new Vector3(modelBase.keyframes[nIndex - 1].scaleX, modelBase.keyframes[nIndex - 1].scaleY, modelBase.keyframes[nIndex - 1].scaleZ),
                    new Vector3(modelBase.keyframes[nIndex].scaleX, modelBase.keyframes[nIndex].scaleY, modelBase.keyframes[nIndex].scaleZ),
                    fFactor);
            }
            else
            {
                return new Vector3(
                    modelBase.keyframes[nIndex].scaleX, modelBase.keyframes[nIndex].scaleY, modelBase.keyframes[nIndex].scaleZ);
            }
        }
        return Vector3.zero;
    }

    public Vector2 GetShear(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (modelBase.keyframes.Count > 0)
        {
            if (bEnclosed)
            {
                float fFactor = (fTime - modelBase.keyframes[nIndex - 1].time) / (modelBase.keyframes[nIndex].time -
                                                                                  modelBase.keyframes[nIndex - 1].time);
                return Vector2.Lerp(
                    new Vector2(modelBase.keyframes[nIndex - 1].shearX, modelBase.keyframes[nIndex - 1].shearY),
                    new Vector2(modelBase.keyframes[nIndex].shearX, modelBase.keyframes[nIndex].shearY),
                    fFactor);
            }
            else
            {
                return new Vector2(
                    modelBase.keyframes[nIndex].shearX, modelBase.keyframes[nIndex].shearY);
            }
        }
        // Vector3.zero converts implicitly to Vector2, dropping z.
        return Vector3.zero;
    }

    /// <summary>
    /// Writes shear into the two off-diagonal XY elements, so x' = x + sx·y and y' = sy·x + y, with
    /// z unchanged. With sx 0.5, the point (0,2) maps to (1,2).
    /// </summary>
    public Matrix4x4 GetShearMatrix(Vector2 vShear)
    {
        Matrix4x4 shearMatrix = Matrix4x4.identity;
        shearMatrix.m00 = 1.0f;
        shearMatrix.m01 = vShear.x;
        shearMatrix.m10 = vShear.y;
        shearMatrix.m11 = 1.0f;
        return shearMatrix;
    }

    /// <summary>
    /// Builds the shape-to-world matrix for fTime as TRS × shear × extra, so a point gets the extra
    /// transform first, then shear, scale, rotation and translation. The rotation is the snap
    /// rotation followed by the planar angle about -Z. SetComponentsFromMatrix peels the parts off
    /// in the matching order.
    /// </summary>
    public Matrix4x4 GetMatrix(float fTime)
    {
        Vector3 position;
        float rotation;
        Quaternion isSnapRotation;
        Vector3 scale;
        Matrix4x4 modelShearMatrix;
        Matrix4x4 modelExtraTransformMatrix;
        Matrix4x4 modelTotalTransformMatrix;
        GetTransformComponents(fTime, out position, out rotation, out isSnapRotation, out scale, out modelShearMatrix, out modelExtraTransformMatrix,out modelTotalTransformMatrix);

        Matrix4x4 TSR = Matrix4x4.TRS(new Vector3(position.x, position.y, position.z),
                                       isSnapRotation * Quaternion.AngleAxis(rotation, -Vector3.forward),
                                       new Vector3(scale.x, scale.y, scale.z)
                                       );

        var res = TSR * modelShearMatrix * modelExtraTransformMatrix;

        return res;
    }

    /// <summary>
    /// Stores the full matrix, then removes translation, rotation, scale and shear in turn by
    /// left-multiplying each inverse. This mirrors GetMatrix's TRS × shear × extra, and whatever
    /// remains becomes the extra matrix. The first setter may insert a keyframe at fTime, and the
    /// later ones reuse it because its time matches exactly.
    /// </summary>
    public void SetComponentsFromMatrix(float fTime, Matrix4x4 matrix)
    {
        SetTotalTransformMatrix(fTime, matrix);
        //Position
        Vector3 position = GetPositionFromMatrix(ref matrix);
        // Left-multiplying by the negative translation subtracts the position from column 3,
        // leaving the rest of the matrix untouched.
        matrix = Matrix4x4.Translate(-1.0f * position) * matrix;

        //Rotation
        Quaternion rotation = GetRotationFromMatrix(ref matrix);
        // Quaternion.LookRotation normalizes its inputs, so scale in the columns does not change
        // the extracted rotation.
        matrix = Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one).inverse * matrix;

        //Scale
        Vector3 scale = GetScaleFromMatrix(ref matrix);
        // Each scale axis is the length of the matching column of the rotation-free matrix, read
        // before that scale is divided out.
        matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale).inverse * matrix;

        //Shear
        Vector3 shear = GetShearFromMatrix(ref matrix);
        // Shear is read from the m01 and m10 elements left after removing scale. The Vector3
        // converts to Vector2 here, dropping the z component, which is always 0.
        matrix = GetShearMatrix(shear).inverse * matrix;

        SetPosition(fTime, position);
        var newRot = -rotation.eulerAngles.z; // note: the total transform includes the latest rotated quaternion
        // Example: a pure 30° Z rotation has eulerAngles.z 30, so the stored rotation is -30.
        // GetMatrix's AngleAxis about -Z then turns it back into +30.
        SetRotation(fTime, newRot);
        SetScale(fTime, scale);
        SetShear(fTime, shear);
        SetExtraTransformMatrix(fTime, matrix);

        // Dividing the planar part out of the full rotation leaves the snap rotation. Then snap ×
        // AngleAxis(newRot, -Z) reproduces the extracted rotation in GetMatrix. In the pure-Z case
        // above, the snap rotation is identity.
        var TSR = Quaternion.AngleAxis(newRot, -Vector3.forward);
        rotation *= Quaternion.Inverse(TSR);
        SetSnapRotation(rotation, fTime);
    }

    #region MatrixConversions
    static float GetZRotationFromMatrix(ref Matrix4x4 matrix)
    {
        // -57.29578 is minus the degrees-per-radian factor. Atan of a ratio only returns -90..90,
        // so the quadrant is lost when m11 is negative.
        float angle = -57.29578f * Mathf.Atan(matrix.m10 / matrix.m11);
        return angle;

    }

    /// <summary>
    /// Uses the matrix's Z column as forward and its Y column as up. LookRotation orthogonalizes up
    /// against forward.
    /// </summary>
    public static Quaternion GetRotationFromMatrix(ref Matrix4x4 matrix)
    {
        Vector3 forward;
        forward.x = matrix.m02;
        forward.y = matrix.m12;
        forward.z = matrix.m22;

        Vector3 upwards;
        upwards.x = matrix.m01;
        upwards.y = matrix.m11;
        upwards.z = matrix.m21;

        return Quaternion.LookRotation(forward, upwards);
    }

    /// <summary>
    /// Translation sits in column 3 of a Unity matrix.
    /// </summary>
    static Vector3 GetPositionFromMatrix(ref Matrix4x4 matrix)
    {
        float x = matrix.m03;
        float y = matrix.m13;
        float z = matrix.m23;
        return new Vector3(x, y, z);
    }

    public static Vector3 GetScaleFromMatrix(ref Matrix4x4 matrix)
    {        
        Vector3 scale;
        // Each column's length includes the bottom-row element, which is 0 for affine matrices, so
        // only the upper three rows contribute there.
        scale.x = new Vector4(matrix.m00, matrix.m10, matrix.m20, matrix.m30).magnitude;
        scale.y = new Vector4(matrix.m01, matrix.m11, matrix.m21, matrix.m31).magnitude;
        scale.z = new Vector4(matrix.m02, matrix.m12, matrix.m22, matrix.m32).magnitude;
        return scale;
    }

    static Vector3 GetShearFromMatrix(ref Matrix4x4 m)
    {
        // Returns the two XY off-diagonal elements as they stand, with z fixed at 0, matching the
        // layout GetShearMatrix writes.
        return new Vector3(m.m01,m.m10,0.0f);
    }
    #endregion MatrixConversions
    #endregion Getters

    #region Work with properties

    /// <summary>
    /// Adds the delta to the interpolated position and writes the sum at fTime, inserting a
    /// keyframe when needed. Passing moveChildren as false moves only this shape. Otherwise
    /// ShapeManager moves the shapes whose parent is this shapeID by the same delta.
    /// </summary>
    public void Move(Vector3 vDelta, float fTime, bool moveChildren = true)
    {
        Vector3 vPosition = GetPosition(fTime);
        Vector3 vNewPosition = vPosition + new Vector3(vDelta.x, vDelta.y, vDelta.z);
        SetPosition(fTime, vNewPosition);

        if(moveChildren)
            ShapeManager.Instance.MoveAllShapesWithParent(this.modelBase.shapeID, vDelta, fTime);
    }

    /// <summary>
    /// The offset matrix places a pivot frame at vCenter with orientation qRotation. Offset ×
    /// rotate × inverse offset therefore rotates about vCenter along that frame's axes, and it is
    /// applied after the shape's current world matrix before the result is decomposed back into
    /// keyframe fields.
    /// </summary>
    public void Rotate(Vector3 vCenter, Quaternion qRotation, Quaternion qRotationToApply, float fTime)
    {
        // matrix to transform from shape to world space
        Matrix4x4 shapeToWorldMatrix = GetMatrix(fTime);

        // matrix to transform from world to rotated world
        Matrix4x4 rotateMatrix = Matrix4x4.TRS(Vector3.zero, qRotationToApply, Vector3.one);

        Matrix4x4 offsetMatrix = Matrix4x4.TRS(vCenter,
                                               qRotation,
                                               Vector3.one);
        Matrix4x4 inverseOffsetMatrix = offsetMatrix.inverse;

        Matrix4x4 shapeToWorldMatrixRotated = offsetMatrix * rotateMatrix * inverseOffsetMatrix * shapeToWorldMatrix;
        // update components
        SetComponentsFromMatrix(fTime, shapeToWorldMatrixRotated);
    }

    public void Scale(Vector3 vCenter, Quaternion qRotation, Vector3 vScale, bool bLocalScale, float fTime)
    {
        // Local mode multiplies the stored scale per axis without touching rotation. Scale
        // (10,10,5) times (2,1,1) becomes (20,10,5).
        if(bLocalScale)
        {
            // simple scale
            Vector3 vOldScale = GetScale(fTime);
            vOldScale.Scale(vScale);
            SetScale(fTime, vOldScale);
        }
        else
        {
            // matrix to transform from shape to world space
            Matrix4x4 shapeToWorldMatrix = GetMatrix(fTime);

            // Outside local mode, the scale is applied in the pivot frame. If that frame is not
            // aligned with the shape, the decomposition can produce shear and extra-matrix terms.
            Matrix4x4 scaleMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(vScale.x, vScale.y, vScale.z));

            Matrix4x4 offsetMatrix = Matrix4x4.TRS(vCenter,
                                                   qRotation,
                                                   Vector3.one);
            Matrix4x4 inverseOffsetMatrix = offsetMatrix.inverse;

            Matrix4x4 shapeToWorldMatrixScaled = offsetMatrix * scaleMatrix * inverseOffsetMatrix * shapeToWorldMatrix;
            // update components
            SetComponentsFromMatrix(fTime, shapeToWorldMatrixScaled);
        }
    }

    /// <summary>
    /// Works like Rotate, applying the shear matrix in the pivot frame around vCenter and then
    /// decomposing the result.
    /// </summary>
    public void Shear(Vector3 vCenter, Quaternion qRotation, Vector2 vShear, float fTime)
    {
        // matrix to transform from shape to world space
        Matrix4x4 shapeToWorldMatrix = GetMatrix(fTime);

        Matrix4x4 shearMatrix = GetShearMatrix(vShear);

        Matrix4x4 offsetMatrix = Matrix4x4.TRS(vCenter,
                                               qRotation,
                                               Vector3.one);
        Matrix4x4 inverseOffsetMatrix = offsetMatrix.inverse;

        Matrix4x4 shapeToWorldMatrixSheared = offsetMatrix * shearMatrix * inverseOffsetMatrix * shapeToWorldMatrix;
        // update components
        SetComponentsFromMatrix(fTime, shapeToWorldMatrixSheared);
    }

    /// <summary>
    /// Lowers scaleZ by 50 × extrudeDelta, clamps it to ShapeManager's min and max heights times
    /// 50, and returns the new-to-old ratio. Example: scaleZ 100 and delta -0.2 give 110, returning
    /// 1.1 if within limits. A clamp can shrink the ratio toward 1.
    /// </summary>
    public float Extrude(float extrudeDelta, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        float newHeight = modelBase.keyframes[nIndex].scaleZ - 50* extrudeDelta;

        // Clamp the height
        float clampedHeight = Mathf.Clamp(newHeight, ShapeManager.Instance.minimumShapeHeight * 50f, ShapeManager.Instance.maximumShapeHeight * 50f);

        float scaleDelta = clampedHeight / modelBase.keyframes[nIndex].scaleZ;

        modelBase.keyframes[nIndex].scaleZ = clampedHeight;

        return scaleDelta;
    }

    /// <summary>
    /// Adds to positionZ of the keyframe at fTime directly, inserting an interpolated keyframe
    /// first when none is within resolution.
    /// </summary>
    public void Raise(float fDelta, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].positionZ += fDelta;
    }

    /// <summary>
    /// Like every setter below, it uses add mode so the value lands on a keyframe at fTime. It
    /// never overwrites a neighbour more than 0.1 away.
    /// </summary>
    public void SetPosition(float fTime, Vector3 vPosition)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].positionX = vPosition.x;
        modelBase.keyframes[nIndex].positionY = vPosition.y;
        modelBase.keyframes[nIndex].positionZ = vPosition.z;
    }

    void SetRotation(float fTime, float fNewRotation)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].rotation = fNewRotation;
    }

    void SetScale(float fTime, Vector3 vNewScale)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].scaleX = vNewScale.x;
        modelBase.keyframes[nIndex].scaleY = vNewScale.y;
        modelBase.keyframes[nIndex].scaleZ = vNewScale.z;
    }

    void SetShear(float fTime, Vector2 vShear)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].shearX = vShear.x;
        modelBase.keyframes[nIndex].shearY = vShear.y;
    }

    void SetTotalTransformMatrix(float fTime, Matrix4x4 m)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        // The undecomposed matrix is stored as given, before SetComponentsFromMatrix splits it
        // into parts.
        modelBase.keyframes[nIndex].totalTransformMatrix = Matrix4x4ToSerializableMatrix(m);
    }

    void SetExtraTransformMatrix(float fTime, Matrix4x4 m)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].extraTransformMatrix = Matrix4x4ToSerializableMatrix(m);
    }
    /// <summary>
    /// Left-multiplies the stored extra matrix, so mod acts after the existing extra transform and
    /// before shear in GetMatrix's order.
    /// </summary>
    public void ModifyExtraTransformMatrix(float fTime, Matrix4x4 mod)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        Matrix4x4 extraTransformMatrix = ToMatrix(modelBase.keyframes[nIndex].extraTransformMatrix);
        modelBase.keyframes[nIndex].extraTransformMatrix = Matrix4x4ToSerializableMatrix(mod * extraTransformMatrix);
    }
    /// <summary>
    /// The colorName strings are the same shader property names SetComponentsToMaterial writes. An
    /// unknown name changes no color, though a keyframe may still be inserted at fTime.
    /// </summary>
    public void SetColor(Color color, string colorName, float fTime = 0f)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        // The implicit conversion to Color32 quantizes each 0..1 float channel to a byte.
        Color32 color32 = color;
        switch (colorName)
        {
            case "_Color":
                modelBase.keyframes[nIndex].colorPrimary = Color32ToSerializableColor(color32);
                break;
            case "_Color2":
                modelBase.keyframes[nIndex].colorSecondary = Color32ToSerializableColor(color32);
                break;
            case "_OutlineColor":
                modelBase.keyframes[nIndex].colorOutline= Color32ToSerializableColor(color32);
                break;
            case "_Gradient":
                modelBase.keyframes[nIndex].colorGradient = Color32ToSerializableColor(color32);
                break;
            case "_TexGradient":
                modelBase.keyframes[nIndex].colorTexGradient= Color32ToSerializableColor(color32);
                break;
        }                
    }

    public void SetMetallic(float fValue, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].metallic = fValue;
    }

    public void SetSmoothness(float fValue, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].smoothness = fValue;
    }

    public void SetNormalStrength(float fValue, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].normalStrength = fValue;
    }

    public void SetTextureScale(float fValueX, float fValueY, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].texScaleX = fValueX;
        modelBase.keyframes[nIndex].texScaleY = fValueY;
    }
    
    public void SetTextureOffset(float fValueX, float fValueY, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].texOffsetX = fValueX;
        modelBase.keyframes[nIndex].texOffsetY = fValueY;
    }

    public void SetGradRamp(float fValue, float fTime, string sColorTemp)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        // The base ramp is chosen by "_Color" or "_Gradient", and the texture ramp by "_Color2" or
        // "_TexGradient". Any other name leaves both unchanged.
        if (sColorTemp == "_Color" || sColorTemp == "_Gradient")
        {
            modelBase.keyframes[nIndex].gradRamp = fValue;
        }
        else if (sColorTemp == "_Color2" || sColorTemp == "_TexGradient")
        {
            modelBase.keyframes[nIndex].gradTexRamp = fValue;
        }
    }

    public void SetOutlineWidth(float fValue, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].outlineWidth = fValue;
    }

    /// <summary>
    /// Switching snapping off detaches the shape by resetting parentShapeID to -1. Switching it on
    /// leaves the parent ID as it is. Returns the new state.
    /// </summary>
    public bool ToggleSnapping()
    {        
        modelBase.isSnapping = !modelBase.isSnapping;
        if (!modelBase.isSnapping)
        {
            modelBase.parentShapeID = -1;
        }
        return modelBase.isSnapping;
    }

    /// <summary>
    /// Stores Unity's Euler decomposition, whose angles lie in 0..360. GetSnapRotation rebuilds the
    /// quaternion from these with Quaternion.Euler.
    /// </summary>
    public void SetSnapRotation(Quaternion rotation, float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        modelBase.keyframes[nIndex].snapRotationX = rotation.eulerAngles.x;
        modelBase.keyframes[nIndex].snapRotationY = rotation.eulerAngles.y;
        modelBase.keyframes[nIndex].snapRotationZ = rotation.eulerAngles.z;
    }

    /// <summary>
    /// Slot count per modifier in each keyframe's flat list: 0 for the two boolean types and 3 for
    /// every other type. AddModifier, RemoveModifier and the param accessors all use this to
    /// compute offsets.
    /// </summary>
    int GetNumParamsForModifier(ModifierType type)
    {
        int numParams = 3; // Default

        switch (type)
        {
            case ModifierType.SubtractBoolean:
                numParams = 0;
                break;
            case ModifierType.AndBoolean:
                numParams = 0;
                break;
        };
        return numParams;
    }

    /// <summary>
    /// Appends the type and adds its zero-filled slots to the end of every keyframe's list, so slot
    /// order keeps matching modifier order. Returns the new modifier's index. Duplicates are
    /// allowed, but type-based lookups find only the first.
    /// </summary>
    public int AddModifier(ModifierType type)
    {
        modelBase.modifiers.Add(type);
        int numParams = GetNumParamsForModifier(type);
        for (int i = 0; i < modelBase.keyframes.Count; i++)
        {
            for (int j = 0; j < numParams; j++)
            {
                modelBase.keyframes[i].modifierParams.Add(0.0f);
            }
        }
        return modelBase.modifiers.Count-1;
    }    
    /// <summary>
    /// Finds the slot offset of the first modifier of this type by summing earlier slot counts, and
    /// removes that range from every keyframe. Example: with a 3-slot modifier, a SubtractBoolean
    /// and another 3-slot modifier, removing the last one removes slots 3..5. An absent type
    /// removes nothing.
    /// </summary>
    public void RemoveModifier(ModifierType type)
    {
        int numParams = GetNumParamsForModifier(type);
        int paramIndex = 0;
        for (int i = 0; i < modelBase.modifiers.Count; i++)
        {
            if (modelBase.modifiers[i] == type)
            {
                for (int j = 0; j < modelBase.keyframes.Count; j++)
                {
                    modelBase.keyframes[j].modifierParams.RemoveRange(paramIndex, numParams);
                }
                break;
            }
            else
            {
                paramIndex += GetNumParamsForModifier(modelBase.modifiers[i]);
            }
        }
        modelBase.modifiers.Remove(type);
    }
    public void SetModifierParams(ModifierType type, List<float> modifierParams, float fTime = 0f)
    {
        int numParams = GetNumParamsForModifier(type);
        // A count mismatch is only logged. The copy below still runs with the type's expected
        // count.
        if (numParams != modifierParams.Count)
        {
            Debug.LogError("Parameter number mismatch - expected " + numParams + " got " + modifierParams.Count);
        }
        int paramIndex = 0;
        for (int i = 0; i < modelBase.modifiers.Count; i++)
        {
            if (modelBase.modifiers[i] == type)
            {
                // The same values are written into every keyframe at this modifier's offset, so
                // modifier parameters do not vary across the animation through this method.
                for (int j = 0; j < modelBase.keyframes.Count; j++)
                {
                    for (int k = 0; k < numParams; k++)
                    {
                        modelBase.keyframes[j].modifierParams[paramIndex + k] = modifierParams[k];
                    }
                }
                break;
            }
            else
            {
                paramIndex += GetNumParamsForModifier(modelBase.modifiers[i]);
            }
        }
    }
    /// <summary>
    /// Finds or inserts the keyframe at fTime, then returns a copied range of that keyframe's slots
    /// for the first modifier of this type. Changing the returned list does not change the
    /// keyframe.
    /// </summary>
    public List<float> GetModifierParams(ModifierType type, float fTime = 0f)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, true, out nIndex, out bEnclosed);
        // The offset is the sum of the slot counts of the modifiers ahead of this one.
        int modifierIndex = 0;
        int listIndex = modelBase.modifiers.IndexOf(type);
        for (int i = 0; i < listIndex; i++)
        {
            modifierIndex += GetNumParamsForModifier(modelBase.modifiers[i]);
        }
        return modelBase.keyframes[nIndex].modifierParams.GetRange(modifierIndex, GetNumParamsForModifier(type));
    }

    /// <summary>
    /// True when the shape is not text and has at least one modifier other than the two boolean
    /// types. Boolean-only or text shapes return false.
    /// </summary>
    public bool GetRequiresSubdivision()
    {
        if (!modelBase.isText)
        {
            for (int i = 0; i < modelBase.modifiers.Count; i++)
            {
                if (modelBase.modifiers[i] != ModifierType.SubtractBoolean && modelBase.modifiers[i] != ModifierType.AndBoolean)
                {
                    return true;
                }
            }
        }
        return false;
    }
    #endregion Work with properties

    // note: this function is kind of hacky now
    public ModifierType GetCSGType() 
    {
        // Returns the first boolean modifier in list order, so a shape carrying both boolean types
        // reports only the earlier one.
        for (int i = 0; i < modelBase.modifiers.Count; i++)
        {
            if (modelBase.modifiers[i] == ModifierType.SubtractBoolean || modelBase.modifiers[i] == ModifierType.AndBoolean)
            {
                return modelBase.modifiers[i];
            }
        }

        return ModifierType.None;
    }

    /// <summary>
    /// Collects into the shared list the IDs of shapes this one was created from, then follows each
    /// one's own creators through its ViewShape component, depth first. Contains keeps IDs unique
    /// in the list. IDs with no live shape object are still recorded but not followed.
    /// </summary>
    public void GetCreatingShapes(ref List<int> shapes)
    {
        if (modelBase.createdByShapes == null)
        {
            return;
        }
        foreach (int shapeIdx in modelBase.createdByShapes)
        {
            if (!shapes.Contains(shapeIdx))
            {
                shapes.Add(shapeIdx);
            }
            var shapeObj = ShapeManager.Instance.GetShapeById(shapeIdx);
            if (shapeObj != null && shapeObj.GetComponent<ViewShape>())
            {
                shapeObj.GetComponent<ViewShape>().dataModelShape.GetCreatingShapes(ref shapes);
            }
        }
    }
}
