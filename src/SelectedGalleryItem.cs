/*
 * Fills the open design's page from DesignManager.selectedDesign and handles the page's buttons.
 * UpdateInfo is the entry point: it writes labels, tags and button states into the widget set at
 * visibleIdx. It then starts the cover, author-picture and comment loads, each only when online,
 * and passes this object to the image coroutines. Liking and commenting change the design locally
 * before the request is sent. Edit, replay and AR all go through DesignManager.StartGoToEditor.
 * Buying and opening a parent design record waitingToEditPurchasedParentUID or loadReason before
 * their request starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The open design's view (DesignManager.selectedDesign): picture and photos, title, author,
/// likes, views and comments, liking and favouriting, commenting, and editing or buying it. Its
/// widgets come in pages (visibleIdx picks the one on screen).
/// </summary>
public class SelectedGalleryItem : MonoBehaviour
{
    /// <summary>
    /// Set to Parent while a parent design is being fetched. It is reset to unknown when a known
    /// parent is shown directly or when the selection is lost.
    /// </summary>
    public enum enuLoadReason
    {
        unknown,
        comment,
        Parent
    }

    public static SelectedGalleryItem Instance;

    /// <summary>
    /// Every method indexes the per-page arrays with this value without a bounds check, so it must
    /// be in range for all of them; the arrays default to one slot, so only 0 is valid by default.
    /// </summary>
    public int visibleIdx;
    public enuLoadReason loadReason = enuLoadReason.unknown;
    /// <summary>
    /// Empty when no purchase is pending; OnBuyConfirmed sets it to the viewed design's id, and
    /// ResetPurchaseState clears it.
    /// </summary>
    public string waitingToEditPurchasedParentUID = string.Empty;
    public GameObject[] itemHinge = new GameObject[1];
    public UITexture[] designImage = new UITexture[1];
    public GameObject[] designLoadingIndicator = new GameObject[1];
    public GameObject[] tapMe = new GameObject[1];
    public UILabel[] titleLabel = new UILabel[1];
    public UILabel[] authorLabel = new UILabel[1];
    public UILabel[] descriptionLabel = new UILabel[1];
    public UILabel[] dateLabel = new UILabel[1];
    public UILabel[] likesLabel = new UILabel[1];
    public UILabel[] viewsLabel = new UILabel[1];
    public UILabel[] parentTitleLabel = new UILabel[1];
    public UITexture[] authorPicture = new UITexture[1];
    public GameObject[] authorPictureLoadingIndicator = new GameObject[1];
    public UIButtonSelectable[] likeButton = new UIButtonSelectable[1];
    public UIButtonSelectable[] favouriteButton = new UIButtonSelectable[1];
    public GameObject[] editButton = new GameObject[1];
    public GameObject[] copyButton = new GameObject[1];
    public GameObject[] replayButton = new GameObject[1];
    public GameObject[] arButton = new GameObject[1];
    public GameObject[] addCommentButton = new GameObject[1];
    public GameObject[] addCommentExtendedPanel = new GameObject[1];
    public UIInput[] commentInput = new UIInput[1];
    public CommentList[] commentList = new CommentList[1];
    public TagsFlow[] tagsFlow = new TagsFlow[1];
    public GameObject buyDesignPanel;
    public GameObject myDesignsHighlight;
    public GameObject fullScreenLoadingIndicator;
    /// <summary>
    /// Starts empty; ToggleItemsOnSelectedGalleryScreen shows or hides whatever the scene places
    /// here.
    /// </summary>
    public GameObject[] hiddenWhileShown = new GameObject[0];
    public GameObject homeScreenHero;
    /// <summary>
    /// -1 means the snapshot is showing; 0 and up index design.photoList.
    /// </summary>
    int _photoIndex = -1;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // These three start hidden, whatever state the scene saved them in.
        foreach (GameObject panel in new[] { buyDesignPanel, fullScreenLoadingIndicator, myDesignsHighlight })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    /// <summary>
    /// Read fresh on every use, so each method acts on whatever DesignManager has selected at that
    /// moment.
    /// </summary>
    DesignInfo Design
    {
        get { return DesignManager.Instance.selectedDesign; }
    }

    /// <summary>
    /// These two helpers let null widgets pass silently; the methods below rely on them for
    /// optional widgets.
    /// </summary>
    static void SetText(UILabel label, string text)
    {
        if (label != null) label.text = text;
    }

    static void Show(GameObject go, bool active)
    {
        if (go != null) go.SetActive(active);
    }

    public void UpdateInfo(bool banComments)
    {
        DesignInfo design = Design;
        if (design == null)
        {
            return;
        }
        // A newly shown design always starts on its snapshot, not on a photo.
        _photoIndex = -1;
        SetText(titleLabel[visibleIdx], design.title);
        SetText(authorLabel[visibleIdx], design.authorName);
        SetText(descriptionLabel[visibleIdx], design.description);
        SetText(dateLabel[visibleIdx], DesignManager.Instance.GetRelativeTimespan(design.creationDate));
        SetText(viewsLabel[visibleIdx], design.views.ToString());
        // The parent title shows only when a parent id exists; otherwise the label is cleared, so
        // no old title stays.
        SetText(parentTitleLabel[visibleIdx], string.IsNullOrEmpty(design.parentUID) ? string.Empty : design.parentTitle);
        // Ownership decides the highlight, whether tags open in edit mode, and whether a view is
        // counted.
        bool mine = design.authorID == SocialManager.Instance.m_nUserID;
        Show(myDesignsHighlight, mine);
        tagsFlow[visibleIdx].ShowTags(design.tagDatas, mine ? Tag.enuClickBehaviour.EditMode : Tag.enuClickBehaviour.DisplayMode, mine);
        // Views are counted only for other users' designs and only when online; the local views
        // label is not raised here.
        if (!mine && SocialManager.IsConnectedToInternet) SocialManager.Instance.IncrementViewCount(design.globalUID);
        RefreshSelectableButtons();
        // hasImage is true when a thumbnail or snapshot is already present; with neither, the
        // tap-me hint stays up.
        RefreshDesignImage(design.GetThumbnailSnapshot() != null || design.snapshotTexture != null);
        // A cover is fetched only when no snapshot is loaded, a URL is stored and the device is
        // online; the indicator stays on until an image is set.
        if (design.snapshotTexture == null && design.snapshotUrl != string.Empty && SocialManager.IsConnectedToInternet)
        {
            Show(designLoadingIndicator[visibleIdx], true);
            StartCoroutine(SocialManager.Instance.GetCoverPicture(design, false, false, gameObject));
        }
        if (authorPicture[visibleIdx] != null)
        {
            // Cleared first so the previous author's picture does not stay while a new one loads,
            // or when there is none.
            authorPicture[visibleIdx].mainTexture = null;
            if (!string.IsNullOrEmpty(design.authorPictureUrl) && SocialManager.IsConnectedToInternet)
            {
                Show(authorPictureLoadingIndicator[visibleIdx], true);
                StartCoroutine(SocialManager.Instance.GetUserPicture(design.authorPictureUrl, authorPicture[visibleIdx]));
            }
        }
        Show(addCommentButton[visibleIdx], !banComments);
        // Discards any half-typed comment left from the previous design.
        CancelComment();
        if (commentList[visibleIdx] != null)
        {
            commentList[visibleIdx].UpdateComments(-1);
            commentList[visibleIdx].LoadComments();
        }
    }

    public void RefreshSelectableButtons()
    {
        DesignInfo design = Design;
        if (design == null)
        {
            return;
        }
        // Only the stored flags and count are read, so this can run again whenever they change, as
        // OnLikeClicked does.
        if (likeButton[visibleIdx] != null) likeButton[visibleIdx].ChangeSelection(design.isLikedByMe);
        if (favouriteButton[visibleIdx] != null) favouriteButton[visibleIdx].ChangeSelection(design.isFavorited);
        SetText(likesLabel[visibleIdx], design.likes.ToString());
    }

    public void OnLikeClicked()
    {
        DesignInfo design = Design;
        if (design == null || !SocialManager.IsConnectedToInternet)
        {
            return;
        }
        // The flag and count change before the request is sent; for example, unliking a design
        // with 5 likes shows 4 right after the tap.
        design.isLikedByMe = !design.isLikedByMe;
        design.likes += design.isLikedByMe ? 1 : -1;
        if (design.isLikedByMe) SocialManager.Instance.LikeDesign(design.globalUID, HandleSocialEvents.Instance.gameObject);
        else SocialManager.Instance.UnlikeDesign(design.globalUID, HandleSocialEvents.Instance.gameObject);
        RefreshSelectableButtons();
    }

    public void OnFavouriteClicked()
    {
        DesignInfo design = Design;
        // The running flag blocks repeat taps; this method sets it but neither clears it nor
        // changes isFavorited.
        if (design == null || design.isFavoritedRequestRunning || !SocialManager.IsConnectedToInternet)
        {
            return;
        }
        design.isFavoritedRequestRunning = true;
        if (design.isFavorited) SocialManager.Instance.UnfavoriteDesign(design.globalUID, HandleSocialEvents.Instance.gameObject);
        else SocialManager.Instance.FavoriteDesign(design.globalUID, HandleSocialEvents.Instance.gameObject);
    }

    public void RefreshDesignImage(bool hasImage)
    {
        DesignInfo design = Design;
        // The snapshot takes priority over the thumbnail; with no design, the image is cleared.
        Texture2D tex = design == null ? null : design.snapshotTexture != null ? design.snapshotTexture : design.GetThumbnailSnapshot();
        designImage[visibleIdx].mainTexture = tex;
        // The hint shows when the caller reports no image or when no texture is found, even if the
        // caller passed true.
        Show(tapMe[visibleIdx], !hasImage || tex == null);
        // The indicator hides only once a texture is in place; with none, it stays on for a load
        // still pending.
        if (tex != null) HideLoadingIndicator();
    }

    // A tap on the picture steps through the design's photos, then back to its snapshot.
    public void OnDesignImageClicked()
    {
        DesignInfo design = Design;
        if (design == null || design.photoList.Count == 0)
        {
            return;
        }
        // Cycles through -1, 0 … n-1 and back to -1; with 2 photos, taps give 0, 1, -1 (the
        // snapshot), then 0 again.
        _photoIndex = _photoIndex + 1 < design.photoList.Count ? _photoIndex + 1 : -1;
        if (_photoIndex < 0)
        {
            // Passing true here keeps the tap-me hint off whenever a snapshot or thumbnail exists.
            RefreshDesignImage(true);
            return;
        }
        PhotoInfo photo = design.photoList[_photoIndex];
        // The high-res photo is fetched only when missing; meanwhile RefreshPhotoImage shows the
        // thumbnail if there is one.
        if (photo.photoHiRes == null && photo.photoUrl != string.Empty && SocialManager.IsConnectedToInternet)
        {
            Show(designLoadingIndicator[visibleIdx], true);
            StartCoroutine(SocialManager.Instance.LoadTextureWWW(photo.photoUrl, photo.photoUID.ToString(), design.globalUID, false, false, true, gameObject));
        }
        RefreshPhotoImage(photo);
    }

    public void RefreshPhotoImage(PhotoInfo photoInfo)
    {
        // High-res is preferred; if neither texture exists, the previous image stays on screen and
        // the indicator keeps showing.
        Texture2D tex = photoInfo.photoHiRes != null ? photoInfo.photoHiRes : photoInfo.photoThumbnail;
        if (tex != null)
        {
            designImage[visibleIdx].mainTexture = tex;
            HideLoadingIndicator();
        }
    }

    public void OnSelectionLost()
    {
        _photoIndex = -1;
        // Also drops a pending parent-fetch reason, so a later reply is not treated as a parent
        // load.
        loadReason = enuLoadReason.unknown;
        designImage[visibleIdx].mainTexture = null;
    }

    public void HideLoadingIndicator()
    {
        Show(designLoadingIndicator[visibleIdx], false);
    }

    public void ShowFullScreenLoadingIndicator()
    {
        Show(fullScreenLoadingIndicator, true);
    }

    public void HideFullScreenLoadingIndicator()
    {
        Show(fullScreenLoadingIndicator, false);
    }

    // The home screen's own items give way to the open design, and come back when it closes.
    public void ToggleItemsOnSelectedGalleryScreen(bool show, bool dontShowHero = false)
    {
        foreach (GameObject item in hiddenWhileShown)
        {
            Show(item, show);
        }
        // The hero needs both show and not dontShowHero; for example, show=true with
        // dontShowHero=true brings the other items back but keeps the hero hidden.
        Show(homeScreenHero, show && !dontShowHero);
    }

    public void OpenAddComment()
    {
        Show(addCommentExtendedPanel[visibleIdx], true);
        // The empty-list label is hidden while the input is open, and CancelComment does not bring
        // it back.
        if (commentList[visibleIdx] != null && commentList[visibleIdx].noCommentsLabel != null)
        {
            commentList[visibleIdx].noCommentsLabel.gameObject.SetActive(false);
        }
    }

    public void CancelComment()
    {
        Show(addCommentExtendedPanel[visibleIdx], false);
        if (commentInput[visibleIdx] != null) commentInput[visibleIdx].value = string.Empty;
    }

    // The comment shows at once with id 0; the server's reply gives it its real id.
    public void SubmitComment(List<string> atsInComment)
    {
        DesignInfo design = Design;
        // The text is trimmed, so input of only spaces counts as empty and is not sent.
        string text = commentInput[visibleIdx] != null ? commentInput[visibleIdx].value.Trim() : string.Empty;
        if (design == null || text == string.Empty || !SocialManager.IsConnectedToInternet)
        {
            return;
        }
        // One UTC timestamp is used for both the local entry and the request string, in yyyy-MM-dd
        // HH:mm:ss form, so the two match.
        DateTime now = DateTime.UtcNow;
        design.commentList.Add(new Comment.CommentData(0, text, SocialManager.Instance.m_nUserID, SocialManager.Instance.m_sUsername, SocialManager.Instance.m_sUserPictureUrl, now, 0, 0, 0, SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode));
        // The total count rises together with the local entry, before the server confirms the
        // comment.
        design.comments++;
        CancelComment();
        if (commentList[visibleIdx] != null) commentList[visibleIdx].UpdateComments(-1);
        // Mentions are joined with commas, so ["a","b"] becomes "a,b"; a null list sends an empty
        // string.
        SocialManager.Instance.AddComment(design.globalUID, now.ToString("yyyy-MM-dd HH:mm:ss"), text, 0, HandleSocialEvents.Instance.gameObject, -1, atsInComment != null ? string.Join(",", atsInComment.ToArray()) : string.Empty);
    }

    // Owners edit their design; others open a copy of it in the editor, which offers to buy it,
    // then edit their copy when it arrives with this design as its parent.
    public void OnEditClicked()
    {
        DesignInfo design = Design;
        if (design == null)
        {
            return;
        }
        // Owners go straight to editing; everyone else gets the buy panel together with the
        // Customise editor.
        if (design.authorID == SocialManager.Instance.m_nUserID)
        {
            DesignManager.Instance.StartGoToEditor("Edit", editButton[visibleIdx]);
            return;
        }
        Show(buyDesignPanel, true);
        DesignManager.Instance.StartGoToEditor("Customise", copyButton[visibleIdx]);
    }

    // The design opens to be watched being built, or in the AR view; neither saves it.
    public void OnReplayClicked()
    {
        OpenToView(DesignManager.DesignLoadReason.showReplay, replayButton[visibleIdx]);
    }

    public void OnARClicked()
    {
        OpenToView(DesignManager.DesignLoadReason.doAR, arButton[visibleIdx]);
    }

    void OpenToView(DesignManager.DesignLoadReason reason, GameObject button)
    {
        if (Design == null)
        {
            return;
        }
        // Stored on DesignManager before the editor starts in Edit mode; this reason is the only
        // difference between replay and AR.
        DesignManager.Instance.designLoadReason = reason;
        DesignManager.Instance.StartGoToEditor("Edit", button);
    }

    public void OnBuyConfirmed()
    {
        DesignInfo design = Design;
        // A copy is bought only as the editor offers it: for sale and with the tokens it costs.
        DesignInfo bought = DesignManager.Instance.selectedDesign;
        // With cost -1, only a teacher passes the first test, and everyone needs tokens ≥ cost;
        // for example, 10 tokens buy a copy costing 8 but not one costing 12.
        if (design == null || bought == null || !((bought.cost != -1 || SocialManager.Instance.isTeacher) && SocialManager.Instance.tokens >= bought.cost))
        {
            return;
        }
        // Recorded before the purchase request starts; ResetPurchaseState clears it.
        waitingToEditPurchasedParentUID = design.globalUID;
        Show(buyDesignPanel, false);
        DesignManager.Instance.HideBuyDesignControls();
        DesignManager.Instance.PurchaseActiveDesign();
    }

    public void ResetPurchaseState()
    {
        waitingToEditPurchasedParentUID = string.Empty;
        Show(buyDesignPanel, false);
    }

    // Opens the design this one was remixed from, fetching it first if it is not known (the
    // reply calls this again).
    public void OnParentTitleClicked(GameObject button)
    {
        DesignInfo design = Design;
        if (design == null || string.IsNullOrEmpty(design.parentUID))
        {
            return;
        }
        // The parent is looked up locally first; only an unknown parent costs a request.
        DesignInfo parent = DesignManager.Instance.GetDesign(design.parentUID);
        if (parent != null)
        {
            loadReason = enuLoadReason.unknown;
            DesignManager.Instance.selectedDesign = parent;
            // The ban setting is read from SocialManager, because this path has no caller-supplied
            // value.
            UpdateInfo(SocialManager.Instance.banComments);
        }
        else if (button != null && SocialManager.IsConnectedToInternet)
        {
            // A null button with an unknown parent does nothing, so only a real tap starts a
            // fetch.
            loadReason = enuLoadReason.Parent;
            ShowFullScreenLoadingIndicator();
            StartCoroutine(SocialManager.Instance.PreviewDesign(design.parentUID, HandleSocialEvents.Instance.gameObject));
        }
    }
}
