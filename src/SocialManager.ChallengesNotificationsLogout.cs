using UnityEngine;
using System.Collections.Generic;
using System;
using System.Net.Security;
using VacuumShaders.TextureAdjustments;
using Firebase.Auth;
using JsonFx.Json;
using QRCode;
using System.Security.Cryptography.X509Certificates;
using GameAnalyticsSDK;
using com.ootii.Cameras;

#if UNITY_WEBGL
#endif

public partial class SocialManager : MonoBehaviour
{
    public void GetFavouriteUsers(int limit, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("limit", limit);
        wwwForm.AddField("method", "GetFavouriteUsers");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetFavouriteUsers", pReceiver, 20));
    }

    public void AddUserChallenge(string title, string description, int module, string templateDesignUID, int challengeType, GameObject pReceiver, int bestTimeMs = -1)
    {
        WWWForm wwwForm = new WWWForm();

        var token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("title", title);
        wwwForm.AddField("description", description);
        wwwForm.AddField("module", module);
        wwwForm.AddField("templateDesignUID", templateDesignUID);
        wwwForm.AddField("challengeType", challengeType);

        if (bestTimeMs != -1)
        {
            wwwForm.AddField("bestTimeMs", bestTimeMs);
        }

        wwwForm.AddField("method", "AddUserChallenge");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "AddUserChallenge", pReceiver, 20));
    }

    public void GetCustomChallenge(int challengeId, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("challengeId", challengeId);
        wwwForm.AddField("method", "GetCustomChallenge");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetCustomChallenge", pReceiver, 20));
    }

    public void SendChallengeToUser(int recipientId, string recipientName, int challengeId, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);

        if (recipientId != -1)
        {
            wwwForm.AddField("recipientId", recipientId);
        }
        else
        {
            wwwForm.AddField("recipientName", recipientName);
        }

        wwwForm.AddField("challengeId", challengeId);
        wwwForm.AddField("method", "SendChallengeToUser");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SendChallengeToUser", pReceiver, 20));
    }

    public void SearchCustomChallenges(string keywords, int authorId, int maxResults, Challenge.ChallengeType challengeType,
        int offset, string sort, string scope, string status, bool liked, string requestInfo, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string token = GetToken();
            string md5Password = m_sSessionToken;

            wwwForm.AddField("username", m_sUsername);
            wwwForm.AddField("password", md5Password);
            wwwForm.AddField("token", token);

            wwwForm.AddField("user_id", m_nUserID);
        }

        if (keywords.Trim() != string.Empty)
        {
            wwwForm.AddField("keywords", keywords);
        }

        wwwForm.AddField("limit", maxResults);
        wwwForm.AddField("challengeType", (int)challengeType);
        wwwForm.AddField("offset", offset);
        wwwForm.AddField("sort", sort);
        wwwForm.AddField("scope", scope);

        if (scope == "class")
        {
            GoogleClass googleClass = GetActiveGoogleClass();
            if (googleClass != null)
            {
                wwwForm.AddField("googleClassId", googleClass.id);
            }
        }

        wwwForm.AddField("status", status);

        if (liked)
        {
            wwwForm.AddField("liked", 1);
        }

        if (authorId != -1)
        {
            wwwForm.AddField("authorId", authorId);
        }

        wwwForm.AddField("ViewingPolicy", (int)m_eViewingPolicy);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("method", "SearchCustomChallenges");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SearchCustomChallenges", pReceiver, 20, 2, requestInfo));
    }

    public void RateChallenge(int challengeId, int stars, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string token = GetToken();
            string md5Password = m_sSessionToken;

            wwwForm.AddField("username", m_sUsername);
            wwwForm.AddField("password", md5Password);
            wwwForm.AddField("token", token);

            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("challengeId", challengeId);
        wwwForm.AddField("stars", stars);
        wwwForm.AddField("method", "RateChallenge");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "RateChallenge", pReceiver, 20));
    }

    public void GetUserChallengeInfo(ChallengeManager.ChallengeLocation challengeLocation, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("challengeType", (int)challengeLocation);
        wwwForm.AddField("curriculum", curriculum);
        wwwForm.AddField("method", "GetUserChallengeInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetUserChallengeInfo", pReceiver, 20));
    }

    public void GetDailyChallengesToSave(GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("method", "GetDailyChallengesToSave");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetDailyChallengesToSave", pReceiver, 20));
    }

    public void GetUserChallenges(int perPage, ChallengeManager.ChallengeLocation challengeLocation,
        GameObject pReceiver, int page = -1, string designUID = "")
    {
        WWWForm wwwForm = new WWWForm();

        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);
        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("user_id", m_nUserID);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("perPage", perPage);

        if (page != -1)
        {
            wwwForm.AddField("page", page);
        }

        if (designUID != string.Empty)
        {
            wwwForm.AddField("designUID", designUID);
        }

        wwwForm.AddField("language", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        wwwForm.AddField("challengeType", (int)challengeLocation);
        wwwForm.AddField("method", "GetUserChallenges");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetUserChallenges", pReceiver, 20));
    }

    public void ReportAbuse(int nType, string sEmail, string sMessage, string sDesignID, string sCommentID,
                            string sAssetID, int nAssetType, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        if (m_bIsLoggedIn)
        {
            var token = GetToken();
            string md5Password = m_sSessionToken;

            wwwForm.AddField("username", m_sUsername);

            if (application != EnuApplication.Maker3D)
            {
                wwwForm.AddField("email", m_sUsername);
            }

            wwwForm.AddField("password", md5Password);
            wwwForm.AddField("token", token);

            wwwForm.AddField("user_id", m_nUserID);
        }
        else
        {
            wwwForm.AddField("email", sEmail);
        }

        wwwForm.AddField("type", nType);
        wwwForm.AddField("message", sMessage);
        wwwForm.AddField("DesignUID", sDesignID);

        if (sCommentID != string.Empty)
        {
            wwwForm.AddField("CommentUID", sCommentID);
        }

        if (sAssetID != string.Empty)
        {
            wwwForm.AddField("AssetUID", sAssetID);
            wwwForm.AddField("AssetType", nAssetType);
        }

        wwwForm.AddField("method", "ReportAbuse");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "ReportAbuse", pReceiver, 20));
    }

    public void SendQuestion(int nType, string sEmail, string sMessage, string sDesignID, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        if (m_bIsLoggedIn)
        {
            var token = GetToken();
            string md5Password = m_sSessionToken;

            wwwForm.AddField("username", m_sUsername);

            if (application != EnuApplication.Maker3D)
            {
                wwwForm.AddField("email", m_sUsername);
            }

            wwwForm.AddField("password", md5Password);
            wwwForm.AddField("token", token);
        }
        else
        {
            wwwForm.AddField("email", sEmail);
        }

        wwwForm.AddField("type", nType);
        wwwForm.AddField("message", sMessage);

        if (sDesignID != string.Empty)
        {
            wwwForm.AddField("DesignUID", sDesignID);
        }

        wwwForm.AddField("method", "SendQuestion");
        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SendQuestion", pReceiver, 20));
    }

    public void SendNotification(string sSubject, string sMessage, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();

        if (m_bIsLoggedIn)
        {
            var token = GetToken();
            string md5Password = m_sSessionToken;

            wwwForm.AddField("username", m_sUsername);

            if (application != EnuApplication.Maker3D)
            {
                wwwForm.AddField("email", m_sUsername);
            }

            wwwForm.AddField("password", md5Password);
            wwwForm.AddField("token", token);

            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("subject", sSubject);
        wwwForm.AddField("message", sMessage);
        wwwForm.AddField("method", "SendNotification");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SendNotification", pReceiver, 20));
    }

    public void GetUserNotifications(GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();
        var token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);

        if (application != EnuApplication.Maker3D)
        {
            wwwForm.AddField("email", m_sUsername);
        }

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);
        wwwForm.AddField("version", appVersion);

        wwwForm.AddField("method", "GetUserNotifications");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetUserNotifications", pReceiver, 20));
    }

    public void NotificationShownToUser(int notification_id)
    {
        var token = GetToken();
        string md5Password = m_sSessionToken;

        WWWForm wwwForm = new WWWForm();

        wwwForm.AddField("username", m_sUsername);

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("notification_id", notification_id);

        wwwForm.AddField("method", "NotificationShownToUser");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "NotificationShownToUser", null, 20));
    }

    public void CloseInAppNotification(int notification_id)
    {
        var token = GetToken();
        string md5Password = m_sSessionToken;

        WWWForm wwwForm = new WWWForm();

        wwwForm.AddField("username", m_sUsername);

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("notification_id", notification_id);

        wwwForm.AddField("method", "CloseInAppNotification");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "CloseInAppNotification", null, 20));
    }

    public void GetShouldCensor()
    {
        WWWForm wwwForm = new WWWForm();

        wwwForm.AddField("method", "GetShouldCensor");

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetShouldCensor", null, 20));
    }

    public void SendSchoolDetails(bool educator, string contactName, string contactEmail, string schoolName, string extraNotes, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();
        var token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);

        if (application != EnuApplication.Maker3D)
        {
            wwwForm.AddField("email", m_sUsername);
        }

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);
        wwwForm.AddField("version", appVersion);

        wwwForm.AddField("method", "SendSchoolDetails");

        if (educator)
        {
            wwwForm.AddField("educator", 1);
        }

        wwwForm.AddField("contact_name", contactName);
        wwwForm.AddField("contact_email", contactEmail);
        wwwForm.AddField("school_name", schoolName);

        if (extraNotes != string.Empty)
        {
            wwwForm.AddField("extra_notes", extraNotes);
        }

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SendSchoolDetails", pReceiver, 20));
    }

    public void ShareOnActivityFeed(string description, string designUID, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();
        var token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);

        if (application != EnuApplication.Maker3D)
        {
            wwwForm.AddField("email", m_sUsername);
        }

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("method", "ShareOnActivityFeed");

        wwwForm.AddField("Description", description);
        wwwForm.AddField("DesignUID", designUID);

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "ShareOnActivityFeed", pReceiver, 20));
    }

    public void GetTimeUntilDesignSliced(string uid, GameObject pReceiver)
    {
        WWWForm wwwForm = new WWWForm();
        string token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);

        wwwForm.AddField("uid", uid);

        wwwForm.AddField("method", "GetTimeUntilDesignSliced");
        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "GetTimeUntilDesignSliced", pReceiver, 20));
    }

    public void SliceDesignForPrinting(string sDesignUID, float speedQuality, float strength, bool generateSupports, string currentPrinter, GameObject pReceiver = null)
    {
        WWWForm wwwForm = new WWWForm();

        var token = GetToken();
        string md5Password = m_sSessionToken;

        wwwForm.AddField("username", m_sUsername);

        if (application != EnuApplication.Maker3D)
        {
            wwwForm.AddField("email", m_sUsername);
        }

        if (m_bIsLoggedIn)
        {
            wwwForm.AddField("user_id", m_nUserID);
        }

        wwwForm.AddField("password", md5Password);
        wwwForm.AddField("token", token);
        wwwForm.AddField("version", appVersion);
        wwwForm.AddField("method", "SliceDesignForPrinting");

        wwwForm.AddField("DesignUID", sDesignUID);

        wwwForm.AddField("SpeedQuality", speedQuality.ToString(System.Globalization.CultureInfo.InvariantCulture));
        wwwForm.AddField("Strength", strength.ToString(System.Globalization.CultureInfo.InvariantCulture));
        wwwForm.AddField("GenerateSupports", generateSupports ? 1 : 0);
        wwwForm.AddField("printer", currentPrinter);

        StartCoroutine(PerformQuery(m_sServiceUrl, wwwForm, "SliceDesignForPrinting", pReceiver, 20));
    }

    public void OnLoggedOut()
    {
        m_bIsLoggedIn = false;
        offlineFromLogin = false;
        UserSettings.Instance.ClearPointsInformation();
        UserSettings.Instance.ClearChatHistory();
        m_sEmail = string.Empty;
        m_sUsername = string.Empty;

        if (HeroEditor.Instance != null)
        {
            HeroEditor.Instance.goToEditHero = false;
            HeroEditor.Instance.ClearEditorHero();
        }

        if (IsoWorld.Instance != null)
        {
            IsoWorld.Instance.ToggleVisibility(false);
            IsoWorld.Instance.RocketPad.Clear();
            IsoWorld.Instance.RocketFlight.Clear();

            if (IsoWorld.Instance.lookingAtDailyChallenge)
            {
                IsoWorld.Instance.ResetLookingAtDailyChallenge();
            }
        }
        else
        {
            Debug.LogWarning("Isoworld instance was null?");
        }

        if (!m_bGroupLoginActive)
        {
            m_sPassword = string.Empty;
            m_sGroupUsername = string.Empty;
        }

        LoginManager.Instance.schoolInfo.Clear();

        m_sSessionToken = string.Empty;
        m_nUserID = 0;

        m_bCanExportKeychain = false;
        m_bCanExportDoodler = false;
        m_bCanExportAvatar = false;
        m_bCanExportBlocker = false;
        m_bCanExportToyDesigner = false;
        m_bCanExportGears = false;

        teacherEmail = string.Empty;
        UserSettings.Instance.wasInShop = false;

        HomeMenu.Instance.newDesignsBadge.SetActive(false);

        localUserInfo = null;

        UserSettings.Instance.heroTexture.mainTexture = null;
        
        if (HeroEditor.Instance != null)
        {
            HeroEditor.Instance.skinColour = Color.white;
            HeroEditor.Instance.hairColour = new Color(155f/255f, 95f/255f, 14f/255f);
        }

        if (Competition.Instance != null)
        {
            if (Competition.Instance.currentCompetitionDetails != null)
            {
                Competition.Instance.ClearCurrentCompetition();
            }
            if (Competition.Instance.zonePanel != null && Competition.Instance.zonePanel.activeSelf)
            {
                Competition.Instance.DisplayCompetitionZone(false, false, true, false);
            }
        }
        
        if (PopulateAssets.Instance != null)
        {
            PopulateAssets.Instance.hasPopulatedDrawers = false;
        }
        
        if (SelectedGalleryItem.Instance != null)
        {
            SelectedGalleryItem.Instance.ResetPurchaseState();
        }

        if (ImageEditor.Instance != null)
        {
            ImageEditor.Instance.OnCancelButtonClicked(null);
        }
        
        UserSettings.Instance.blockPackDatas.Clear();
        UserSettings.Instance.shapePackDatas.Clear();
        UserSettings.Instance.heroPackDatas.Clear();

        if (ShapeExplorer.Instance != null)
        {
            if (ShapeExplorer.Instance.rootObject.activeInHierarchy)
            {
                ShapeExplorer.Instance.Close();
            }

            ShapeExplorer.Instance.ResetInternalPacks();
            ShapeExplorer.Instance.userHasNoShaperUnlocksLeft = false;
            ShapeExplorer.Instance.userHasNoBlockerUnlocksLeft = false;
            ShapeExplorer.Instance.userHasNoHeroUnlocksLeft = false;
            ShapeExplorer.Instance.StopCoroutine("GetSmallShapePackImagesCoroutine");
            ShapeExplorer.Instance.outOfOrderSign.SetActive(false);
        }

        if (ChallengeBrowser.Instance)
        {
            ChallengeBrowser.Instance.HideSelectedChallenge();
            ChallengeBrowser.Instance.ClearFavouriteUsers();
            ChallengeBrowser.Instance.ResetScopes();
            ChallengeBrowser.Instance.seenUserChallenges = false;
            ChallengeBrowser.Instance.newToUserChallengesPanel.SetActive(false);
        }

        if (ChallengeManager.Instance != null)
        {
            ChallengeManager.Instance.isoChallenges.Clear();
            ChallengeManager.Instance.ClearChallenges();
            ChallengeManager.Instance.HideChallengeScreen();
            ChallengeManager.Instance.checkpointRoot.SetActive(false);
            ChallengeManager.Instance.firstTimeToWorld = true;
            ChallengeManager.Instance.locationsFetchedThisSession = new bool[Enum.GetValues(typeof(ChallengeManager.ChallengeLocation)).Length];
            ChallengeManager.Instance.ClosePopupTutorials();

            if (ChallengeManager.CheckpointActive)
            {
                ChallengeManager.Instance.checkpointRealNameLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
            }

            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
            IsoWorld.Instance.heroLocation = DoorType.academy;
        }

        LoginManager.Instance.realNamePanel.SetActive(false);
        if (LoginManager.Instance.realNameLoadingIndicator[LoginManager.Instance.visibleIdx] != null)
        {
            LoginManager.Instance.realNameLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
        }

        if (LoginManager.Instance.newUserLoadingIndicator[LoginManager.Instance.visibleIdx] != null)
        {
            LoginManager.Instance.newUserLoadingIndicator[LoginManager.Instance.visibleIdx].SetActive(false);
        }

        if (ReferenceManagerStart.Instance)
        {
            ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
        }

        if (ShapePanelManager.Instance != null)
        {
            ShapePanelManager.Instance.newShapesBadge.SetActive(false);
        }

        if (VoxelPanelManager.Instance != null)
        {
            VoxelPanelManager.Instance.newShapesBadge.SetActive(false);
        }

        NotificationsManager.Instance.ClearInAppNotifications();
        NotificationsManager.Instance.lastSetPasswordNotification = System.DateTime.Now.Subtract(new TimeSpan(1, 0, 0));
        NotificationsManager.Instance.SwitchPollingStatus(false);

        if (DesignManager.Instance != null)
        {
            if (DesignManager.Instance.UIPanel3D && DesignManager.Instance.UIPanel3D.activeSelf)
            {
                DesignManager.Instance.UIPanel3D.SetActive(false);
            }

            if (DesignManager.Instance.UIPanelDoodler && DesignManager.Instance.UIPanelDoodler.activeSelf)
            {
                DesignManager.Instance.UIPanelDoodler.SetActive(false);
            }

            if (DesignManager.Instance.UIPanelVoxel && DesignManager.Instance.UIPanelVoxel.activeSelf)
            {
                DesignManager.Instance.UIPanelVoxel.SetActive(false);
            }

            DesignManager.Instance.ClearDesigns();
        }

        UserSettings.Instance.licenseKeyDescription.SetActive(false);
        UserSettings.Instance.sectionUnlocked.SetActive(false);
        UserSettings.Instance.sectionLocked.SetActive(true);

        if (SampleWebView.Instance != null)
        {
            SampleWebView.Instance.onLogOut();
        }

        if (!string.IsNullOrEmpty(m_googleUID) || !string.IsNullOrEmpty(pendingGoogleUID))
        {
            m_googleUID = string.Empty;
            pendingGoogleUID = string.Empty;
            PlayerPrefs.DeleteKey("googleUID");
        }

        m_cleverUID = string.Empty;
        pendingCleverUID = string.Empty;
        PlayerPrefs.DeleteKey("cleverUID");

        m_sOauthToken = string.Empty;
        pendingOauthToken = string.Empty;
        PlayerPrefs.DeleteKey("schoologyToken");

        m_wechatOpenId = string.Empty;
        pendingWechatOpenId = string.Empty;
        PlayerPrefs.DeleteKey("wechatOpenId");

        m_wechatAccessToken = string.Empty;
        m_wechatRefreshToken = string.Empty;

        googleClasses.Clear();

        DesignManager.Instance.buttonClassIcon.spriteName = "MAK_Gallery Buttons-Class";
        
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            if (BuyOptions.Instance != null)
            {
                Destroy(BuyOptions.Instance.gameObject);
            }

            if (ShapeEditor.IsShapeEditorEnabled)
            {
                ShapeEditor.Instance.DiscardChanges();
            }

            DesignInfo designInfo = ShapeManager.Instance.GetDesign();

            if (designInfo != null)
            {
                designInfo.lastChange = ShapeManager.Instance.lastChangeSaveTime;
                ShapeManager.Instance.needsASnapshot = false;
                ShapeManager.Instance.viewRotatedSinceSave = false;
            }

            DesignManager.Instance.LeaveEditor(false, false, false, false);
            ShapeManager.Instance.HideLoadingIndicator();
            DesignManager.Instance.HideLoadingIndicator();
        }

        if (GameMaker.Instance)
        {
            GameBrowser.Instance.HideSelectedGame();
            GameBrowser.Instance.ClearFavouriteUsers();
            GameBrowser.Instance.ResetScopes();

            GameMaker.Instance.games[0].templateDesign = null;
            GameMaker.Instance.games[0].tutorialStep = 0;

            GameBrowser.Instance.hasMadeMaze = false;
            GameBrowser.Instance.templatePanel.SetActive(false);
            GameBrowser.Instance.ClearGames();              
            GameBrowser.Instance.ClearTemplateDesigns();
            GameMaker.Instance.HideGameBrowser();
        }

        MeshManager.Instance.ClearMeshes();

        UserSettings.Instance.Clear();

        if (ShapeManager.Instance)
        {
            ShapeManager.Instance.lastEditedDesignId = string.Empty;
        }

        HandleSocialEvents.Instance.ClearLists();

        if (DesignManager.Instance)
        {
            DesignManager.Instance.HideLoadingIndicator();
        }

        HandleSocialEvents.Instance.isWaitingForHeroMeshes = false;
        HandleSocialEvents.Instance.isLoggedIn = false;
        m_bLoggingInOutInProgress = false;

        Application.runInBackground = false;

        if (!LoginManager.Instance.loginStep1_5.activeInHierarchy && 
            !LoginManager.Instance.loginStep3a.activeInHierarchy && 
            SelectedGalleryItem.Instance != null && 
            DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
        {
            DesignManager.Instance.HideSelectedGalleryItem(false, false, false);
        }

        if (Instance.m_bGroupLoginActive)
        {
            LoginManager.Instance.ShowGroupLoginScreen();

            LoginManager.Instance.userButtonLabel.text = string.Empty;
            UserSettings.Instance.UpdateProfileButton();
            UserSettings.Instance.HideMasterPanel();

            ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
            ReferenceManagerSplash.Instance.loginScreenCamera.enabled = true;
            ReferenceManagerSplash.Instance.loginScreenCamera.GetComponent<UICamera>().enabled = true;

            LoginManager.Instance.loginScreenShowRequested = true;
        }
        else
        {
            PlayerPrefs.SetInt("AutoLogin", 0);
            PlayerPrefs.SetString("DisplayName", string.Empty);
            PlayerPrefs.SetInt("UserID", 0);
            PlayerPrefs.Save();

            LoginManager.Instance.ShowLoginScreen();
        }

        AnalyticsManager.Instance.LoggedOut();
    }

    public string CleanUnicode(string textStore)
    {
        List<string> substrings = new List<string>();

        int idx = -1;
        while ( true ) 
        {
            idx = textStore.IndexOf( "\\u", idx + 1);
            int startIdx = idx + 6;
            if ( (idx > -1) && startIdx > idx )
            {
                int nStart = idx + 2;
                int nLength = startIdx - nStart;
                substrings.Add( textStore.Substring(nStart, nLength ) );
            }
            else 
            {
                break;
            }
        }

        foreach ( string str in substrings) 
        {
            int nValue;
            if (!System.Int32.TryParse( str, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out nValue)) continue; //convert the hexadecimal value to an integer

            if ((nValue >= 0xD800) && (nValue <= 0xDFFF) ) 
            {
                textStore = textStore.Replace(@"\u"+str, string.Empty);
            }
        }

        return textStore;
    }

    private ReplyToProcess GetReplyById(string id)
    {
        foreach (ReplyToProcess replyToProcess in _repliesPending)
        {
            if (replyToProcess.id == id)
            {
                return replyToProcess;
            }
        }

        return null;
    }

    public void UsedTokens(int numSpent)
    {
        if (numSpent > tokens)
        {
            Debug.LogError("user spent more tokens than they owen... shouldn't reach here");
            return;
        }

        tokens -= numSpent;

        UserSettings.Instance.buttonProfileTokensLabel.text = tokens.ToString();
        UserSettings.Instance.profileSettingsTokenCountLabel.text = Instance.tokens.ToString();

        if (m_bIsConnectedToInternet)
        {
            AwardTokens(-numSpent, null);
        }
    }

    public void GainedTokens(int numGained, bool updateLabel = true)
    {
        tokens += numGained;

        if (updateLabel)
        {
            UserSettings.Instance.buttonProfileTokensLabel.text = tokens.ToString();
            UserSettings.Instance.profileSettingsTokenCountLabel.text = Instance.tokens.ToString();
        }

        if (m_bIsConnectedToInternet)
        {
            AwardTokens(numGained, null);
        }
    }
}
