/*
 * Lists the selected design's comments as rows cloned from a hidden template, and keeps the count
 * label current. LoadComments asks SocialManager for the next page after the newest comment held.
 * UpdateComments rebuilds every row from the design's commentList, calling Clear first so rows are
 * never duplicated. When there is no design or no connection, LoadComments only redraws what is
 * already held.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The comments under the open design (SelectedGalleryItem.commentList): one Comment child per
/// comment the design holds, fetched from the server a page at a time, and the count label.
/// </summary>
public class CommentList : MonoBehaviour
{
    public Comment commentTemplate;
    public UILabel noCommentsLabel;
    public UILabel countLabel;
    public GameObject loadingIndicator;
    public Transform endLoadingIndicatorAnchor;
    public int commentsPerPage = 10;
    public List<Comment> commentList = new List<Comment>();

    void Start()
    {
        // The template stays hidden so only its clones appear as rows.
        if (commentTemplate != null) commentTemplate.gameObject.SetActive(false);
    }

    public void Clear()
    {
        foreach (Comment comment in commentList)
        {
            if (comment != null) Destroy(comment.gameObject);
        }
        commentList.Clear();
        if (noCommentsLabel != null) noCommentsLabel.gameObject.SetActive(false);
    }

    // Asks for the comments after those already held.
    public void LoadComments()
    {
        DesignInfo design = DesignManager.Instance.selectedDesign;
        if (design == null || !SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // -1 as startLook moves no comment forward unless one has that id. With no design this
            // only clears the rows.
            UpdateComments(-1);
            return;
        }
        if (loadingIndicator != null) loadingIndicator.SetActive(true);
        // The highest id held is the point to fetch after, or 0 when none is held; ids 3, 7, 5
        // give 7. The held ids also go along joined as "3,7,5".
        int last = design.commentList.Count > 0 ? design.commentList.Max(c => c.id) : 0;
        // The reply is sent to HandleSocialEvents' object, not to this list.
        SocialManager.Instance.GetComments(design.globalUID, last, commentsPerPage, string.Join(",", design.commentList.Select(c => c.id.ToString()).ToArray()), HandleSocialEvents.Instance.gameObject);
    }

    // Rebuilds the children from the design's comments; startLook is a comment to bring forward.
    public void UpdateComments(int startLook)
    {
        Clear();
        HideLoadingIndicator();
        DesignInfo design = DesignManager.Instance.selectedDesign;
        if (design == null)
        {
            return;
        }
        // OrderBy is a stable sort, so only the startLook comment moves to the front and the rest
        // keep their order; ids 4, 9, 2 with startLook 9 give 9, 4, 2.
        List<Comment.CommentData> datas = design.commentList.OrderBy(c => c.id == startLook ? 0 : 1).ToList();
        foreach (Comment.CommentData data in datas)
        {
            GameObject child = NGUITools.AddChild(gameObject, commentTemplate.gameObject);
            child.SetActive(true);
            Comment comment = child.GetComponent<Comment>();
            comment.commentData = data;
            UILabel label = child.GetComponentInChildren<UILabel>();
            if (label != null) label.text = data.userName + ": " + data.text;
            // A picture loads only when there is a URL, a texture to fill and a connection.
            if (!string.IsNullOrEmpty(data.userPictureUrl) && comment.userPicture != null && SocialManager.Instance.m_bIsConnectedToInternet)
            {
                StartCoroutine(SocialManager.Instance.GetUserPicture(data.userPictureUrl, comment.userPicture, true, comment.heroPicLoadingIndicator));
            }
            commentList.Add(comment);
        }
        UIGrid grid = GetComponent<UIGrid>();
        if (grid != null) grid.Reposition();
        if (noCommentsLabel != null) noCommentsLabel.gameObject.SetActive(commentList.Count == 0);
        UpdateCountLabel();
    }

    public void UpdateCountLabel()
    {
        DesignInfo design = DesignManager.Instance.selectedDesign;
        // Shows the design's comments count, which need not match the number of rows built here.
        if (countLabel != null && design != null) countLabel.text = design.comments.ToString();
    }

    public void HideLoadingIndicator()
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
    }
}
