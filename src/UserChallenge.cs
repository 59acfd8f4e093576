/*
 * A user's challenge record, stored with protobuf through DataModelSerializer. Deserialize fills
 * this instance from bytes, and Save writes it to a file under the user challenges path.
 */
using System;
using System.IO;
using DataModel;
using ProtoBuf;

[ProtoContract]
public class UserChallenge
{
    [ProtoMember(1)] public int userId;
    [ProtoMember(2)] public int challengeId;
    [ProtoMember(3)] public string designUID = string.Empty;
    [ProtoMember(4)] public string status;
    [ProtoMember(5)] public bool isSynced;
    [ProtoMember(6)] public DateTime createdAt;
    [ProtoMember(7)] public DateTime updatedAt;
    [ProtoMember(8)] public DataModelAssessment assessment;

    /// <summary>
    /// Any exception, including one from a null array, becomes a false result.
    /// </summary>
    public bool Deserialize(byte[] data)
    {
        try
        {
            new DataModelSerializer().Deserialize(new MemoryStream(data), this, typeof(UserChallenge));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Save()
    {
        MemoryStream ms = new MemoryStream();
        new DataModelSerializer().Serialize(ms, this);
        // The file is named userId_challengeId_designUID.uchl, so user 7, challenge 3 with an
        // empty designUID gives 7_3_.uchl.
        File.WriteAllBytes(MakerAssets.PATH_USER_CHALLENGES + userId + "_" + challengeId + "_" + designUID + ".uchl", ms.ToArray());
    }
}
