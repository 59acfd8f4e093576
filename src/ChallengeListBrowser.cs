/*
 * A subclass supplies Type, and the scope, sort and status fields plus the typed words form each
 * request. Search sends that request to SocialManager with HandleSocialEvents' object as the reply
 * target. A page of replies comes back through AddSearchResults at its offset, and ShowResults
 * then rebuilds the grid from the whole results list. Any change of scope, sort or status clears
 * results and searches again from offset 0. OpenById selects a cached result at once, or stores
 * the id and asks the server. SelectIfWaiting then accepts only a challenge with that stored id.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the user-made challenge and game browsers share: the server search (scope, sort, status
/// and words), its paged results, the favourite users, the selected item and opening one by id.
/// </summary>
public abstract class ChallengeListBrowser : MonoBehaviour
{
    public GameObject browserPanel;
    public GameObject selectedPanel;
    public UIGrid resultsGrid;
    public ChallengeBrowseObject resultTemplate;
    public UIInput searchInput;
    public ButtonPopup scopeButtonPopup;
    public UIGrid favouriteUsersGrid;
    public UILabel favouriteUserTemplate;
    public UILabel selectedTitleLabel;
    public UILabel selectedDescriptionLabel;
    public UILabel selectedRatingLabel;
    /// <summary>
    /// Sent as the page size of every search request.
    /// </summary>
    public int searchLimit = 12;
    public bool isSearchRequestRunning;
    public List<Challenge> results = new List<Challenge>();
    public List<FavouriteUser> favouriteUsers = new List<FavouriteUser>();
    protected Challenge selected;
    /// <summary>
    /// ResetScopes restores these defaults. Only the "mine" scope makes Search send the user's own
    /// id as a filter.
    /// </summary>
    protected string scope = "world", sort = "hot", status = "ready";
    /// <summary>
    /// -1 means no challenge is awaited. OpenById sets it, and SelectIfWaiting clears it on a
    /// match.
    /// </summary>
    int _waitingForId = -1;

    /// <summary>
    /// Each search sends this type, and it leads the options string.
    /// </summary>
    protected abstract Challenge.ChallengeType Type { get; }

    public void Open()
    {
        browserPanel.SetActive(true);
        SearchWithCurrentSettings();
    }

    public void Close()
    {
        browserPanel.SetActive(false);
        HideSelected();
    }

    public string GetCurrentSearchOptions()
    {
        // With Type custom, the default settings and "cats" typed, this gives "custom world hot
        // ready cats". With the box empty, the outer Trim removes the trailing space.
        return (Type + " " + scope + " " + sort + " " + status + " " + (searchInput != null ? searchInput.value.Trim() : string.Empty)).Trim();
    }

    public void SearchWithCurrentSettings()
    {
        // Results are cleared before searching at offset 0, so a new query's page is not mixed
        // with the previous query's entries.
        results.Clear();
        Search(0);
    }

    public void OnScopeButtonClicked(string newScope) { scope = newScope; SearchWithCurrentSettings(); }
    public void OnSortButtonClicked(string newSort) { sort = newSort; SearchWithCurrentSettings(); }
    public void OnStatusButtonClicked(string newStatus) { status = newStatus; SearchWithCurrentSettings(); }

    public void Search(int offset)
    {
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // Offline, only the results already held are redrawn. After SearchWithCurrentSettings
            // that is an empty grid.
            ShowResults();
            return;
        }
        isSearchRequestRunning = true;
        string words = searchInput != null ? searchInput.value.Trim() : string.Empty;
        // The user-id argument is the local user only for the "mine" scope and -1 otherwise.
        SocialManager.Instance.SearchCustomChallenges(words, scope == "mine" ? SocialManager.Instance.m_nUserID : -1, searchLimit, Type, offset, sort, scope, status, false, GetCurrentSearchOptions(), HandleSocialEvents.Instance.gameObject);
    }

    // Results of the search at offset; a full page asks for the next.
    public void AddSearchResults(List<Challenge> found, int offset)
    {
        // Pads with nulls up to offset, so a page that arrives before earlier ones still lands at
        // its own indices. With 12 held and offset 24, nulls fill slots 12 to 23.
        while (results.Count < offset)
        {
            results.Add(null);
        }
        for (int i = 0; i < found.Count; i++)
        {
            // Slots already held are overwritten and the rest are appended, so a page received
            // twice replaces its entries instead of duplicating them.
            if (offset + i < results.Count) results[offset + i] = found[i]; else results.Add(found[i]);
        }
        ShowResults();
    }

    void ShowResults()
    {
        // Without a grid or template nothing is drawn, but results stay filled.
        if (resultsGrid == null || resultTemplate == null)
        {
            return;
        }
        // Every cell is destroyed and the grid rebuilt from results on each call.
        foreach (Transform child in resultsGrid.GetChildList())
        {
            Destroy(child.gameObject);
        }
        for (int i = 0; i < results.Count; i++)
        {
            // Null padding slots get no cell, but each drawn cell still receives its real index i
            // in results.
            if (results[i] != null)
            {
                GameObject cell = NGUITools.AddChild(resultsGrid.gameObject, resultTemplate.gameObject);
                cell.SetActive(true);
                cell.GetComponent<ChallengeBrowseObject>().browser = this;
                cell.GetComponent<ChallengeBrowseObject>().SetChallenge(results[i], i);
            }
        }
        resultsGrid.Reposition();
    }

    public void ResetScopes()
    {
        scope = "world";
        sort = "hot";
        status = "ready";
        results.Clear();
        // Only the popup's shown choice is reset here. Results are cleared with no redraw or new
        // search.
        if (scopeButtonPopup != null) scopeButtonPopup.SetSelectedByTitle(scope);
    }

    public void AddFavouriteUsers(List<FavouriteUser> users)
    {
        // Replaces the list and the labels instead of appending to them.
        ClearFavouriteUsers();
        favouriteUsers.AddRange(users);
        if (favouriteUsersGrid == null || favouriteUserTemplate == null)
        {
            return;
        }
        foreach (FavouriteUser user in users)
        {
            GameObject cell = NGUITools.AddChild(favouriteUsersGrid.gameObject, favouriteUserTemplate.gameObject);
            cell.SetActive(true);
            // Each label's object is named with the user's id.
            cell.name = user.id.ToString();
            cell.GetComponent<UILabel>().text = user.username;
        }
        favouriteUsersGrid.Reposition();
    }

    public void ClearFavouriteUsers()
    {
        favouriteUsers.Clear();
        if (favouriteUsersGrid != null)
        {
            foreach (Transform child in favouriteUsersGrid.GetChildList())
            {
                Destroy(child.gameObject);
            }
        }
    }

    public virtual void SelectChallenge(Challenge challenge)
    {
        selected = challenge;
        selectedPanel.SetActive(true);
        UpdateSelected();
    }

    protected void UpdateSelected()
    {
        if (selected == null)
        {
            return;
        }
        if (selectedTitleLabel != null) selectedTitleLabel.text = selected.title;
        if (selectedDescriptionLabel != null) selectedDescriptionLabel.text = selected.description;
        // Shows completions and the average rating. With completes 5, rateSum 9 and rateCount 2
        // this gives "5 / 4.5". With rateCount 0 it gives "5 / -". The float cast keeps the
        // division from truncating.
        if (selectedRatingLabel != null) selectedRatingLabel.text = selected.completes + " / " + (selected.rateCount > 0 ? (selected.rateSum / (float)selected.rateCount).ToString("0.0") : "-");
    }

    public void HideSelected()
    {
        selected = null;
        if (selectedPanel != null) selectedPanel.SetActive(false);
    }

    // The reply to GetCustomChallenge reaches SelectIfWaiting.
    public void OpenById(int challengeId)
    {
        // Null padding entries are skipped while searching the cached results.
        Challenge known = results.Find(c => c != null && c.id == challengeId);
        if (known != null)
        {
            SelectChallenge(known);
            return;
        }
        // The id is stored before the request so that the reply can be matched. The panel opens
        // while the reply is pending.
        _waitingForId = challengeId;
        browserPanel.SetActive(true);
        SocialManager.Instance.GetCustomChallenge(challengeId, HandleSocialEvents.Instance.gameObject);
    }

    protected void SelectIfWaiting(Challenge challenge)
    {
        // A reply for any other id is ignored. Resetting to -1 stops a later reply with the same
        // id from reselecting it.
        if (challenge != null && challenge.id == _waitingForId)
        {
            _waitingForId = -1;
            SelectChallenge(challenge);
        }
    }
}
