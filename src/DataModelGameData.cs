/*
 * Protobuf contract wrapping a list of item strings that starts empty.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelGameData
    {
        [ProtoMember(1)] public List<string> items = new List<string>();
    }
}
