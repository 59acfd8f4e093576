/*
 * Protobuf contract for one shape's persistent state: IDs and parent, mesh and texture references,
 * keyframes, modifiers, grouping and boolean-merge links, text and video flags, flip and lock
 * flags, gradient settings and gear tooth parameters.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelShapeBase
    {
        [ProtoMember(1)] public int shapeID;
        [ProtoMember(2)] public int parentShapeID;
        [ProtoMember(3)] public string meshUID;
        [ProtoMember(4)] public string textureUID;
        /// <summary>
        /// Unlike the two lists below, keyframes has no default, so it is null until assigned or
        /// read from data.
        /// </summary>
        [ProtoMember(5)] public List<DataKeyframe> keyframes;
        [ProtoMember(6)] public List<ModifierType> modifiers = new List<ModifierType>();
        /// <summary>
        /// Both of these lists start empty, so entries can be added without first creating the
        /// list.
        /// </summary>
        [ProtoMember(7)] public List<int> createdByShapes = new List<int>();
        /// <summary>
        /// Defaults to an empty string, so fresh instances carry an empty group ID rather than
        /// null.
        /// </summary>
        [ProtoMember(8)] public string groupUID = string.Empty;
        [ProtoMember(9)] public bool isGroupKing;
        [ProtoMember(10)] public int groupCreatorID;
        [ProtoMember(11)] public bool wasMergedByBoolean;
        [ProtoMember(12)] public bool isIgnoringBoolean;
        [ProtoMember(13)] public int booleanMaster;
        [ProtoMember(14)] public int booleanStyleMaster;
        [ProtoMember(15)] public bool isText;
        [ProtoMember(16)] public string text;
        [ProtoMember(17)] public string fontName;
        [ProtoMember(18)] public bool isVideo;
        [ProtoMember(19)] public bool isSnapping;
        [ProtoMember(20)] public bool isFlipped;
        [ProtoMember(21)] public bool isFlippedY;
        [ProtoMember(22)] public bool isFlippedZ;
        [ProtoMember(23)] public bool locked;
        [ProtoMember(24)] public bool hasPower;
        [ProtoMember(25)] public bool isJoined;
        [ProtoMember(26)] public GradientType baseGradient;
        [ProtoMember(27)] public GradientOrientation baseGradientOrientation;
        [ProtoMember(28)] public GradientType textureGradient;
        [ProtoMember(29)] public GradientOrientation textureGradientOrientation;
        [ProtoMember(30)] public float gearRadius;
        [ProtoMember(31)] public float gearThickness;
        [ProtoMember(32)] public int toothCount;
        [ProtoMember(33)] public float toothLength;
        [ProtoMember(34)] public float toothWidth;
        [ProtoMember(35)] public float toothAngleOffset;
        [ProtoMember(36)] public float toothSkew;
        [ProtoMember(37)] public float toothValleySize;
        [ProtoMember(38)] public float toothValleyAngleOffset;
        [ProtoMember(39)] public float twistAngle;
    }
}
