/*
 * Protobuf contract describing one stored mesh rather than its geometry: identity and owner, names
 * and descriptions, drawer placement flags, unlock state, type, picture links, cost, use count,
 * local and server sync flags, and tags.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DataModel
{
    [Serializable, ProtoContract]
    public class DataModelMeshMetadata
    {
        [ProtoMember(1)] public string uniqueID;
        [ProtoMember(2)] public int ownerID;
        [ProtoMember(3)] public string ownerName;
        [ProtoMember(4)] public string meshName;
        [ProtoMember(5)] public string localisedName;
        [ProtoMember(6)] public bool isPublic;
        [ProtoMember(7)] public bool isInDrawer;
        [ProtoMember(8)] public bool isInToyDesignerDrawer;
        [ProtoMember(9)] public bool isInVoxelDrawer;
        [ProtoMember(10)] public bool unlocked;
        /// <summary>
        /// DateTime members keep their Kind when written through DataModelSerializer, whose static
        /// constructor enables IncludeDateTimeKind on the default model.
        /// </summary>
        [ProtoMember(11)] public DateTime unlockedOn;
        [ProtoMember(12)] public int drawerID;
        [ProtoMember(13)] public MeshType meshType;
        [ProtoMember(14)] public string pictureUrl;
        [ProtoMember(15)] public string largePictureUrl;
        [ProtoMember(16)] public string languageCode;
        [ProtoMember(17)] public string source_link;
        [ProtoMember(18)] public int cost;
        [ProtoMember(19)] public string localisedDescription;
        [ProtoMember(20)] public int useCount;
        [ProtoMember(21)] public DateTime modificationDate;
        [ProtoMember(22)] public bool isOnServer;
        [ProtoMember(23)] public bool isModifiedLocally;
        [ProtoMember(24)] public string category;
        /// <summary>
        /// Tags appear twice: as structured tag records, which default to an empty list, and as a
        /// plain string array, which defaults to null.
        /// </summary>
        [ProtoMember(25)] public List<DataModelTag> tagDatas = new List<DataModelTag>();
        [ProtoMember(26)] public string[] tags;
    }
}
