using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using DataModel;
using static ReplyData;

/// <summary>
/// The challenges known to the user: the current location's list (paged from the server or read
/// from the app's resources), the daily and custom challenges, the one being played and its
/// completion, the reward it grants, and the checkpoint asked before the world opens.
/// </summary>
public class ChallengeManager : MonoBehaviour
{
    // The values are the server's challenge types, so a location is sent and compared as its int.
    public enum ChallengeLocation
    {
        navigationMap,
        dailyChallenges,
        curriculumChallenges,
        userChallenges,
        games
    }

    public static ChallengeManager Instance;
    public static int PerPage = 12;

    public static bool CheckpointActive
    {
        get { return Instance != null && Instance.checkpointRoot != null && Instance.checkpointRoot.activeSelf; }
    }

    public Challenge activeChallenge;
    public Challenge dailyChallenge;
    public Challenge customChallenge;
    public List<Challenge> challenges = new List<Challenge>();
    public List<Challenge> isoChallenges = new List<Challenge>();
    public List<int> fetchingPages = new List<int>();
    public bool[] locationsFetchedThisSession = new bool[Enum.GetValues(typeof(ChallengeLocation)).Length];
    public ChallengeLocation currentLocation = ChallengeLocation.navigationMap;
    public int numCompleted;
    public int openPage = 1;
    public int rocketShipChallengeId = 1000;
    public bool fetchingChallengeInfo;
    public bool awaitingMeshReward;
    public bool cameThroughChallenge;
    public bool firstTimeToWorld = true;

    public GameObject rootObject;
    public GameObject galleryRootObject;
    public UIGrid challengeGrid;
    public ChallengeBrowseObject challengeObjectTemplate;
    public UIGrid galleryGrid;
    public BrowserItemClick galleryItemTemplate;
    public GameObject loadingIndicator;
    public UILabel completedLabel;
    public GameObject[] lockedBuildings = new GameObject[0];
    public GameObject checkpointRoot;
    public GameObject checkpointPassword;
    public GameObject checkpointClassCode;
    public GameObject checkpointRealName;
    public GameObject checkpointTeacherEmail;
    public GameObject[] checkpointRealNameLoadingIndicator = new GameObject[2];
    public UILabel checkpointRealNameLabel;
    public GameObject popupTutorialIsoWorldStart;
    public GameObject popupTutorialGameZoneLocked;
    public GameObject popupTutorialUnlockedAt;
    public GameObject rewardLoadingIndicator;
    public UITexture rewardMeshTexture;
    public UILabel rewardMeshLabel;
    public Transform maskedMakerOffscreenTransform;
    public Transform maskedMakerOnscreenTransform;
    public float maskedMakerScale = 1f;

    Challenge _rocketShipChallenge;
    List<int> _askedPages = new List<int>();
    bool _waitingForCustomChallenge;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        foreach (GameObject panel in new[] { challengeObjectTemplate != null ? challengeObjectTemplate.gameObject : null, galleryItemTemplate != null ? galleryItemTemplate.gameObject : null, rootObject, galleryRootObject, loadingIndicator, checkpointRoot, checkpointPassword, checkpointClassCode, checkpointRealName, checkpointTeacherEmail, popupTutorialIsoWorldStart, popupTutorialGameZoneLocked, popupTutorialUnlockedAt, rewardLoadingIndicator })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    static int Number(Dictionary<string, object> d, string key, int fallback)
    {
        float value;
        return float.TryParse(Text(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (int)value : fallback;
    }

    public Challenge ParseChallenge(Dictionary<string, object> data)
    {
        Challenge challenge = new Challenge();
        challenge.id = Number(data, "id", 0);
        challenge.challengeType = (Challenge.ChallengeType)Number(data, "challenge_type", (int)Challenge.ChallengeType.custom);
        challenge.module = (EnuDesignType)Number(data, "module", (int)EnuDesignType.Shaper);
        challenge.title = Text(data, "title");
        challenge.englishTitle = data.ContainsKey("english_title") ? Text(data, "english_title") : challenge.title;
        challenge.subtitle = Text(data, "subtitle");
        challenge.description = Text(data, "description");
        challenge.url = Text(data, "url");
        challenge.templateDesignUID = data.ContainsKey("template_uid") ? Text(data, "template_uid") : Text(data, "DesignUID");
        challenge.topDesignThumbUrl = Text(data, "ThumbnailUrl");
        challenge.myRating = Number(data, "my_rating", -1);
        challenge.rateSum = Number(data, "rating", 0);
        challenge.rateCount = Number(data, "rate_count", challenge.rateSum > 0 ? 1 : 0);
        challenge.completes = Number(data, "completes", 0);
        DateTime created;
        if (DateTime.TryParse(Text(data, "created_at"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out created))
        {
            challenge.creationDate = created;
        }
        string status = Text(data, "status");
        if (status != string.Empty)
        {
            UserChallenge userChallenge = MakerAssets.Instance != null && SocialManager.Instance != null ? MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenge.id, Text(data, "design_uid")) : null;
            challenge.userChallenges.Add(userChallenge ?? new UserChallenge { userId = SocialManager.Instance.m_nUserID, challengeId = challenge.id, designUID = Text(data, "design_uid"), status = status, isSynced = true });
        }
        return challenge;
    }

    public void AddChallenge(int index, Challenge challenge)
    {
        while (challenges.Count <= index)
        {
            challenges.Add(null);
        }
        challenges[index] = challenge;
        if (!isoChallenges.Any(c => c.id == challenge.id))
        {
            isoChallenges.Add(challenge);
        }
    }

    public void ClearChallenges()
    {
        challenges.Clear();
        fetchingPages.Clear();
        _askedPages.Clear();
        openPage = 1;
        ClearGrid(challengeGrid);
    }

    static void ClearGrid(UIGrid grid)
    {
        if (grid == null)
        {
            return;
        }
        foreach (Transform child in grid.GetChildList())
        {
            Destroy(child.gameObject);
        }
    }

    // Shows the given page of the current location's challenges (all of them for -1); a page not
    // yet known is asked from the server, whose reply calls this again.
    public void FillChallenges(int page, string designUID)
    {
        if (page < 1)
        {
            page = openPage;
        }
        openPage = page;
        bool paged = currentLocation == ChallengeLocation.userChallenges || currentLocation == ChallengeLocation.games;
        int start = paged ? PerPage * (page - 1) : 0;
        int end = paged ? Math.Min(start + PerPage, challenges.Count) : challenges.Count;
        if (paged && end <= start && SocialManager.Instance.m_bIsConnectedToInternet && !_askedPages.Contains(page))
        {
            _askedPages.Add(page);
            fetchingPages.Add(page);
            if (loadingIndicator != null) loadingIndicator.SetActive(true);
            SocialManager.Instance.GetUserChallenges(PerPage, currentLocation, HandleSocialEvents.Instance.gameObject, page, designUID);
            return;
        }
        HideChallengeLoadingIndicators();
        ClearGrid(challengeGrid);
        for (int i = start; i < end; i++)
        {
            Challenge challenge = challenges[i];
            if (challenge == null || challengeGrid == null || challengeObjectTemplate == null)
            {
                continue;
            }
            GameObject cell = NGUITools.AddChild(challengeGrid.gameObject, challengeObjectTemplate.gameObject);
            cell.name = "Challenge " + challenge.id;
            cell.SetActive(true);
            ChallengeBrowseObject browseObject = cell.GetComponent<ChallengeBrowseObject>();
            if (browseObject != null)
            {
                browseObject.SetChallenge(challenge, i);
            }
            if (designUID != string.Empty && challenge.UserDesignUID == designUID)
            {
                activeChallenge = challenge;
            }
        }
        if (challengeGrid != null) challengeGrid.Reposition();
        if (completedLabel != null) completedLabel.text = numCompleted + "/" + challenges.Count(c => c != null);
    }

    public void HideChallengeLoadingIndicators()
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
    }

    // Shows the challenges at the current location: curriculum and daily ones come with the app,
    // the user's own progress on them from the server once a session.
    public void ShowChallengeScreen(bool refetch)
    {
        cameThroughChallenge = false;
        rootObject.SetActive(true);
        int location = (int)currentLocation;
        if (currentLocation == ChallengeLocation.userChallenges || currentLocation == ChallengeLocation.games)
        {
            if (refetch)
            {
                ClearChallenges();
            }
            FillChallenges(openPage, string.Empty);
            return;
        }
        challenges = MakerAssets.Instance.GetChallenges(location, SocialManager.Instance.localUserInfo != null ? SocialManager.Instance.localUserInfo.curriculum : -1);
        FillChallenges(-1, string.Empty);
        if (SocialManager.Instance.m_bIsConnectedToInternet && (refetch || !locationsFetchedThisSession[location]) && !fetchingChallengeInfo)
        {
            fetchingChallengeInfo = true;
            if (loadingIndicator != null) loadingIndicator.SetActive(true);
            SocialManager.Instance.GetUserChallengeInfo(currentLocation, HandleSocialEvents.Instance.gameObject);
        }
    }

    public void HideChallengeScreen()
    {
        if (rootObject != null) rootObject.SetActive(false);
        if (galleryRootObject != null) galleryRootObject.SetActive(false);
    }

    public void ConfigureChallengeTab(bool refetch, bool newRocketShipChallenge)
    {
        if (newRocketShipChallenge)
        {
            IsoWorld.Instance.ToggleVisibility(true);
            IsoWorld.Instance.ActivateRocketGuy(true, true);
        }
        else if (currentLocation == ChallengeLocation.navigationMap)
        {
            IsoWorld.Instance.ToggleVisibility(true);
        }
        else
        {
            ShowChallengeScreen(refetch);
        }
    }

    public void CenterOnChallengeObject(int challengeId)
    {
        int index = challenges.FindIndex(c => c != null && c.id == challengeId);
        if (index >= 0 && (currentLocation == ChallengeLocation.userChallenges || currentLocation == ChallengeLocation.games))
        {
            FillChallenges(index / PerPage + 1, string.Empty);
        }
    }

    public void OpenChallengeBrowser()
    {
        currentLocation = ChallengeLocation.userChallenges;
        HideChallengeScreen();
        ChallengeBrowser.Instance.Open();
    }

    public void UpdateBuildingEnabledStates()
    {
        bool unlocked = !SocialManager.Instance.m_bIsConnectedToInternet || SocialManager.Instance.worldAvailableForUser;
        foreach (GameObject building in lockedBuildings)
        {
            if (building != null) building.SetActive(!unlocked);
        }
    }

    public void ClosePopupTutorials()
    {
        GameObject[] popups = { popupTutorialIsoWorldStart, popupTutorialGameZoneLocked, popupTutorialUnlockedAt };
        foreach (GameObject popup in popups)
        {
            if (popup != null) popup.SetActive(false);
        }
    }

    public Challenge GetRocketShipChallenge()
    {
        if (_rocketShipChallenge == null)
        {
            _rocketShipChallenge = new Challenge { id = rocketShipChallengeId, challengeType = Challenge.ChallengeType.custom, module = EnuDesignType.Shaper, title = "Rocket ship", englishTitle = "Rocket ship" };
        }
        return _rocketShipChallenge;
    }

    public Challenge GetChallengeByDesignId(string designUID)
    {
        if (string.IsNullOrEmpty(designUID))
        {
            return null;
        }
        return challenges.Concat(isoChallenges).FirstOrDefault(c => c != null && c.userChallenges.Any(u => u.designUID == designUID));
    }

    public Challenge LoadChallenge(int challengeType, int challengeId)
    {
        Challenge known = challenges.Concat(isoChallenges).FirstOrDefault(c => c != null && c.id == challengeId && (int)c.challengeType == challengeType);
        if (known != null)
        {
            return known;
        }
        if (challengeType == (int)Challenge.ChallengeType.curriculum)
        {
            return MakerAssets.Instance.GetCurriculumChallenge(challengeId);
        }
        if (challengeType == (int)Challenge.ChallengeType.daily && dailyChallenge != null && dailyChallenge.id == challengeId)
        {
            return dailyChallenge;
        }
        int completed = numCompleted;
        Challenge found = MakerAssets.Instance.GetChallenges(challengeType, SocialManager.Instance.localUserInfo != null ? SocialManager.Instance.localUserInfo.curriculum : -1).FirstOrDefault(c => c.id == challengeId);
        numCompleted = completed;
        return found;
    }

    // Asks the server for a user-made challenge; customChallenge holds it (or null) when done.
    public IEnumerator GetCustomChallenge(int challengeId)
    {
        customChallenge = null;
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            yield break;
        }
        _waitingForCustomChallenge = true;
        SocialManager.Instance.GetCustomChallenge(challengeId, gameObject);
        float timeout = Time.time + 20f;
        while (_waitingForCustomChallenge && Time.time < timeout)
        {
            yield return null;
        }
        _waitingForCustomChallenge = false;
    }

    void HandleReplies(Dictionary<string, object> aData)
    {
        string requestType = aData.ContainsKey("request_type") ? (string)aData["request_type"] : string.Empty;
        if (requestType == "GetCustomChallenge")
        {
            if ((int)aData["result"] != 0 && aData.ContainsKey("challenge"))
            {
                Dictionary<string, object>[] data = (Dictionary<string, object>[])aData["challenge"];
                customChallenge = data.Length > 0 ? ParseChallenge(data[0]) : null;
            }
            _waitingForCustomChallenge = false;
        }
        else if (HandleSocialEvents.Instance != null)
        {
            HandleSocialEvents.Instance.SendMessage("HandleReplies", aData);
        }
    }

    public UserChallenge GetUserChallengeFromChallenges(int userId, int challengeId, string designUID)
    {
        foreach (Challenge challenge in challenges.Concat(isoChallenges))
        {
            if (challenge != null && challenge.id == challengeId)
            {
                UserChallenge found = challenge.userChallenges.FirstOrDefault(u => u.userId == userId && u.designUID == designUID);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    // A curriculum design a teacher has marked (or is marking) is kept.
    public bool IsMarkedChallenge(DesignInfo design)
    {
        if (design == null || design.linkedId <= 0 || design.challengeType != (int)Challenge.ChallengeType.curriculum)
        {
            return false;
        }
        UserChallenge userChallenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, design.linkedId, design.globalUID);
        return userChallenge != null && (userChallenge.status == "waiting" || userChallenge.status == "pass" || userChallenge.status == "fail");
    }

    public void RemoveDesignFromAnyChallenges(string designUID)
    {
        MakerAssets.Instance.DeleteUserChallengeWithDesignUid(designUID);
        foreach (Challenge challenge in challenges.Concat(isoChallenges))
        {
            if (challenge != null)
            {
                challenge.userChallenges.RemoveAll(u => u.designUID == designUID);
            }
        }
    }

    void CompleteChallenge(Challenge challenge, string designUID)
    {
        MakerAssets.Instance.UpdateUserChallenge(challenge, SocialManager.Instance.m_nUserID, designUID, "complete", null);
        challenge.newlyCompleted = true;
        numCompleted++;
        if (SocialManager.Instance.m_bIsConnectedToInternet && challenge.id != rocketShipChallengeId)
        {
            SocialManager.Instance.UpdateUserChallenge(designUID, "complete", challenge.id, HandleSocialEvents.Instance.gameObject);
        }
        AnalyticsManager.Instance.LogEvent("Challenge:Complete", challenge.id);
    }

    public void CompleteActiveChallenge()
    {
        if (activeChallenge == null)
        {
            return;
        }
        DesignInfo design = ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null;
        CompleteChallenge(activeChallenge, design != null ? design.globalUID : string.Empty);
    }

    // A new user's hero counts for the challenge that asks for one.
    public void CompleteHeroChallenge()
    {
        Challenge heroChallenge = challenges.FirstOrDefault(c => c != null && c.module == EnuDesignType.Hero && c.Status != "complete");
        DesignInfo hero = DesignManager.Instance != null ? DesignManager.Instance.GetUserHero() : null;
        if (heroChallenge != null && hero != null)
        {
            CompleteChallenge(heroChallenge, hero.globalUID);
        }
    }

    public void HeroReady()
    {
        if (CheckpointActive && checkpointRealName != null)
        {
            checkpointRealName.SetActive(true);
        }
    }

    public void GrantActiveReward()
    {
        if (CompleteStepsHandler.Instance != null)
        {
            CompleteStepsHandler.Instance.standardRewardPanel.SetActive(true);
        }
    }

    public void RewardClicked()
    {
        if (awaitingMeshReward)
        {
            return;
        }
        awaitingMeshReward = true;
        if (rewardLoadingIndicator != null) rewardLoadingIndicator.SetActive(true);
        EnuDesignType module = activeChallenge != null ? activeChallenge.module : EnuDesignType.Shaper;
        SocialManager.Instance.GetMeshForLuckyDip(module == EnuDesignType.Voxel ? EnuDesignType.Voxel : EnuDesignType.Shaper, HandleSocialEvents.Instance.gameObject);
    }

    public void RewardResponseReceived()
    {
        awaitingMeshReward = false;
        if (rewardLoadingIndicator != null) rewardLoadingIndicator.SetActive(false);
    }

    public void ShowMeshReward(DataModelMesh mesh)
    {
        if (rewardMeshTexture != null)
        {
            rewardMeshTexture.mainTexture = mesh.GetTexture();
            rewardMeshTexture.gameObject.SetActive(true);
        }
        if (rewardMeshLabel != null) rewardMeshLabel.text = mesh.localisedName;
    }

    public void ClearMeshReward()
    {
        awaitingMeshReward = false;
        if (rewardMeshTexture != null)
        {
            rewardMeshTexture.mainTexture = null;
            rewardMeshTexture.gameObject.SetActive(false);
        }
        if (rewardLoadingIndicator != null) rewardLoadingIndicator.SetActive(false);
        if (CompleteStepsHandler.Instance != null) CompleteStepsHandler.Instance.standardRewardPanel.SetActive(false);
    }

    // The designs other users made for the active challenge.
    public void ShowChallengeGallery()
    {
        galleryRootObject.SetActive(true);
        ClearGrid(galleryGrid);
        if (activeChallenge != null && SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMatchingLevels("_challenge" + activeChallenge.id, -1, -1, false, 12, 0, "hot", "desc", "world", false, false, HandleSocialEvents.Instance.gameObject, "challenge" + activeChallenge.id);
        }
    }

    public void FillChallengeGallery(List<DesignInfo> designs)
    {
        ClearGrid(galleryGrid);
        if (galleryGrid == null || galleryItemTemplate == null)
        {
            return;
        }
        for (int i = 0; i < designs.Count; i++)
        {
            BrowserItemClick item = NGUITools.AddChild(galleryGrid.gameObject, galleryItemTemplate.gameObject).GetComponent<BrowserItemClick>();
            item.gameObject.SetActive(true);
            item.galleryIndex = i;
            item.SetDesignInfo(designs[i]);
            item.RefreshDesignInfo(false);
            if (designs[i].GetThumbnailSnapshot() != null)
            {
                item.OnImageReceived();
            }
            else if (designs[i].thumbnailUrl != string.Empty)
            {
                StartCoroutine(SocialManager.Instance.GetCoverPicture(designs[i], true, true, item.gameObject, string.Empty, i));
            }
        }
        galleryGrid.Reposition();
    }

    public void CloseChallengeGallery()
    {
        galleryRootObject.SetActive(false);
        ClearGrid(galleryGrid);
    }

    // The checkpoint asks for a password, then a class code, then the real name and teacher.
    public void AddPasswordResponse(bool success)
    {
        if (success)
        {
            checkpointPassword.SetActive(false);
            checkpointClassCode.SetActive(true);
        }
    }

    public void ClassCodeResponse(bool success, string realName)
    {
        foreach (GameObject indicator in checkpointRealNameLoadingIndicator)
        {
            if (indicator != null) indicator.SetActive(false);
        }
        if (!success)
        {
            return;
        }
        checkpointClassCode.SetActive(false);
        if (checkpointRealName != null) checkpointRealName.SetActive(true);
        if (checkpointRealNameLabel != null) checkpointRealNameLabel.text = realName;
    }

    public void TeacherEmailReceived(bool teacherExists)
    {
        checkpointTeacherEmail.SetActive(false);
        checkpointRoot.SetActive(false);
        firstTimeToWorld = false;
        UpdateBuildingEnabledStates();
    }

    // Without a connection the challenges come from the app and the user's saved progress.
    public void SetOfflineChallengeData()
    {
        dailyChallenge = MakerAssets.Instance.GetDailyChallenge();
        for (int i = 0; i < locationsFetchedThisSession.Length; i++)
        {
            locationsFetchedThisSession[i] = false;
        }
        if (currentLocation == ChallengeLocation.dailyChallenges || currentLocation == ChallengeLocation.curriculumChallenges)
        {
            challenges = MakerAssets.Instance.GetChallenges((int)currentLocation, SocialManager.Instance.localUserInfo != null ? SocialManager.Instance.localUserInfo.curriculum : -1);
        }
    }
}
