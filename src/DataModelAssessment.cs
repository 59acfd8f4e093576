/*
 * Protobuf contract for one assessment record: user ID, result index, feedback text and curriculum
 * name.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelAssessment
    {
        [ProtoMember(1)] public int UserId;
        [ProtoMember(2)] public int ResultIndex;
        [ProtoMember(3)] public string Feedback;
        [ProtoMember(4)] public string CurriculumName;
    }
}
