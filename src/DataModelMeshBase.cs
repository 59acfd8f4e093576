/*
 * Protobuf contract for a mesh's stored geometry: an outline of points with in and out controls
 * and a per-point natural flag, built mesh arrays (vertices, uv, normals, triangles), attachment
 * points and rotations, an initial scale and raw voxel bytes.
 */
using System;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelMeshBase
    {
        [ProtoMember(1)] public bool isFilled;
        [ProtoMember(2)] public int vertexCount;
        /// <summary>
        /// Only points has a default (an empty array); every other array stays null until set.
        /// </summary>
        [ProtoMember(3)] public SerializableVector3[] points = new SerializableVector3[0];
        [ProtoMember(4)] public SerializableVector3[] inControls;
        [ProtoMember(5)] public SerializableVector3[] outControls;
        [ProtoMember(6)] public bool[] natural;
        [ProtoMember(7)] public SerializableVector3[] vertices;
        [ProtoMember(8)] public SerializableVector2[] uv;
        [ProtoMember(9)] public SerializableVector3[] normals;
        [ProtoMember(10)] public int[] triangles;
        [ProtoMember(11)] public SerializableVector3[] attachmentPoints;
        [ProtoMember(12)] public SerializableVector3[] attachmentRotations;
        [ProtoMember(13)] public float initialScale;
        [ProtoMember(14)] public byte[] voxelData;
    }
}
