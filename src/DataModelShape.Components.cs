/*
 * Samples a shape's keyframes at a given time. As used here, GetKeyframeIndex finds a keyframe
 * index for fTime and reports whether fTime lies between that keyframe and the one before it. Lerp
 * and LerpColor blend those two linearly, while the two matrices are taken unblended from the
 * earlier keyframe. GetComponents builds on GetTransformComponents and then samples the colors,
 * texture, gradient, outline and material values.
 */
using DataModel;
using UnityEngine;

public partial class DataModelShape
{
    /// <summary>
    /// Returns the keyframe whose matrices apply at fTime: the earlier neighbour when fTime falls
    /// between two keyframes, the found one otherwise, or null when no index is found.
    /// </summary>
    DataKeyframe KeyframeAt(float fTime)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (nIndex < 0) return null;
        return modelBase.keyframes[bEnclosed ? nIndex - 1 : nIndex];
    }

    /// <summary>
    /// Samples one float field at fTime. Between two keyframes it blends linearly, and Mathf.Lerp
    /// clamps t to 0..1; e.g. from.time 1 with value 10, to.time 3 with value 20 and fTime 2 give t
    /// = 0.5 and a result of 15. Otherwise it returns the found keyframe's value, or 0 when none is
    /// found.
    /// </summary>
    float Lerp(float fTime, System.Func<DataKeyframe, float> value)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (nIndex < 0) return 0f;
        if (!bEnclosed) return value(modelBase.keyframes[nIndex]);
        DataKeyframe from = modelBase.keyframes[nIndex - 1], to = modelBase.keyframes[nIndex];
        return Mathf.Lerp(value(from), value(to), (fTime - from.time) / (to.time - from.time));
    }

    /// <summary>
    /// Same scheme for colors, but returns white when no keyframe is found or when the color at
    /// nIndex is null. The blend itself is done by the LerpColor overload taking two serializable
    /// colors, and the result is then converted to a Unity color.
    /// </summary>
    Color LerpColor(float fTime, System.Func<DataKeyframe, SerializableColor> value)
    {
        int nIndex;
        bool bEnclosed;
        GetKeyframeIndex(fTime, false, out nIndex, out bEnclosed);
        if (nIndex < 0 || value(modelBase.keyframes[nIndex]) == null) return Color.white;
        if (!bEnclosed) return SerializableColorToColor32(value(modelBase.keyframes[nIndex]));
        DataKeyframe from = modelBase.keyframes[nIndex - 1], to = modelBase.keyframes[nIndex];
        return SerializableColorToColor32(LerpColor(value(from), value(to), (fTime - from.time) / (to.time - from.time)));
    }

    /// <summary>
    /// A null matrix counts as identity, so keyframes without matrices leave transforms unchanged.
    /// </summary>
    static Matrix4x4 ToMatrix(SerializableMatrix m)
    {
        return m == null ? Matrix4x4.identity : SerializableMatrixToMatrix4x4(m);
    }

    /// <summary>
    /// Position, rotation, snap rotation, scale and shear come from separate getters; the two
    /// matrices are not blended but read from KeyframeAt, with identity when there is no keyframe.
    /// </summary>
    public void GetTransformComponents(float fTime, out Vector3 position, out float rotation, out Quaternion snapRotation, out Vector3 scale,
        out Matrix4x4 shearMatrix, out Matrix4x4 extraTransformMatrix, out Matrix4x4 totalTransformMatrix)
    {
        position = GetPosition(fTime);
        rotation = GetRotation(fTime);
        snapRotation = GetSnapRotation(fTime);
        scale = GetScale(fTime);
        shearMatrix = GetShearMatrix(GetShear(fTime));
        DataKeyframe keyframe = KeyframeAt(fTime);
        extraTransformMatrix = ToMatrix(keyframe == null ? null : keyframe.extraTransformMatrix);
        totalTransformMatrix = ToMatrix(keyframe == null ? null : keyframe.totalTransformMatrix);
    }

    /// <summary>
    /// Fills the out values for fTime from one GetTransformComponents call plus per-field sampling.
    /// The total matrix is computed but dropped, the snap quaternion is returned as Euler angles in
    /// degrees, and metallic, smoothness and normal strength arrive packed in the x, y and z of one
    /// vector.
    /// </summary>
    public void GetComponents(float fTime, out Vector3 position, out float rotation, out Vector3 scale, out Matrix4x4 shearMatrix, out Matrix4x4 extraTransformMatrix,
        out Color color, out Color color2, out Color outlineColor, out Color gradColor, out Color gradTexColor,
        out float texScaleX, out float texScaleY, out float texOffsetX, out float texOffsetY, out float gradRamp, out float gradTexRamp, out float outline,
        out Vector3 snapRotation, out float metallic, out float smoothness, out float normalStrength)
    {
        Quaternion snap;
        Matrix4x4 total;
        GetTransformComponents(fTime, out position, out rotation, out snap, out scale, out shearMatrix, out extraTransformMatrix, out total);
        snapRotation = snap.eulerAngles;
        color = LerpColor(fTime, k => k.colorPrimary);
        color2 = LerpColor(fTime, k => k.colorSecondary);
        outlineColor = LerpColor(fTime, k => k.colorOutline);
        gradColor = LerpColor(fTime, k => k.colorGradient);
        gradTexColor = LerpColor(fTime, k => k.colorTexGradient);
        texScaleX = Lerp(fTime, k => k.texScaleX);
        texScaleY = Lerp(fTime, k => k.texScaleY);
        texOffsetX = Lerp(fTime, k => k.texOffsetX);
        texOffsetY = Lerp(fTime, k => k.texOffsetY);
        gradRamp = Lerp(fTime, k => k.gradRamp);
        gradTexRamp = Lerp(fTime, k => k.gradTexRamp);
        outline = Lerp(fTime, k => k.outlineWidth);
        Vector3 materialValues = GetMetallicSmoothnessNormalStrength(fTime);
        metallic = materialValues.x;
        smoothness = materialValues.y;
        normalStrength = materialValues.z;
    }
}
