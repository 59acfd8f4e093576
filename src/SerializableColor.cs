/*
 * Carries a colour as four byte channels, tagged as protobuf-net fields 1 to 4 and marked for .NET
 * serialization; the empty constructor lets a serializer create it before filling the fields.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class SerializableColor
    {
        [ProtoMember(1)] public byte r;
        [ProtoMember(2)] public byte g;
        [ProtoMember(3)] public byte b;
        [ProtoMember(4)] public byte a;

        public SerializableColor()
        {
        }

        public SerializableColor(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}
