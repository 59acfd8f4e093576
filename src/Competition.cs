/*
 * Keeps the current competition parsed from a reply dictionary, along with the flags that say what
 * the user is doing with it: browsing entries, making a new entry, or viewing the hall of fame.
 * DisplayCompetitionZone fills the zone from currentCompetitionDetails, and a null value there
 * counts as no competition running. ShowEntries, CreateNewEntry and EditMyEntry hand control to
 * DesignManager's gallery or editor. HandleReplies takes this object's server replies and passes
 * any type it does not handle to HandleSocialEvents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ReplyData;

/// <summary>
/// The design competition: the current one (from the login reply), the user's entry in it, the
/// zone that shows it with its entries or the hall of fame, and which designs may be edited.
/// </summary>
public class Competition : MonoBehaviour
{
    /// <summary>
    /// The user's entry, as the design's globalUID.
    /// </summary>
    public class Submission
    {
        public string design_id = string.Empty;
    }

    public class CompetitionDetails
    {
        public int id;
        public string title = string.Empty;
        public string description = string.Empty;
        public DateTime endDate;
        public Submission userSubmission;
    }

    public static Competition Instance;

    public CompetitionDetails currentCompetitionDetails;
    public int forcedCompetitionId = -1;
    public bool browsingCompetitionEntries;
    public bool creatingNewEntry;
    public bool inHallOfFame;
    public bool justSubmitEntry;
    public GameObject zonePanel;
    public GameObject noCompetitionObject;
    public GameObject descriptionPanel;
    public UILabel titleLabel;
    public UILabel descriptionLabel;
    public UILabel endDateLabel;
    public UILabel entryDescriptionLabel;
    public GameObject enterButton;
    public GameObject myEntryButton;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        foreach (GameObject panel in new[] { zonePanel, descriptionPanel })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    public void SetCompetitionFromArray(Dictionary<string, object> data)
    {
        int id;
        // A reply without a parsable id leaves no competition, which the zone shows as none
        // running.
        if (!int.TryParse(Text(data, "id"), out id))
        {
            currentCompetitionDetails = null;
            return;
        }
        CompetitionDetails details = new CompetitionDetails { id = id, title = Text(data, "title"), description = Text(data, "description") };
        // A bad or missing end_date leaves endDate at DateTime.MinValue, which is in the past, so
        // the zone shows no end date.
        DateTime.TryParse(Text(data, "end_date"), out details.endDate);
        // Empty user_submission text leaves userSubmission null, meaning the user has no entry
        // yet.
        if (Text(data, "user_submission") != string.Empty)
        {
            details.userSubmission = new Submission { design_id = Text(data, "user_submission") };
        }
        currentCompetitionDetails = details;
    }

    public void ClearCurrentCompetition()
    {
        currentCompetitionDetails = null;
        browsingCompetitionEntries = false;
        creatingNewEntry = false;
        inHallOfFame = false;
    }

    // Shows or hides the zone; when shown it describes the current competition and, unless
    // silent, shows its entries (or the hall of fame) in the gallery.
    public void DisplayCompetitionZone(bool show, bool hallOfFame = false, bool silent = false, bool fromEditor = false)
    {
        zonePanel.SetActive(show);
        if (!show)
        {
            browsingCompetitionEntries = false;
            return;
        }
        // Showing the zone switches DesignManager to the competition module, even when no
        // competition is running.
        DesignManager.Instance.currentModule = EnuDesignType.Competition;
        bool running = currentCompetitionDetails != null;
        if (noCompetitionObject != null) noCompetitionObject.SetActive(!running);
        if (titleLabel != null) titleLabel.text = running ? currentCompetitionDetails.title : string.Empty;
        if (descriptionLabel != null) descriptionLabel.text = running ? currentCompetitionDetails.description : string.Empty;
        // The relative end time appears only while the end date is still in the future.
        if (endDateLabel != null) endDateLabel.text = running && currentCompetitionDetails.endDate > DateTime.Now ? DesignManager.Instance.GetRelativeTimespan(currentCompetitionDetails.endDate, true) : string.Empty;
        bool hasEntry = running && currentCompetitionDetails.userSubmission != null;
        // Exactly one of the two buttons shows while a competition runs: enter when there is no
        // entry yet, my entry when there is one. With no competition, both are hidden.
        if (enterButton != null) enterButton.SetActive(running && !hasEntry);
        if (myEntryButton != null) myEntryButton.SetActive(hasEntry);
        // Silent calls fill the panel only. With no competition and no hall of fame request
        // nothing more happens; a hall of fame request with no competition sets inHallOfFame and
        // still opens the gallery.
        if (!silent && (running || hallOfFame))
        {
            inHallOfFame = hallOfFame || !running;
            ShowEntries();
        }
    }

    public void ShowEntries()
    {
        browsingCompetitionEntries = true;
        zonePanel.SetActive(false);
        // inHallOfFame picks which gallery button DesignManager switches to, and it is also passed
        // on.
        DesignManager.Instance.ChangeGallery(inHallOfFame ? DesignManager.Instance.buttonHallOfFame : DesignManager.Instance.buttonGallery, true, inHallOfFame);
    }

    // A new entry starts as a new design; the saved design becomes the entry (SetDesignAsMyEntry).
    public void CreateNewEntry()
    {
        // With no competition there is nothing to enter, so the call does nothing.
        if (currentCompetitionDetails == null)
        {
            return;
        }
        // This flag lets CanEditSelectedDesign allow the new design until a submit reply clears
        // it.
        creatingNewEntry = true;
        zonePanel.SetActive(false);
        // The editor is entered with no design selected, as a Shaper design.
        DesignManager.Instance.selectedDesign = null;
        DesignManager.Instance.StartGoToEditor("Create", HandleSocialEvents.Instance.gameObject, false, EnuDesignType.Shaper);
    }

    public void EditMyEntry()
    {
        // The entry must already be known to DesignManager.GetDesign; otherwise the call does
        // nothing.
        DesignInfo entry = currentCompetitionDetails != null && currentCompetitionDetails.userSubmission != null ? DesignManager.Instance.GetDesign(currentCompetitionDetails.userSubmission.design_id) : null;
        if (entry != null)
        {
            zonePanel.SetActive(false);
            DesignManager.Instance.selectedDesign = entry;
            DesignManager.Instance.StartGoToEditor("Edit", HandleSocialEvents.Instance.gameObject);
        }
    }

    public void SetDesignAsMyEntry(DesignInfo design)
    {
        if (currentCompetitionDetails != null)
        {
            // Only the local record changes; any earlier entry is replaced.
            currentCompetitionDetails.userSubmission = new Submission { design_id = design.globalUID };
        }
    }

    // Only the user's own designs (or a new entry) may be edited in the competition module.
    public bool CanEditSelectedDesign()
    {
        // The design in ShapeManager comes first; when there is none, the selected design is used.
        DesignInfo design = ShapeManager.Instance != null && ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign() : DesignManager.Instance.selectedDesign;
        // Also true when there is no design at all. A design with authorID 12 is editable only
        // when m_nUserID is 12.
        return creatingNewEntry || design == null || design.authorID == SocialManager.Instance.m_nUserID;
    }

    public void SetCompetitionDescriptionPanelState(bool visible, EnuDesignType designType)
    {
        if (descriptionPanel == null)
        {
            return;
        }
        // The panel is shown or hidden even when there is no label or design to fill.
        descriptionPanel.SetActive(visible);
        DesignInfo design = ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null;
        if (visible && entryDescriptionLabel != null && design != null)
        {
            // The stored description shows at once. The server's version, asked for with this
            // object as the receiver, replaces it in HandleReplies only if it is not empty.
            entryDescriptionLabel.text = design.description;
            if (currentCompetitionDetails != null && SocialManager.Instance.m_bIsConnectedToInternet)
            {
                SocialManager.Instance.FetchCompetitionEntryDescription(currentCompetitionDetails.id, design.globalUID, gameObject);
            }
        }
    }

    public bool IsWaitingForDesign(string designUID)
    {
        // True only while browsing entries and the selected design has that globalUID.
        return browsingCompetitionEntries && DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == designUID;
    }

    // An entry's data has arrived: it opens in the editor (for viewing unless it is the user's).
    public void PreviewDesignReply(DesignInfo design)
    {
        // The design is added to DesignManager only if it is not already known.
        if (DesignManager.Instance.GetDesign(design.globalUID) == null)
        {
            DesignManager.Instance.AddPreviewedDesign(design, false);
        }
        // The load uses this object as its receiver, and its result is handed to
        // FinishGoingToEditor.
        DesignManager.Instance.FinishGoingToEditor(ShapeManager.Instance.LoadDesign(design, gameObject, null, design.designType, false));
    }

    public void RemoveDesignFromCompetition(string designUID)
    {
        // Only the user's current entry is cleared; any other uid leaves it as it is.
        if (currentCompetitionDetails != null && currentCompetitionDetails.userSubmission != null && currentCompetitionDetails.userSubmission.design_id == designUID)
        {
            currentCompetitionDetails.userSubmission = null;
        }
    }

    void HandleReplies(Dictionary<string, object> aData)
    {
        // A reply without request_type matches nothing below and is passed on.
        string requestType = aData.ContainsKey("request_type") ? (string)aData["request_type"] : string.Empty;
        // aData must hold result as a boxed int; any non-zero value counts as success.
        bool ok = (int)aData["result"] != 0;
        if (requestType == "SubmitDesignToCompetition")
        {
            // The loading indicator and justSubmitEntry are reset whether or not the submission
            // succeeded.
            DesignManager.Instance.HideLoadingIndicator();
            if (ok && currentCompetitionDetails != null)
            {
                // On success the reply's design_id becomes the entry, and the new-entry flag is
                // cleared.
                currentCompetitionDetails.userSubmission = new Submission { design_id = Text(aData, "design_id") };
                creatingNewEntry = false;
            }
            justSubmitEntry = false;
        }
        else if (requestType == "FetchCompetitionEntryDescription")
        {
            // An empty or failed reply keeps the stored description.
            if (ok && entryDescriptionLabel != null && Text(aData, "description") != string.Empty)
            {
                entryDescriptionLabel.text = Text(aData, "description");
            }
        }
        else if (HandleSocialEvents.Instance != null)
        {
            // Every other reply goes to HandleSocialEvents' own HandleReplies.
            HandleSocialEvents.Instance.SendMessage("HandleReplies", aData);
        }
    }
}
