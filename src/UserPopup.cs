/*
 * Shows another user's profile. Show records the user, opens the popup and asks SocialManager for
 * the user's info, with replies routed to HandleSocialEvents. FillUserData fills the labels, then
 * starts loading the hero design, or calls HeroLoaded at once when there is none.
 * PopupManager.currentUserPopup points at the open popup, and Start deactivates any instance that
 * isn't that one.
 */
using UnityEngine;
using SmartLocalization;

/// <summary>
/// The popup that shows another user's profile: its numbers come from GetUserInfo and its hero
/// from the user's hero design.
/// </summary>
public class UserPopup : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so
    /// destroying an older popup doesn't unregister a newer one.
    /// </summary>
    public static UserPopup Instance;

    public int currentUserId;
    public Hero hero;
    public GameObject heroLoadingIndicator;
    public UILabel userNameLabel;
    public UILabel descriptionLabel;
    public UILabel levelLabel;
    public UILabel joinedLabel;
    public UILabel followButtonLabel;
    public UILabel[] statLabels = new UILabel[9];
    public bool followed;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (PopupManager.Instance.currentUserPopup != this) gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (PopupManager.Instance != null && PopupManager.Instance.currentUserPopup == this) PopupManager.Instance.currentUserPopup = null;
    }

    public void Show(int userId, string userName)
    {
        currentUserId = userId;
        PopupManager.Instance.currentUserPopup = this;
        if (userNameLabel != null) userNameLabel.text = userName;
        if (heroLoadingIndicator != null) heroLoadingIndicator.SetActive(true);
        gameObject.SetActive(true);
        // The reply goes to HandleSocialEvents' object, not to this popup. The name label set
        // above is overwritten later by FillUserData.
        SocialManager.Instance.GetUserInfo(userId, HandleSocialEvents.Instance.gameObject);
    }

    public void FillUserData(string heroUid, string userName, string description, int comments, int designs, int views, int likes, int followers, bool isFollowed,
        int levelNum, string levelName, string joined, int tokens, int mentions, int winTrophies, int partTrophies)
    {
        followed = isFollowed;
        if (userNameLabel != null) userNameLabel.text = userName;
        if (descriptionLabel != null) descriptionLabel.text = description;
        if (levelLabel != null) levelLabel.text = levelNum + " " + levelName;
        if (joinedLabel != null) joinedLabel.text = joined;
        if (followButtonLabel != null) followButtonLabel.text = LanguageManager.Instance.GetTextValue(followed ? "ButtonUnfollow" : "ButtonFollow");
        // The order must match statLabels: index 0 is comments and index 8 is partTrophies.
        // Anything past the shorter of the two arrays is skipped.
        int[] values = { comments, designs, views, likes, followers, tokens, mentions, winTrophies, partTrophies };
        for (int i = 0; i < values.Length && i < statLabels.Length; i++)
        {
            if (statLabels[i] != null) statLabels[i].text = values[i].ToString();
        }
        if (!string.IsNullOrEmpty(heroUid))
        {
            // The UID is added to PopupManager.loadingHeroesForUserPopup before the preview
            // request starts. The loading indicator stays on until HeroLoaded is called.
            PopupManager.Instance.loadingHeroesForUserPopup.Add(heroUid);
            StartCoroutine(SocialManager.Instance.PreviewDesign(heroUid, HandleSocialEvents.Instance.gameObject));
        }
        else
        {
            HeroLoaded();
        }
    }

    public void OnFollowClicked()
    {
        if (followed)
        {
            SocialManager.Instance.UnfollowUser(currentUserId, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            SocialManager.Instance.FollowUser(currentUserId, HandleSocialEvents.Instance.gameObject);
        }
        // The flag and label flip at once, without waiting for the server reply.
        followed = !followed;
        if (followButtonLabel != null) followButtonLabel.text = LanguageManager.Instance.GetTextValue(followed ? "ButtonUnfollow" : "ButtonFollow");
    }

    public void HeroLoaded()
    {
        if (heroLoadingIndicator != null) heroLoadingIndicator.SetActive(false);
        if (hero != null) hero.gameObject.SetActive(true);
    }

    public void Close()
    {
        Destroy(gameObject);
    }
}
