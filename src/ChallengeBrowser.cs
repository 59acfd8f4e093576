/*
 * Runs the custom-challenge browser on top of the shared list browser: it selects a challenge,
 * shows its template's author and asks the server for its top designs, and builds new challenges
 * from a template design. Requests name the social events object as receiver, and results come
 * back through public methods such as AddedChallenge and FillTopDesigns. StartCustomChallenge sets
 * the active challenge and opens the editor in one of three modes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The browser of challenges users make for each other: search, the selected challenge with its
/// top designs, making a new one from a template design, and starting any challenge.
/// </summary>
public class ChallengeBrowser : ChallengeListBrowser
{
    public static ChallengeBrowser Instance;

    public bool editingTemplateDesign;
    public bool seenUserChallenges;
    /// <summary>
    /// Five cells, and their count is also the number of top designs asked for.
    /// </summary>
    public BrowserItemClick[] selectedTopDesigns = new BrowserItemClick[5];
    public UITexture selectedAuthorTex;
    public UILabel selectedAuthorLabel;
    public GameObject createChallengePanel;
    public GameObject createChallengeLoading;
    public GameObject newToUserChallengesPanel;
    public UIInput createTitleInput;
    public UIInput createDescriptionInput;
    public UITexture templateTexture;
    public EnuDesignType currentModule = EnuDesignType.Shaper;
    DesignInfo _templateDesign;

    /// <summary>
    /// Tells the base browser to list custom challenges.
    /// </summary>
    protected override Challenge.ChallengeType Type
    {
        get { return Challenge.ChallengeType.custom; }
    }

    public GameObject selectedChallengePanel
    {
        get { return selectedPanel; }
    }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Templates and every panel start hidden.
        foreach (GameObject panel in new[] { resultTemplate != null ? resultTemplate.gameObject : null, favouriteUserTemplate != null ? favouriteUserTemplate.gameObject : null, browserPanel, selectedPanel, createChallengePanel, createChallengeLoading, newToUserChallengesPanel })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    public EnuDesignType GetCurrentModule()
    {
        return currentModule;
    }

    public DesignInfo GetTemplateDesign()
    {
        return _templateDesign;
    }

    // Null takes the design in the editor, the template just edited.
    public void SetTemplateDesign(DesignInfo design, bool showInPanel = true)
    {
        _templateDesign = design ?? (ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null);
        if (showInPanel && templateTexture != null && _templateDesign != null)
        {
            templateTexture.mainTexture = _templateDesign.GetThumbnailSnapshot();
        }
    }

    public void EditTemplateDesign()
    {
        if (_templateDesign == null)
        {
            return;
        }
        // Marks that the editor is opened for the template, not for a user design.
        editingTemplateDesign = true;
        DesignManager.Instance.selectedDesign = _templateDesign;
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.editTemplate;
        ChallengeManager.Instance.HideChallengeScreen();
        // Edits in the module chosen for the new challenge.
        DesignManager.Instance.StartGoToEditor("Edit", HandleSocialEvents.Instance.gameObject, false, currentModule);
    }

    public void CreateChallenge()
    {
        // Returns silently without a template, with a blank title or offline.
        if (_templateDesign == null || createTitleInput.value.Trim() == string.Empty || !SocialManager.Instance.m_bIsConnectedToInternet)
        {
            return;
        }
        createChallengeLoading.SetActive(true);
        SocialManager.Instance.AddUserChallenge(createTitleInput.value.Trim(), createDescriptionInput.value.Trim(), (int)currentModule, _templateDesign.globalUID, (int)Challenge.ChallengeType.custom, HandleSocialEvents.Instance.gameObject);
    }

    /// <summary>
    /// Takes the new challenge's id: clears the finished template, reruns the current search and
    /// opens the challenge.
    /// </summary>
    public void AddedChallenge(int challengeId)
    {
        if (createChallengePanel != null) createChallengePanel.SetActive(false);
        _templateDesign = null;
        SearchWithCurrentSettings();
        OpenChallengeById(challengeId);
    }

    public void OpenChallengeById(int challengeId)
    {
        OpenById(challengeId);
    }

    public void SelectChallengeIfWaiting(Challenge challenge)
    {
        SelectIfWaiting(challenge);
    }

    public override void SelectChallenge(Challenge challenge)
    {
        base.SelectChallenge(challenge);
        DesignInfo template = DesignManager.Instance.GetDesign(challenge.templateDesignUID);
        if (selectedAuthorLabel != null) selectedAuthorLabel.text = template != null ? template.authorName : string.Empty;
        // Cleared first so the last challenge's author picture doesn't show while the new one
        // loads.
        selectedAuthorTex.mainTexture = null;
        if (template != null && !string.IsNullOrEmpty(template.authorPictureUrl) && SocialManager.Instance.m_bIsConnectedToInternet)
        {
            StartCoroutine(SocialManager.Instance.GetUserPicture(template.authorPictureUrl, selectedAuthorTex));
        }
        // Empties the top design cells until the query's results arrive.
        FillTopDesigns(new List<DesignInfo>());
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // For challenge 7 this asks for designs tagged _challenge7, hottest first, worldwide,
            // and names the reply challenge7top5.
            SocialManager.Instance.GetMatchingLevels("_challenge" + challenge.id, -1, -1, false, selectedTopDesigns.Length, 0, "hot", "desc", "world", false, false, HandleSocialEvents.Instance.gameObject, "challenge" + challenge.id + "top5");
        }
    }

    public void AuthorPicReceived(Texture2D tex, string pictureUrl)
    {
        selectedAuthorTex.mainTexture = tex;
    }

    public void FillTopDesigns(List<DesignInfo> designs)
    {
        for (int i = 0; i < selectedTopDesigns.Length; i++)
        {
            BrowserItemClick item = selectedTopDesigns[i];
            if (item == null)
            {
                continue;
            }
            item.galleryIndex = i;
            // Filled cells start with their loading indicator on; RefreshDesignInfo turns it off
            // again when there is no thumbnail URL.
            item.Clear(i < designs.Count);
            if (i < designs.Count)
            {
                item.SetDesignInfo(designs[i]);
                item.RefreshDesignInfo(false);
                // A cached thumbnail shows at once; otherwise it is downloaded and sent to the
                // cell later.
                if (designs[i].GetThumbnailSnapshot() != null) item.OnImageReceived();
                else if (designs[i].thumbnailUrl != string.Empty) StartCoroutine(SocialManager.Instance.GetCoverPicture(designs[i], true, true, item.gameObject, string.Empty, i));
            }
        }
    }

    public void UpdateSelectedChallenge()
    {
        UpdateSelected();
    }

    public void HideSelectedChallenge()
    {
        HideSelected();
    }

    public void PlaySelectedChallenge()
    {
        if (selected != null)
        {
            StartCustomChallenge(selected);
        }
    }

    // Opens the editor on the user's design for the challenge, or a copy of its template, or a
    // new design in its module.
    public void StartCustomChallenge(Challenge challenge, bool hasDesign = false)
    {
        // The active challenge is set before the editor opens.
        ChallengeManager.Instance.activeChallenge = challenge;
        ChallengeManager.Instance.cameThroughChallenge = true;
        ChallengeManager.Instance.HideChallengeScreen();
        Close();
        DesignInfo userDesign = DesignManager.Instance.GetDesign(challenge.UserDesignUID);
        DesignInfo template = DesignManager.Instance.GetDesign(challenge.templateDesignUID);
        GameObject receiver = HandleSocialEvents.Instance.gameObject;
        // The user's design is reopened unless the challenge is complete and hasDesign is false;
        // then the template is customised instead, or with no template a new design starts in the
        // challenge's module.
        if (userDesign != null && (hasDesign || challenge.Status != "complete"))
        {
            DesignManager.Instance.selectedDesign = userDesign;
            DesignManager.Instance.StartGoToEditor("Edit", receiver, true);
        }
        else if (template != null)
        {
            DesignManager.Instance.selectedDesign = template;
            DesignManager.Instance.StartGoToEditor("Customise", receiver, true);
        }
        else
        {
            DesignManager.Instance.selectedDesign = null;
            DesignManager.Instance.StartGoToEditor("Create", receiver, true, challenge.module);
        }
    }

    public void SetVisibleScopes(EnuPolicyScope viewingPolicy)
    {
        if (scopeButtonPopup == null)
        {
            return;
        }
        // A user has a class with a class code or any Google classes.
        bool hasClass = UserSettings.Instance.codeID != 0 || SocialManager.Instance.googleClasses.Count > 0;
        // Worldwide shows without a class or when the policy allows all schools or the world;
        // school shows for any class policy other than Class.
        bool world = !hasClass || viewingPolicy == EnuPolicyScope.AllSchools || viewingPolicy == EnuPolicyScope.Worldwide;
        bool school = hasClass && viewingPolicy != EnuPolicyScope.Class;
        scopeButtonPopup.SetActiveState("world", world);
        scopeButtonPopup.SetActiveState("school", school);
        scopeButtonPopup.SetActiveState("class", hasClass);
        // Selects the widest visible scope: with a class and policy Class only class is left, and
        // without a class it is world.
        scope = world ? "world" : school ? "school" : "class";
        scopeButtonPopup.SetSelectedByTitle(scope);
    }
}
