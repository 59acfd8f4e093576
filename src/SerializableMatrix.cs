/*
 * Carries a 4x4 float matrix as sixteen public fields, tagged as protobuf-net members 1 to 16 in
 * the order m00, m01 and so on through m33, and marked for .NET serialization.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class SerializableMatrix
    {
        [ProtoMember(1)] public float m00;
        [ProtoMember(2)] public float m01;
        [ProtoMember(3)] public float m02;
        [ProtoMember(4)] public float m03;
        [ProtoMember(5)] public float m10;
        [ProtoMember(6)] public float m11;
        [ProtoMember(7)] public float m12;
        [ProtoMember(8)] public float m13;
        [ProtoMember(9)] public float m20;
        [ProtoMember(10)] public float m21;
        [ProtoMember(11)] public float m22;
        [ProtoMember(12)] public float m23;
        [ProtoMember(13)] public float m30;
        [ProtoMember(14)] public float m31;
        [ProtoMember(15)] public float m32;
        [ProtoMember(16)] public float m33;

        public SerializableMatrix()
        {
        }

        /// <summary>
        /// The arguments come in the same order as the protobuf member numbers.
        /// </summary>
        public SerializableMatrix(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13,
            float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03;
            this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13;
            this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23;
            this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33;
        }

        /// <summary>
        /// All sixteen fields are floats, so MemberwiseClone gives a copy whose later changes never
        /// reach the original.
        /// </summary>
        public SerializableMatrix Clone()
        {
            return (SerializableMatrix)MemberwiseClone();
        }
    }
}
