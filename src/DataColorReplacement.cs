/*
 * Protobuf contract holding two colors: the one to replace and its target.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataColorReplacement
    {
        [ProtoMember(1)] public SerializableColor colorToReplace;
        [ProtoMember(2)] public SerializableColor targetColor;
    }
}
