/*
 * Protobuf contract giving one hero part its mesh UID and a list of color replacements.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataHeroPartSetup
    {
        [ProtoMember(1)] public string meshUID;
        [ProtoMember(2)] public List<DataColorReplacement> colorReplacements;
    }
}
