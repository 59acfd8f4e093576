/*
 * Holds one comment's data as a protobuf contract, plus the pieces a comment row fills: the
 * author's picture texture and its loading indicator.
 */
using System;
using ProtoBuf;
using UnityEngine;

public class Comment : MonoBehaviour
{
    [ProtoContract]
    public class CommentData
    {
        [ProtoMember(1)] public int id;
        [ProtoMember(2)] public string text;
        [ProtoMember(3)] public int userId;
        [ProtoMember(4)] public string userName;
        [ProtoMember(5)] public string userPictureUrl;
        [ProtoMember(6)] public DateTime date;
        [ProtoMember(7)] public int likes;
        [ProtoMember(8)] public int dislikes;
        [ProtoMember(9)] public short myRate;
        [ProtoMember(10)] public string languageCode;
        /// <summary>
        /// IsRequired makes protobuf-net write this field even when it is 0, which it would
        /// otherwise skip. A message with no value for it leaves the initializer's -1.
        /// </summary>
        [ProtoMember(11, IsRequired = true)] public int parentId = -1;

        public CommentData()
        {
        }

        /// <summary>
        /// Sets every field except parentId, which keeps -1.
        /// </summary>
        public CommentData(int id, string text, int userId, string userName, string userPictureUrl, DateTime date, int likes, int dislikes, short myRate, string languageCode)
        {
            this.id = id;
            this.text = text;
            this.userId = userId;
            this.userName = userName;
            this.userPictureUrl = userPictureUrl;
            this.date = date;
            this.likes = likes;
            this.dislikes = dislikes;
            this.myRate = myRate;
            this.languageCode = languageCode;
        }
    }

    public CommentData commentData;
    public UITexture userPicture;
    public GameObject heroPicLoadingIndicator;
}
