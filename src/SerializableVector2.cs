/*
 * A two-float vector tagged as protobuf-net fields 1 and 2, with an empty constructor for
 * deserializers.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class SerializableVector2
    {
        [ProtoMember(1)] public float x;
        [ProtoMember(2)] public float y;

        public SerializableVector2()
        {
        }

        public SerializableVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
