/*
 * One animation keyframe for a shape, serialized with protobuf: a time plus transform, color,
 * texture, gradient, snap and material values, modifier parameters and two optional matrices.
 * DataModelShape reads keyframes by time and blends neighbouring ones. The copy constructor gives
 * a duplicate whose colors and parameter list are new objects.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataKeyframe
    {
        /// <summary>
        /// Position on the timeline; DataModelShape computes the blend factor between neighbouring
        /// keyframes as (fTime - from.time) / (to.time - from.time).
        /// </summary>
        [ProtoMember(1)] public float time;
        [ProtoMember(2)] public float positionX;
        [ProtoMember(3)] public float positionY;
        [ProtoMember(4)] public float positionZ;
        [ProtoMember(5)] public float rotation;
        [ProtoMember(6)] public float scaleX;
        [ProtoMember(7)] public float scaleY;
        [ProtoMember(8)] public float scaleZ;
        [ProtoMember(9)] public float shearX;
        [ProtoMember(10)] public float shearY;
        [ProtoMember(11)] public SerializableColor colorPrimary;
        [ProtoMember(12)] public SerializableColor colorSecondary;
        [ProtoMember(13)] public SerializableColor colorOutline;
        [ProtoMember(14)] public SerializableColor colorGradient;
        [ProtoMember(15)] public SerializableColor colorTexGradient;
        [ProtoMember(16)] public float texScaleX;
        [ProtoMember(17)] public float texScaleY;
        [ProtoMember(18)] public float texOffsetX;
        [ProtoMember(19)] public float texOffsetY;
        [ProtoMember(20)] public float gradRamp;
        [ProtoMember(21)] public float gradTexRamp;
        [ProtoMember(22)] public float outlineWidth;
        [ProtoMember(23)] public float snapOffsetZ;
        [ProtoMember(24)] public float snapRotationX;
        [ProtoMember(25)] public float snapRotationY;
        [ProtoMember(26)] public float snapRotationZ;
        [ProtoMember(27)] public float metallic;
        [ProtoMember(28)] public float smoothness;
        [ProtoMember(29)] public float normalStrength;
        /// <summary>
        /// Starts as an empty list so values can be appended without a null check; the copy
        /// constructor keeps that guarantee even when the source list is null.
        /// </summary>
        [ProtoMember(30)] public List<float> modifierParams = new List<float>();
        [ProtoMember(31)] public SerializableMatrix totalTransformMatrix;
        [ProtoMember(32)] public SerializableMatrix extraTransformMatrix;

        /// <summary>
        /// Parameterless constructor, which protobuf-net uses to create instances while reading,
        /// alongside the copying one below.
        /// </summary>
        public DataKeyframe()
        {
        }

        /// <summary>
        /// Copies each field of other: plain values directly, colors rebuilt, the list duplicated
        /// and matrices passed through Clone, so edits to the new colors or list leave other
        /// unchanged. A null other throws NullReferenceException on the first read.
        /// </summary>
        public DataKeyframe(DataKeyframe other)
        {
            time = other.time;
            positionX = other.positionX;
            positionY = other.positionY;
            positionZ = other.positionZ;
            rotation = other.rotation;
            scaleX = other.scaleX;
            scaleY = other.scaleY;
            scaleZ = other.scaleZ;
            shearX = other.shearX;
            shearY = other.shearY;
            colorPrimary = Copy(other.colorPrimary);
            colorSecondary = Copy(other.colorSecondary);
            colorOutline = Copy(other.colorOutline);
            colorGradient = Copy(other.colorGradient);
            colorTexGradient = Copy(other.colorTexGradient);
            texScaleX = other.texScaleX;
            texScaleY = other.texScaleY;
            texOffsetX = other.texOffsetX;
            texOffsetY = other.texOffsetY;
            gradRamp = other.gradRamp;
            gradTexRamp = other.gradTexRamp;
            outlineWidth = other.outlineWidth;
            snapOffsetZ = other.snapOffsetZ;
            snapRotationX = other.snapRotationX;
            snapRotationY = other.snapRotationY;
            snapRotationZ = other.snapRotationZ;
            metallic = other.metallic;
            smoothness = other.smoothness;
            normalStrength = other.normalStrength;
            // A null source list becomes an empty one here rather than staying null.
            modifierParams = other.modifierParams == null ? new List<float>() : new List<float>(other.modifierParams);
            // Null matrices stay null, which ToMatrix in DataModelShape later treats as identity.
            totalTransformMatrix = other.totalTransformMatrix == null ? null : other.totalTransformMatrix.Clone();
            extraTransformMatrix = other.extraTransformMatrix == null ? null : other.extraTransformMatrix.Clone();
        }

        /// <summary>
        /// Builds a fresh color from r, g, b and a, and returns null for null, so the copy never
        /// shares a color object with its source.
        /// </summary>
        static SerializableColor Copy(SerializableColor c)
        {
            return c == null ? null : new SerializableColor(c.r, c.g, c.b, c.a);
        }
    }
}
