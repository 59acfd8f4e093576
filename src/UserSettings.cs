/*
 * Holds the signed-in user's profile state and drives the profile and settings panels. Server
 * results come in through UpdateUserCategorySettings, FillUserData and AwardPoints, which store
 * the values and refresh the labels. A level-up is announced with LevelUpStinger by comparing the
 * stored level against the last level shown. Clear and ClearPointsInformation reset this state.
 * The toggles write through to PlayerPrefs, PerfManager and SocialManager, and the connection
 * label follows SetConnectionState.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SmartLocalization;

/// <summary>
/// The profile and settings panels: the user's points and level, class and categories, the hero
/// picture, the quality toggle and the connection label.
/// </summary>
public class UserSettings : MonoBehaviour
{
    public static UserSettings Instance;

    public GameObject profileMasterPanel;
    public GameObject profileSettings;
    public GameObject settingsSettings;
    public GameObject myDesignsPanel;
    public GameObject profileSortTabsParent;
    public GameObject settingsPageButton;
    public GameObject heroLoadingLabel;
    public GameObject webLoadingIndicator;
    public GameObject licenseKeyDescription;
    public GameObject sectionLocked;
    public GameObject sectionUnlocked;
    public GameObject addChangePasswordButton;
    public GameObject profileNotification;
    public GameObject syncAccountButton;
    public GameObject tipsObject;
    public UIButtonSelectable buttonProfile;
    public UIButtonSelectable buttonSettings;
    public UILabel connectionIndicatorLabel;
    public UILabel buttonProfileTokensLabel;
    public UILabel profileSettingsTokenCountLabel;
    public UILabel profileSettingsLevelNameLabel;
    public UILabel profileUsernameLabel;
    public UILabel classNameLabel;
    public UILabel levelLabel;
    public UILabel pointsLabel;
    public UILabel[] statLabels = new UILabel[6];
    public UISprite pointsFillSprite;
    public UITexture heroTexture;
    public UIInput emailInput;
    public UIToggle onlineToggle;
    public UIToggle qualityToggle;
    public UIToggle showTipsToggle;
    public PopupUserPassword popupPassword;

    /// <summary>
    /// Default category keys; Clear restores the same "_15" and "_23". VoxelPanelManager keeps any
    /// key starting with "_" without checking userCategoriesVoxel.
    /// </summary>
    public string currentCategory = "_15";
    public string currentCategoryVoxel = "_23";
    public List<string> userCategories = new List<string>();
    public List<string> userCategoriesVoxel = new List<string>();
    public List<string> internalCategories = new List<string>();
    public List<string> internalCategoriesVoxel = new List<string>();
    public Dictionary<string, int> newShapesInCategory = new Dictionary<string, int>();
    public Dictionary<string, int> newBlocksInCategory = new Dictionary<string, int>();
    public List<ShapeExplorer.ShapePackData> heroPackDatas = new List<ShapeExplorer.ShapePackData>();
    public List<ShapeExplorer.ShapePackData> shapePackDatas = new List<ShapeExplorer.ShapePackData>();
    public List<ShapeExplorer.ShapePackData> blockPackDatas = new List<ShapeExplorer.ShapePackData>();
    public Dictionary<int, string> categories = new Dictionary<int, string>();
    public List<string> chatHistory = new List<string>();

    public int codeID;
    public int categoryID;
    public int userLevel;
    public int userPoints;
    /// <summary>
    /// levelPointsSpan is how many points the current level spans, and levelEndPoints is the total
    /// at which that level ends. GetPointsFillAmount derives the bar from both.
    /// </summary>
    public int levelPointsSpan;
    public int levelEndPoints;
    public string levelTitle = string.Empty;
    public bool openingProfile;
    public bool isWaitingForServerResponse;
    public bool wasInShop;
    string _className = string.Empty;
    /// <summary>
    /// The level last shown to the user. A value of 0 means none yet, which stops CheckLevelUp from
    /// announcing a level-up.
    /// </summary>
    int _levelShown;

    void Awake()
    {
        Instance = this;
        if (connectionIndicatorLabel != null && connectionIndicatorLabel.GetComponent<TweenColor>() == null)
        {
            connectionIndicatorLabel.gameObject.AddComponent<TweenColor>().enabled = false;
        }
    }

    void Start()
    {
        HideMasterPanel();
        HideWebLoadingIndicator();
        if (heroLoadingLabel != null) heroLoadingLabel.SetActive(false);
        if (popupPassword != null) popupPassword.gameObject.SetActive(false);
        // Reads SocialManager.Instance directly, so SocialManager must exist before this Start
        // runs.
        UpdateProfileOnlineStatus();
    }

    public string GetClassName
    {
        get { return _className; }
    }

    public int GetCodeID()
    {
        return codeID;
    }

    public int GetCategoryID()
    {
        return categoryID;
    }

    public void UpdateUserCategorySettings(int categoryUid)
    {
        categoryID = categoryUid;
    }

    public void UpdateUserCategorySettings(int codeUid, string codeDescription, int categoryUid)
    {
        codeID = codeUid;
        categoryID = categoryUid;
        // A null description becomes an empty string for both the field and the label.
        _className = codeDescription ?? string.Empty;
        if (classNameLabel != null) classNameLabel.text = _className;
    }

    public void UpdateCategoryList(ref Dictionary<int, string> categoryList)
    {
        // Copies the given dictionary, so later changes to the caller's dictionary don't reach
        // categories.
        categories = new Dictionary<int, string>(categoryList);
    }

    public void FillUserData(int comments, int downloads, int views, int likes, int followers, int mentions)
    {
        // The order must match statLabels: comments, downloads, views, likes, followers, mentions.
        int[] values = { comments, downloads, views, likes, followers, mentions };
        for (int i = 0; i < values.Length && i < statLabels.Length; i++)
        {
            if (statLabels[i] != null) statLabels[i].text = values[i].ToString();
        }
    }

    /// <summary>
    /// Stores the server's point totals and adds any token delta to SocialManager's count. It then
    /// refreshes the labels and checks for a level-up, unless the shape editor is enabled.
    /// </summary>
    public void AwardPoints(int pointsAdded, int currentPoints, int pointsRequired, int totalRequired, int level, string title, int tokens, bool challengeWin)
    {
        userPoints = currentPoints;
        levelPointsSpan = pointsRequired;
        levelEndPoints = totalRequired;
        levelTitle = title;
        // On the first award after a reset _levelShown is 0, so it is seeded with the old
        // userLevel, or with the new level when none was stored. For example, userLevel 4 followed
        // by an award at level 5 seeds 4, so CheckLevelUp shows the stinger. A first award at
        // level 5 with userLevel 0 seeds 5 and shows nothing.
        if (_levelShown == 0) _levelShown = userLevel == 0 ? level : userLevel;
        userLevel = level;
        // tokens is a delta added to the running count. Both token labels are refreshed only when
        // it is non-zero.
        if (tokens != 0)
        {
            SocialManager.Instance.tokens += tokens;
            if (buttonProfileTokensLabel != null) buttonProfileTokensLabel.text = SocialManager.Instance.tokens.ToString();
            if (profileSettingsTokenCountLabel != null) profileSettingsTokenCountLabel.text = SocialManager.Instance.tokens.ToString();
        }
        RefreshPoints();
        // While the editor is enabled, _levelShown keeps the old level, so a later CheckLevelUp
        // call still sees the rise.
        if (ShapeManager.Instance == null || !ShapeManager.Instance.isEditorEnabled)
        {
            CheckLevelUp();
        }
    }

    void RefreshPoints()
    {
        if (levelLabel != null) levelLabel.text = userLevel.ToString();
        if (pointsLabel != null) pointsLabel.text = userPoints.ToString();
        if (profileSettingsLevelNameLabel != null) profileSettingsLevelNameLabel.text = levelTitle;
        if (pointsFillSprite != null) pointsFillSprite.fillAmount = GetPointsFillAmount();
    }

    public float GetPointsFillAmount()
    {
        // This is the fraction of the level reached: 1 - (end - points) / span, clamped to 0..1,
        // or 0 when span is not positive. For example, span 100, end 300 and points 250 give 1 -
        // 50/100 = 0.5.
        return levelPointsSpan > 0 ? Mathf.Clamp01(1f - (levelEndPoints - userPoints) / (float)levelPointsSpan) : 0f;
    }

    public void CheckLevelUp()
    {
        // The stinger shows only for a rise from a known level. Either way the shown level catches
        // up, so the same rise isn't announced twice.
        if (userLevel > _levelShown && _levelShown > 0 && LevelUpStinger.Instance != null)
        {
            LevelUpStinger.Instance.Show(userLevel, levelTitle);
        }
        _levelShown = userLevel;
    }

    /// <summary>
    /// _levelShown is reset too, so the next AwardPoints seeds it from the new level without
    /// announcing a level-up.
    /// </summary>
    public void ClearPointsInformation()
    {
        userPoints = 0;
        userLevel = 0;
        _levelShown = 0;
        levelPointsSpan = 0;
        levelEndPoints = 0;
        levelTitle = string.Empty;
        RefreshPoints();
    }

    public void ClearChatHistory()
    {
        chatHistory.Clear();
    }

    /// <summary>
    /// Resets the category and class state to defaults and hides the panels. Points are left to
    /// ClearPointsInformation and chat to ClearChatHistory, and the internal category and pack data
    /// lists are not cleared here.
    /// </summary>
    public void Clear()
    {
        codeID = 0;
        categoryID = 0;
        _className = string.Empty;
        currentCategory = "_15";
        currentCategoryVoxel = "_23";
        userCategories.Clear();
        userCategoriesVoxel.Clear();
        newShapesInCategory.Clear();
        newBlocksInCategory.Clear();
        categories.Clear();
        if (classNameLabel != null) classNameLabel.text = string.Empty;
        if (heroTexture != null) heroTexture.mainTexture = null;
        HideMasterPanel();
    }

    /// <summary>
    /// Waits frame by frame until both DesignManager and HeroEditor exist. It then loads the user's
    /// hero into HeroEditor when the hero has hero data.
    /// </summary>
    public IEnumerator LoadHero(bool updatePicture)
    {
        while (DesignManager.Instance == null || HeroEditor.Instance == null)
        {
            yield return null;
        }
        DesignInfo hero = DesignManager.Instance.GetUserHero();
        if (hero != null && hero.heroData != null)
        {
            HeroEditor.Instance.LoadHeroFromData(hero.heroData);
        }
        if (heroLoadingLabel != null) heroLoadingLabel.SetActive(false);
        // The picture is swapped only when one was asked for and found; otherwise the current
        // texture stays.
        Texture2D picture = updatePicture ? GetHeroPicForCurrentUser() : null;
        if (picture != null && heroTexture != null)
        {
            heroTexture.mainTexture = picture;
        }
    }

    public Texture2D GetHeroPicForCurrentUser()
    {
        DesignInfo hero = DesignManager.Instance != null ? DesignManager.Instance.GetUserHero() : null;
        return hero != null ? hero.GetThumbnailSnapshot() : null;
    }

    public void SetConnectionState(EnumConnectionState state)
    {
        if (connectionIndicatorLabel != null)
        {
            // Online maps to the connected text and Checking to the reconnecting text. Every other
            // state shows the not-connected text.
            connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue(state == EnumConnectionState.Online ? "ConnectionStatusConnected" : state == EnumConnectionState.Checking ? "ConnectionStatusReconnecting" : "ConnectionStatusNotConnected");
        }
        UpdateProfileOnlineStatus();
    }

    public void UpdateProfileOnlineStatus()
    {
        if (onlineToggle != null) onlineToggle.value = SocialManager.Instance.m_bIsConnectedToInternet;
        // The sync button shows only when a connection is available and the user ID is negative.
        if (syncAccountButton != null) syncAccountButton.SetActive(SocialManager.Instance.connectionAvailable && SocialManager.Instance.m_nUserID < 0);
        // Being offline hides the notification, but being online never shows it here.
        if (profileNotification != null && !SocialManager.Instance.m_bIsConnectedToInternet) profileNotification.SetActive(false);
    }

    /// <summary>
    /// The defaults leave the button visible and clickable and hide the notification. The token
    /// count is refreshed on each call.
    /// </summary>
    public void UpdateProfileButton(bool enableInteraction = true, bool enableVisibility = true, bool notificationVisible = false)
    {
        if (buttonProfile != null)
        {
            buttonProfile.gameObject.SetActive(enableVisibility);
            buttonProfile.isEnabled = enableInteraction;
        }
        if (profileNotification != null) profileNotification.SetActive(notificationVisible);
        if (buttonProfileTokensLabel != null) buttonProfileTokensLabel.text = SocialManager.Instance.tokens.ToString();
    }

    public void OnShowProfileMasterPanelClicked(bool show)
    {
        openingProfile = show;
        if (profileMasterPanel != null) profileMasterPanel.SetActive(show);
        if (show && profileUsernameLabel != null) profileUsernameLabel.text = SocialManager.Instance.m_sUsername;
        RefreshPoints();
    }

    public void OnShowMyDesignsClicked(bool show)
    {
        if (myDesignsPanel != null) myDesignsPanel.SetActive(show);
        if (profileSortTabsParent != null) profileSortTabsParent.SetActive(show);
    }

    public void OnHideProfileSettingsClicked()
    {
        if (profileSettings != null) profileSettings.SetActive(false);
        if (settingsSettings != null) settingsSettings.SetActive(false);
        if (buttonSettings != null) buttonSettings.ChangeSelection(false);
    }

    public void HideMasterPanel()
    {
        openingProfile = false;
        OnHideProfileSettingsClicked();
        OnShowMyDesignsClicked(false);
        if (profileMasterPanel != null) profileMasterPanel.SetActive(false);
        if (buttonProfile != null) buttonProfile.ChangeSelection(false);
    }

    public void LeftEditor()
    {
        UpdateProfileButton(true, true);
        RefreshPoints();
    }

    public void RefreshShowTips(bool fromLogin)
    {
        // A missing key counts as showing tips, since the default is 1.
        bool show = PlayerPrefs.GetInt("ShowTips", 1) == 1;
        if (showTipsToggle != null) showTipsToggle.value = show;
        if (tipsObject != null) tipsObject.SetActive(show);
    }

    public void OnShowTipsChanged()
    {
        PlayerPrefs.SetInt("ShowTips", showTipsToggle.value ? 1 : 0);
        RefreshShowTips(false);
    }

    public void OnQualityToggleChanged()
    {
        // Toggle on selects quality level 0, and off selects level 3.
        PerfManager.Instance.SetQuality(qualityToggle.value ? 0 : 3);
    }

    public void OnOnlineToggleChanged()
    {
        // The toggle shows being online, so its value is inverted to set forced-offline mode.
        SocialManager.Instance.SetForcedOfflineMode(!onlineToggle.value, true);
    }

    public void OnAddChangePasswordClicked()
    {
        // The popup opens in NEW mode when the stored password matches either default password
        // kept in PlayerPrefs, and in CHANGE mode otherwise.
        bool hasDefault = SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultHumanPassword")) || SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultUserPassword"));
        popupPassword.popupType = hasDefault ? PopupUserPassword.PopupType.NEW : PopupUserPassword.PopupType.CHANGE;
        popupPassword.gameObject.SetActive(true);
    }

    public void OnLogoutClicked()
    {
        HideMasterPanel();
        // Server logout is requested only when online with a positive user ID; otherwise
        // SocialManager.OnLoggedOut is called directly.
        if (SocialManager.IsConnectedToInternet && SocialManager.Instance.m_nUserID > 0)
        {
            SocialManager.Instance.LogoutUser(LoginManager.Instance.gameObject);
        }
        else
        {
            SocialManager.Instance.OnLoggedOut();
        }
    }

    public void OnSyncAccountClicked()
    {
        PopupManager.Instance.ShowSyncUserPopup();
    }

    public void ShowWebLoadingIndicator()
    {
        if (webLoadingIndicator != null) webLoadingIndicator.SetActive(true);
    }

    public void HideWebLoadingIndicator()
    {
        if (webLoadingIndicator != null) webLoadingIndicator.SetActive(false);
    }

    public void PolarTokenApproved()
    {
        HideWebLoadingIndicator();
        if (sectionLocked != null) sectionLocked.SetActive(false);
        if (sectionUnlocked != null) sectionUnlocked.SetActive(true);
    }
}
