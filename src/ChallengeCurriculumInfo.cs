/*
 * Serializable record, mapped to protobuf fields 1 and 2, holding a curriculum challenge's short
 * name and parent curriculum id.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class ChallengeCurriculumInfo
    {
        [ProtoMember(1)] public string shortName;
        [ProtoMember(2)] public int parentCurriculumId;
    }
}
