/*
 * Protobuf contract for a hero's look: per-part mesh and color setups, skin and hair colors, and
 * an animation name with a frame number.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelHero
    {
        [ProtoMember(1)] public List<DataHeroPartSetup> parts;
        [ProtoMember(2)] public SerializableColor skinColor;
        [ProtoMember(3)] public SerializableColor hairColor;
        [ProtoMember(4)] public string animationName;
        [ProtoMember(5)] public int animationFrame;
    }
}
