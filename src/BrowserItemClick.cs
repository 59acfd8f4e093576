/*
 * Shows one design in a results cell and reacts to its click: Clear empties the cell,
 * SetDesignInfo with RefreshDesignInfo fills the text, and OnImageReceived puts in the thumbnail
 * once it exists. A click inside the template browser's list picks the design as the challenge
 * template and closes that browser; elsewhere the cell becomes the gallery's current item.
 */
using UnityEngine;

/// <summary>
/// A gallery or template cell: the design it shows (picture, title, author, likes), its index in
/// the results, and a click that opens the design, or picks it as the template in the template
/// browser.
/// </summary>
public class BrowserItemClick : MonoBehaviour
{
    /// <summary>
    /// -1 until a browser assigns the cell's position.
    /// </summary>
    public int galleryIndex = -1;
    public DesignInfo designInfo;
    public UITexture designTexture;
    public UILabel titleLabel;
    public UILabel authorLabel;
    public UILabel likesLabel;
    public GameObject loadingIndicator;
    public GameObject selectedHighlight;
    public GameObject newBadge;
    bool _selected;

    public void SetDesignInfo(DesignInfo design)
    {
        designInfo = design;
    }

    public void Clear(bool showLoading)
    {
        designInfo = null;
        _selected = false;
        if (designTexture != null) designTexture.mainTexture = null;
        if (titleLabel != null) titleLabel.text = string.Empty;
        if (authorLabel != null) authorLabel.text = string.Empty;
        if (likesLabel != null) likesLabel.text = string.Empty;
        if (loadingIndicator != null) loadingIndicator.SetActive(showLoading);
        if (selectedHighlight != null) selectedHighlight.SetActive(false);
        if (newBadge != null) newBadge.SetActive(false);
    }

    public void RefreshDesignInfo(bool showLoading)
    {
        if (designInfo == null)
        {
            return;
        }
        if (titleLabel != null) titleLabel.text = designInfo.title;
        if (authorLabel != null) authorLabel.text = designInfo.authorName;
        if (likesLabel != null) likesLabel.text = designInfo.likes.ToString();
        if (newBadge != null) newBadge.SetActive(designInfo.isNew);
        // && binds first: loading shows when asked, or when no thumbnail is cached yet but there
        // is a URL to load it from.
        if (loadingIndicator != null) loadingIndicator.SetActive(showLoading || designInfo.GetThumbnailSnapshot() == null && designInfo.thumbnailUrl != string.Empty);
    }

    public void OnImageReceived()
    {
        if (designInfo == null)
        {
            return;
        }
        if (designTexture != null) designTexture.mainTexture = designInfo.GetThumbnailSnapshot();
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
    }

    public void SelectOrDeselect()
    {
        // Clear resets the flag, so a reused cell starts unselected.
        _selected = !_selected;
        if (selectedHighlight != null) selectedHighlight.SetActive(_selected);
    }

    void OnClick()
    {
        // A cleared cell ignores clicks.
        if (designInfo == null)
        {
            return;
        }
        // The parent test is what tells a template cell from a gallery cell.
        if (TemplateBrowser.Instance != null && TemplateBrowser.Instance.wrapContent != null && transform.parent == TemplateBrowser.Instance.wrapContent.transform)
        {
            ChallengeBrowser.Instance.SetTemplateDesign(designInfo);
            TemplateBrowser.Instance.CloseButtonPressed();
            return;
        }
        DesignManager.Instance.SetCurrentGalleryItem(gameObject);
    }
}
