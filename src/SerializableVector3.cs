/*
 * A three-float vector tagged as protobuf-net fields 1 to 3, with an empty constructor that
 * deserializers use before filling fields.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class SerializableVector3
    {
        [ProtoMember(1)] public float x;
        [ProtoMember(2)] public float y;
        [ProtoMember(3)] public float z;

        public SerializableVector3()
        {
        }

        public SerializableVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
