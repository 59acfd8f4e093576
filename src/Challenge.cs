/*
 * Holds a challenge's data, which Save writes and Deserialize reads through the data model
 * serializer, plus the user's attempts, which are not among the stored fields; the global using
 * lets other files name ChallengeType alone.
 */
global using ChallengeType = Challenge.ChallengeType;
using System;
using System.Collections.Generic;
using System.IO;
using DataModel;
using ProtoBuf;

[ProtoContract]
public class Challenge
{
    public enum ChallengeType
    {
        EMPTY,
        daily,
        curriculum,
        custom,
        maze
    }

    [ProtoMember(1)] public int id;
    [ProtoMember(2)] public int idx;
    [ProtoMember(3)] public ChallengeType challengeType;
    [ProtoMember(4)] public EnuDesignType module;
    [ProtoMember(5)] public string title;
    [ProtoMember(6)] public string subtitle;
    [ProtoMember(7)] public string englishTitle;
    [ProtoMember(8)] public string description;
    [ProtoMember(9)] public string url;
    [ProtoMember(10)] public string templateDesignUID;
    [ProtoMember(11)] public string topDesignThumbUrl = string.Empty;
    [ProtoMember(12)] public DateTime creationDate;
    /// <summary>
    /// IsRequired makes the serializer write the value even when it equals a default, so -1, no
    /// rating, survives a round trip.
    /// </summary>
    [ProtoMember(13, IsRequired = true)] public int myRating = -1;
    [ProtoMember(14)] public int rateSum;
    [ProtoMember(15)] public int rateCount;
    [ProtoMember(16)] public int completes;
    [ProtoMember(17)] public List<ChallengeCurriculumInfo> curriculumInfo;
    /// <summary>
    /// No ProtoMember, so attempts and the completed flag are not saved.
    /// </summary>
    public List<UserChallenge> userChallenges = new List<UserChallenge>();
    public bool newlyCompleted;

    public UserChallenge UserChallenge
    {
        // The last attempt counts as the current one; null when there is none.
        get { return userChallenges.Count > 0 ? userChallenges[userChallenges.Count - 1] : null; }
    }

    public string UserDesignUID
    {
        get { return UserChallenge != null && UserChallenge.designUID != null ? UserChallenge.designUID : string.Empty; }
    }

    public void Deserialize(byte[] data)
    {
        new DataModelSerializer().Deserialize(new MemoryStream(data), this, typeof(Challenge));
    }

    public void Save()
    {
        // For example a custom challenge with id 42 goes to Challenges/custom/42.chl under the
        // user root; CreateDirectory does nothing if the folder exists.
        string dir = MakerAssets.PATH_USER_ROOT + "Challenges/" + challengeType + "/";
        Directory.CreateDirectory(dir);
        MemoryStream ms = new MemoryStream();
        new DataModelSerializer().Serialize(ms, this);
        File.WriteAllBytes(dir + id + ".chl", ms.ToArray());
    }
}
