/*
 * Per-user flags serialized with protobuf. Save writes them to a .user file named by
 * SocialManager's current user ID.
 */
using System.IO;
using ProtoBuf;

[ProtoContract]
public class UserInfo
{
    [ProtoMember(1)] public string secret;
    [ProtoMember(2)] public int curriculum;
    [ProtoMember(3)] public bool hasCreatedFirstDesign;
    [ProtoMember(4)] public bool hasUsedFinishProcess;
    [ProtoMember(5)] public bool hasMadeMaze;
    [ProtoMember(6)] public bool hasUnlockedWorld;
    [ProtoMember(7)] public bool seenUserChallenges;

    public void Deserialize(byte[] data)
    {
        // Unlike UserChallenge.Deserialize, read errors are not caught here and reach the caller.
        new DataModelSerializer().Deserialize(new MemoryStream(data), this, typeof(UserInfo));
    }

    public void Save()
    {
        MemoryStream ms = new MemoryStream();
        new DataModelSerializer().Serialize(ms, this);
        File.WriteAllBytes(MakerAssets.PATH_USER_ROOT + SocialManager.Instance.m_nUserID + ".user", ms.ToArray());
    }
}
