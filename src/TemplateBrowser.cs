/*
 * Shows template designs in a recycled, scrolling grid that is filled page by page from server
 * searches. The scope, sort and status buttons, or a forced refresh, call SearchTemplates, which
 * clears the cached results when any criterion or the current module changes and then requests a
 * page through SocialManager. AddSearchResults merges each returned page into _searchedTemplates
 * by gallery index and, when the page overlaps the visible window, starts ShowTemplates to fill
 * the matching grid items and fetch missing thumbnails. As the grid recycles items, ObjectWrapped
 * gives each one its gallery index, fills it from the cache, shifts the visible window and asks
 * for the next page at page boundaries. SetEndOfBrowser hides surplus items and limits scrolling
 * once a short page reveals the total.
 */
using System.Collections;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine;

public class TemplateBrowser : MonoBehaviour
{
    public static TemplateBrowser Instance;
 
    public GameObject browserPanel;
    public ButtonPopup scopeButtonPopup;
    public ButtonPopup sortButtonPopup;
    public ButtonPopup statusButtonPopup;
    public UIWrapContent wrapContent;
    public GameObject gridPanel;
    public UIInput searchInput;

    [HideInInspector]
    public bool isSearchRequestRunning;
    [HideInInspector]
    public float[] scopelocalXPositions;
    
    public bool editingTemplateDesign;

    /// <summary>
    /// Gallery index most recently computed in ObjectWrapped; ShowTemplates also passes this field,
    /// not its own loop index, to GetCoverPicture.
    /// </summary>
    private int _childIndex;
    private BrowserItemClick[] _browseObjects;
    private IEnumerator[] _browseObjectIEnumerators;
    /// <summary>
    /// While true, ObjectWrapped assigns indices but neither fills items from the cache nor
    /// requests pages.
    /// </summary>
    private bool _currentlyResettingBrowser;
    /// <summary>
    /// First and last gallery indices of the visible window; they start at 0 and 12 and move by one
    /// row at page boundaries.
    /// </summary>
    private int _currentStartIndex;
    private int _globalMissedChallengesCount;
    /// <summary>
    /// Number of recycled grid items. A returned page shorter than this marks the end of the
    /// results, and ObjectWrapped only shifts the window or requests pages at indices that are
    /// multiples of it.
    /// </summary>
    private int _searchLimit;
    private string _selectedScope = "world";
    private string _selectedSort = "hot";
    private string _selectedStatus = "ready";
    /// <summary>
    /// Results indexed by gallery index. Index 0 holds the template design added by ClearTemplates,
    /// and null entries fill the gaps when a later page lands first.
    /// </summary>
    private List<DesignInfo> _searchedTemplates = new List<DesignInfo>();
    private int _currentEndIndex = 12;
    /// <summary>
    /// Stays at -1 while the total is unknown; SetEndOfBrowser sets it once a short page reveals
    /// the total.
    /// </summary>
    private int _completeItemCount = -1;
    private List<IEnumerator> _showTemplatesIEnumerators = new List<IEnumerator>();
    /// <summary>
    /// Holds the module-dependent query string chosen in SearchTemplates, not the search box text.
    /// </summary>
    private string _previousSearchInput = string.Empty;

    void Awake()
    {
        Instance = this;
        // Page size follows the number of recycled children placed under the wrap content.
        _searchLimit = wrapContent.transform.childCount;
        // ObjectWrapped runs whenever the wrap content places a recycled item.
        wrapContent.onInitializeItem += ObjectWrapped;
    }

    public void OnSortButtonClicked(string sort)
    {
        // Only a changed value searches; SearchTemplates then sees a differing criterion, clears
        // the cache and starts again from offset 0.
        if (sort != _selectedSort)
        {
            SearchTemplates(_selectedScope, sort, _selectedStatus, 0);	
        }
    }

    public void OnScopeButtonClicked(string scope)
    {
        if (scope != _selectedScope)
        {
            SearchTemplates(scope, _selectedSort, _selectedStatus, 0);
        }
    }

    public void OnStatusButtonClicked(string status)
    {
        if (status != _selectedStatus)
        {
            SearchTemplates(_selectedScope, _selectedSort, status, 0);
        }
    }

    public string GetCurrentSearchOptions()
    {
        // Trim drops the trailing space before any search has set the query string, giving for
        // example "world hot ready".
        return (_selectedScope + " " + _selectedSort + " " + _selectedStatus + " " + _previousSearchInput).Trim();
    }

    public void SearchWithCurrentSettings()
    {
        // forceNewSearch clears the cache and resets the window even though no criterion changed.
        SearchTemplates(_selectedScope, _selectedSort, _selectedStatus, 0, true);
    }
     
    public void ToggleMyChallenges()
    {
        SearchWithCurrentSettings();
    }
 
    /// <summary>
    /// Merges a returned page into _searchedTemplates by gallery index and shows it if it overlaps
    /// the visible window. The target index is startIndex plus the position in the combined list,
    /// and that position counts the cached entries prepended to it. For example, with cache [T],
    /// startIndex 0 and page [A,B]: T is already present, so A goes to index 1 and B to index 2.
    /// The caller's list is modified in place.
    /// </summary>
    public void AddSearchResults(List<DesignInfo> searchResults, int startIndex)
    {
        // get the last item in the list before our new search results
        var before = _searchedTemplates.Count;

        // insert our old results at the start (in case new results are returned before)
        searchResults.InsertRange(0, _searchedTemplates);
 
        // go through our search results
        var cnt = 0;
        foreach (var item in searchResults)
        {
            // ListContains skips null gap entries in _searchedTemplates.
            if (!ListContains(_searchedTemplates, item))
            {
                int indexToInsertAt = startIndex + cnt;
                // Overwrites a slot that already exists, such as a null gap left earlier.
                if (_searchedTemplates.Count > indexToInsertAt)
                {
                    _searchedTemplates[indexToInsertAt] = item;
                }
                else
                {
                    if (_searchedTemplates.Count < indexToInsertAt)
                    {
                        // Pads with startIndex minus Count nulls before appending; with Count 5
                        // and startIndex 9, four nulls are added and the item lands at index 9.
                        var nullidcount = startIndex - _searchedTemplates.Count;

                        for (int i = 0; i < nullidcount; i++)
                        {
                            _searchedTemplates.Add(null);
                        }
                    }
                    _searchedTemplates.Add(item);
                    
                }

                // before ends as the original cached count plus the entries added here, and serves
                // as the data extent in the visibility test.
                before++;
            }
            cnt++;
        }
        // if we are outside out visible range - don't update
        if ((startIndex + before) < _currentStartIndex || startIndex > _currentEndIndex)
        {
            // Returns when startIndex plus before lies before the window start or startIndex lies
            // past its end. The entries stay cached, and ObjectWrapped fills them when they scroll
            // into view.
            return;
        }

        // The combined list is shown from startIndex, so entry n goes to gallery index startIndex
        // + n.
        StartShowTemplates(searchResults, startIndex);
    }

    public void NoResults()
    {
        // Hides every recycled item and leaves the cache untouched.
        foreach (Transform child in wrapContent.transform)
        {            
            child.gameObject.SetActive(false);
        }
    }
 
    public void ResetScopes()
    {
        ResetScopes("world", "hot", "ready");
    }
 
    /// <summary>
    /// Updates the three popups and the stored criteria without searching, so a later
    /// SearchTemplates with these same values does not restart on their account.
    /// </summary>
    public void ResetScopes(string scope, string sort, string status)
    {
        scopeButtonPopup.SetSelectedByTitle(scope);
        sortButtonPopup.SetSelectedByTitle(sort);
        statusButtonPopup.SetSelectedByTitle(status);
 
        _selectedScope = scope;
        _selectedSort = sort;
        _selectedStatus = status;
    }
 
    public void SetVisibleScopes(EnuPolicyScope viewingPolicy)
    {
        // Without a code and with no Google classes, only the world scope is offered, whatever the
        // policy.
        if (UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count == 0)
        {
            scopeButtonPopup.SetActiveState("world", true);
            scopeButtonPopup.SetActiveState("school", false);
            scopeButtonPopup.SetActiveState("class", false);
            scopeButtonPopup.SetSelectedByTitle("world");
        }
        else if (viewingPolicy == EnuPolicyScope.Class)
        {
            // Class policy offers only class, school policy offers school and class, and
            // all-schools or worldwide offer all three. Any other policy leaves the buttons as
            // they were.
            scopeButtonPopup.SetActiveState("world", false);
            scopeButtonPopup.SetActiveState("school", false);
            scopeButtonPopup.SetActiveState("class", true);
            scopeButtonPopup.SetSelectedByTitle("class");
        }
        else if (viewingPolicy == EnuPolicyScope.School)
        {
            scopeButtonPopup.SetActiveState("world", false);
            scopeButtonPopup.SetActiveState("school", true);
            scopeButtonPopup.SetActiveState("class", true);
            scopeButtonPopup.SetSelectedByTitle("school");
        }
        else if (viewingPolicy == EnuPolicyScope.AllSchools || viewingPolicy == EnuPolicyScope.Worldwide)
        {
            scopeButtonPopup.SetActiveState("world", true);
            scopeButtonPopup.SetActiveState("school", true);
            scopeButtonPopup.SetActiveState("class", true);
            scopeButtonPopup.SetSelectedByTitle("world");
        }
    }
 
    public void StartShowTemplates(List<DesignInfo> designList, int startIndex = 0)
    {
        // The enumerator is kept in _showTemplatesIEnumerators as well as started.
        var ienum = ShowTemplates(designList, startIndex);
        StartCoroutine(ienum);
        _showTemplatesIEnumerators.Add(ienum);
    }
 
    //update contents of active (in-view) grid
    //set widget textures
    //load widget textures if we don't have a cached version
    public IEnumerator ShowTemplates(List<DesignInfo> designList, int startIndex = 0)
    {
        Debug.Log("ShowTemplates designList.Count " + designList.Count + " startIndex " + startIndex);

        // Image-maker mode skips all item layout and only reports whether anything exists.
        if (!SocialManager.Instance.isImageMaker)
        {
            // fewer results than a page means we reached the end of the browser
            if ((startIndex != 0 && designList.Count < _searchLimit) || (startIndex == 0 && designList.Count < _searchLimit))
            {
                // Both halves of the test reduce to a page shorter than _searchLimit; the end is
                // then fixed at the current cache size.
                SetEndOfBrowser(_searchedTemplates.Count);
            }
 
            // Waits one frame before touching the items.
            yield return null;
 
            if (designList.Count > 0)
            {
                for (var cnt = 0; cnt<designList.Count; cnt++)
                {
                    var item = designList[cnt];
                    // Only an item whose galleryIndex currently equals the target is updated.
                    // Targets out of view and null entries are skipped here and filled later by
                    // ObjectWrapped.
                    var browserItem = GetBrowserItemByIndex(startIndex + cnt);

                    if (browserItem == null)
                    {
                        continue;
                    }

                    if (item == null)
                    {
                        continue;
                    }
                    browserItem.gameObject.SetActive(true);
                    browserItem.SetDesignInfo(item);
                    browserItem.RefreshDesignInfo(false);

                    var cover = item.GetThumbnailSnapshot();
                    // A cached thumbnail is shown at once; otherwise a download starts only when a
                    // thumbnail URL exists and SocialManager reports an internet connection.
                    if (cover != null)
                    {
                        browserItem.OnImageReceived();
                    }
                    else if (item.GetThumbnailSnapshot() == null && 
                        item.thumbnailUrl != string.Empty && 
                        SocialManager.IsConnectedToInternet)
                    {

                        StartCoroutine(
                            SocialManager.Instance.GetCoverPicture(item, true, true, browserItem.gameObject, string.Empty, _childIndex)
                            );
                    }
                }
 
                //hide the unused items in the last row
                if (designList.Count < wrapContent.columnCount)
                {
                    // Fewer entries than one row hides the rest of that row; two entries in three
                    // columns from startIndex 0 hide the item at index 2.
                    for (var cnt = 0; cnt < wrapContent.columnCount - designList.Count; cnt++)
                    {
                        var browserItem = GetBrowserItemByIndex(startIndex + designList.Count + cnt);
                        if (browserItem == null)
                            continue;

                        browserItem.gameObject.SetActive(false);
                    }
                }
            }
            
            if (startIndex == 0)
            {
                gridPanel.GetComponent<UIScrollView>().ResetPosition();
                gridPanel.GetComponent<UIScrollView>().ResetPosition();
            }
        }

        // Reports whether anything is showing: either entries were passed or this is a later page.
        FinishChangingTheBrowser(designList.Count > 0 || startIndex > 0);

        yield return null;
    }
    
    private IEnumerator SetBrowseObjectDesignImage(ChallengeBrowseObject browseObject, Challenge challenge)
    {
        // Uses the design's loaded thumbnail when there is one. Otherwise it fetches the URL,
        // takes the texture from SocialManager's request cache and removes it there. An empty URL
        // or a missing texture shows the no-image object instead.
        if (challenge.topDesignThumbUrl != string.Empty)
        {
            var design = DesignManager.Instance.GetDesign(challenge.UserDesignUID);
            if (design != null && design.snapshotThumbnail != null)
            {
                browseObject.designTex.mainTexture = design.snapshotThumbnail;
                browseObject.designLoading.SetActive(false);
            }
            else
            {
                browseObject.designLoading.SetActive(true);
                var location = challenge.topDesignThumbUrl;

                yield return SocialManager.Instance.LoadTexturePerformQuery(location, string.Empty, 2, false, string.Empty);
                Texture2D tex;
                SocialManager.Instance.m_dRequestedTextures.TryGetValue(location, out tex);
                SocialManager.Instance.m_dRequestedTextures.Remove(location);
                if (tex != null)
                {
                    browseObject.designTex.mainTexture = tex;
                    browseObject.designLoading.SetActive(false);
                }
                else
                {
                    browseObject.designLoading.SetActive(false);
                    browseObject.noDesignImageObject.SetActive(true);
                }
            }
        }
        else
        {
            browseObject.designLoading.SetActive(false);
            browseObject.noDesignImageObject.SetActive(true);
        }

    }
 
 
    private void FinishChangingTheBrowser(bool browserItemsExist)
    {
    }
 
 
    public BrowserItemClick GetBrowserItemByIndex(int index)
    {
        // Scans the recycled children linearly, and every child must carry a BrowserItemClick.
        // Returns null when no item currently shows that index.
        foreach (Transform child in wrapContent.transform)
        {
            if (child.GetComponent<BrowserItemClick>().galleryIndex == index)
            {
                return child.GetComponent<BrowserItemClick>();
            }
        }
 
        return null;
    }

 
 
    /// <summary>
    /// detect the end of the grid - and if so, update wrapcontent param 
    /// so we do not not call UpdateWrap when we are over the end
    /// </summary>
    /// <param name="totalItems"></param>
    private void SetEndOfBrowser(int totalItems)
    {
        // A repeated call with the same total does nothing.
        if (totalItems == _completeItemCount)
        {
            return;
        }

        // Integer division gives the last row index, with a floor of 1: three columns and 7 items
        // give 2, while 2 items give 0, which is raised to 1.
        var biggestpossibleslotindexraw = totalItems / wrapContent.columnCount;
        var biggestpossibleslotindex = biggestpossibleslotindexraw;
        

        //if we have only 0 or 1 items, we still want a slot available
        if (biggestpossibleslotindex <= 0)
        { 
            biggestpossibleslotindex = 1;
        }
        wrapContent.maxIndex = biggestpossibleslotindex;
        _completeItemCount = totalItems;

        // The window end measured in rows; an end of 12 with three columns gives 4.
        var _maxPossibleEndRowIndex = _currentEndIndex / wrapContent.columnCount;
        // When the window reaches past the last row (for example 4 against 2), momentum is stopped
        // and the scroll bound is pulled in. Items at or past the total are hidden in both
        // branches.
        if (_maxPossibleEndRowIndex > biggestpossibleslotindex)
        {
            //case where we can scroll past

            var scrollpercentage = (float)biggestpossibleslotindex / _maxPossibleEndRowIndex;
            gridPanel.GetComponent<UIScrollView>().currentMomentum = Vector3.zero;

            foreach (Transform child in wrapContent.transform)
            {
                var btn = child.GetComponent<BrowserItemClick>();

                if (btn.galleryIndex >= totalItems)
                {
                    child.gameObject.SetActive(false);
                }
            }
            // The lower content bound comes from the last row index and the item height;
            // scrollpercentage is only logged.
            wrapContent.minContent.y = (-biggestpossibleslotindex * wrapContent.itemSize)+620;
            Debug.Log("SetEndOfBrowser: _currentEndIndex: "+ _currentEndIndex+ " totalTemplates " + totalItems + " setting scroll value to " + scrollpercentage + " and wrapcontent.mincontent to " + (-biggestpossibleslotindex * wrapContent.itemSize));
        }
        else
        {
            foreach (Transform child in wrapContent.transform)
            {
                // Here each child uses BrowserItemClick, as in the branch above.
                var btn = child.GetComponent<BrowserItemClick>();
                if (btn.galleryIndex >= totalItems)
                {
                    child.gameObject.SetActive(false);
                }
            }
        }
    }
 
    /// <summary>
    /// UIWrapContent.OnInitializeItem
    /// 
    /// index is the index of the row/col which moves up for every new row we scroll down and a correspinfing
    /// down for every row we scroll up 
    /// --> eventually it becomes negative
    /// The real algorithm is in SearchTemplates and ShowTemplates, we just get here if a frame is initialised
    /// sometimes when resetting the scene
    /// </summary>
    /// <param name="designObject"></param>
    /// <param name="index"></param>
    /// <param name="realIndex"></param>
    private void ObjectWrapped(GameObject designObject, int index, int realIndex, bool changingGallery)
    {
        if (designObject == null || wrapContent == null)
        {
            Debug.Log("ObjectWrapped with null galleryObject "+ designObject + " or wrapContent "+ wrapContent);
            return;
        }

        // The column comes from index and the row from realIndex, which goes negative as the grid
        // scrolls down. For example, three columns, index 4 and realIndex -2 give column 1 and
        // gallery index 6 + 1 = 7.
        var newIndex = index % wrapContent.columnCount;
        _childIndex = -realIndex * wrapContent.columnCount + newIndex;

        var browserItem = designObject.GetComponent<BrowserItemClick>();

        if (browserItem == null)
        {
            Debug.Log("ChallengeObjectWrapped with null browserItem");
            return;
        }

        browserItem.galleryIndex = _childIndex;
        // Every recycled item is cleared before it is refilled or left empty.
        browserItem.Clear(false);

        // During a gallery change only the index is assigned.
        if (changingGallery)
        {
            return;
        }

        // set when a design is shown, so no request to the server is necessary
        var designExists = false;
        var listTemplate = _searchedTemplates;
        if (listTemplate == null)
        {
            Debug.LogWarning("listTemplate is null in ChallengeObjectWrapped - aborting");
            return;
        }
        // Works on a copy of the cache.
        var sortedList = new List<DesignInfo>(listTemplate);
 
        if (sortedList == null)
        {
            Debug.LogWarning("SortedList is null in ChallengeObjectWrapped - aborting");
            return;
        }
 
        //the index is the index of the row/col
        if (!_currentlyResettingBrowser)
        {
            //check if we have a challenge in the list to display already
            if ((_childIndex >= 0) && (_childIndex < sortedList.Count))
            {
                if (_childIndex >= sortedList.Count)
                {
                     Debug.Log("Sorted list doesn't match list template - child index - " + _childIndex + " list has " + sortedList.Count);
                }
                else
                {
                    // Reached only for an index inside the cache; negative indices and indices
                    // past its end are left to the request logic below.
                    var design = sortedList[_childIndex];

                    if (design != null)
                    {
                        if (!browserItem.gameObject.activeSelf)
                        {
                            browserItem.gameObject.SetActive(true);
                        }

                        //set the design into the browser item
                        //this should be done anyway to show that we are loading
                        browserItem.SetDesignInfo(design);
                        browserItem.RefreshDesignInfo(false);

                        var cover = design.GetThumbnailSnapshot();
                        if (cover != null)
                        {
                            browserItem.OnImageReceived();
                        }
                        else if (design.GetThumbnailSnapshot() == null && 
                            design.thumbnailUrl != string.Empty && 
                            SocialManager.IsConnectedToInternet)
                        {
                            StartCoroutine(
                                SocialManager.Instance.GetCoverPicture(design, true, true, browserItem.gameObject, string.Empty, _childIndex)
                            );
                        }
                        // Marks the slot as filled so that no page is requested for it below.
                        designExists = true;
                    }
                    else
                    {
                        // A null entry is a gap left when a later page arrived first; the loop
                        // only logs which slots are empty.
                        Debug.LogWarning("Trying to set challenge object with null challenge in searchedList (probably filled with null because we received later results first)");
                        for (var cnt = 0; cnt < sortedList.Count; cnt++)
                        {
                            if (sortedList[cnt] == null)
                            {
                                Debug.Log("idx " + cnt + " - is null");
                            }
                        }
                    }
                }
             
            }

        }
 
        // The visible window moves by one row only at indices that are multiples of _searchLimit.
        // For example, with three columns, 12 children and a window of 0 to 12, index 12 at
        // realIndex -4 gives row 12 to 14, so the end becomes 14 and the start 3. A row above the
        // start moves the start to that row and the end up one row.
        if ((_childIndex % _searchLimit) == 0)
        {
            var newStartIndex = -realIndex * wrapContent.columnCount;
            var newEndIndex = newStartIndex + wrapContent.columnCount - 1;
 
            if (newStartIndex < _currentStartIndex)
            {
                _currentStartIndex = newStartIndex;
                _currentEndIndex -= wrapContent.columnCount;
            }
            else if (newEndIndex > _currentEndIndex)
            {
                _currentEndIndex = newEndIndex;
                _currentStartIndex += wrapContent.columnCount;
            }
        }

        if (!_currentlyResettingBrowser)
        {
            //if not, ask server for a trigger of loading images
            if (((_childIndex % _searchLimit) == 0) && SocialManager.Instance.m_bIsConnectedToInternet && !designExists &&
                (_childIndex < _completeItemCount || _completeItemCount == -1))
            {
                //asking to send the request with the new index
                var newOffset = _currentEndIndex - wrapContent.columnCount + 1;
                // The offset is the first index of the window's last row, so an end of 14 with
                // three columns gives 12. A page is requested only while online, for an empty
                // slot, and below the known total or while the total is unknown.
                SearchTemplates(_selectedScope, _selectedSort, _selectedStatus, newOffset);
            }
            else if (designExists == false && _completeItemCount != -1 && _childIndex >= _completeItemCount - 1)
            {
                // Past the known end, with nothing cached for it, the item is hidden.
                browserItem.gameObject.SetActive(false);
            }

        }
 
    }
 
    #region Network calls
    public void SearchTemplates(string scope, string sort, string status, int offset, bool forceNewSearch = false)
    {
        // The query string depends only on the current module, so switching module counts as a new
        // search.
        var input = ChallengeBrowser.Instance.GetCurrentModule() == EnuDesignType.Shaper ? "_challenge1977" : "_challenge1978";

        var restartSearch = scope != _selectedScope ||
                           sort != _selectedSort ||
                           status != _selectedStatus ||
                           input != _previousSearchInput ||
                           forceNewSearch;
        
        if (restartSearch)
        {
            // Any change of scope, sort, status or module, or a forced search, discards the cache
            // and resets the window.
            ClearTemplates();
        }
        
        isSearchRequestRunning = true;
    
        
        _selectedScope = scope;
        _selectedSort = sort;
        _selectedStatus = status;
        _previousSearchInput = input;
        // Only the "mine" scope filters by the signed-in user; every other scope passes -1.
        var userid = scope == "mine" ? SocialManager.Instance.m_nUserID : -1;
        // While the window is at the top, a request asks for 12 entries; later requests ask for a
        // single row.
        var currentLimit = _currentStartIndex == 0 ? 12 : wrapContent.columnCount;
        SocialManager.Instance.GetMatchingLevels(
            input,
            -1,
            userid,
            false,
            currentLimit,
            offset,
            "hot",
            "desc",
            scope,
            false,
            false,
            HandleSocialEvents.Instance.gameObject,
            "template",
            false,
            -1
            );
    }
    #endregion
 
 
    public void CloseButtonPopups()
    {
        scopeButtonPopup.Close();
        sortButtonPopup.Close();
        statusButtonPopup.Close();
    }
 
    private void ClearTemplates()
    {
        // Also resets the window to 0 and 12, marks the total unknown and clears every recycled
        // item.
        _searchedTemplates.Clear();
        _currentStartIndex = 0;
        _currentEndIndex = 12;
        _globalMissedChallengesCount = 0;
        wrapContent.ResetChildPositions(true);
        wrapContent.maxIndex = 500;
        _completeItemCount = -1;
        foreach (Transform child in wrapContent.transform)
        {
            child.GetComponent<BrowserItemClick>().Clear(false);
        }
        
        // Index 0 is always seeded with the module's template design, and a "Custom" placeholder
        // is created and registered when none is set. AddSearchResults therefore always starts
        // from one cached entry.
        var tempdesign = ChallengeBrowser.Instance.GetTemplateDesign();
        if (tempdesign == null)
        {
            tempdesign = new DesignInfo();
            tempdesign.globalUID = "00000000-0000-0000-0000-000000000000";
            tempdesign.snapshotUrl = "atlas://Button New";
            tempdesign.thumbnailUrl = "atlas://Button New";
            tempdesign.title = "Custom";
            ChallengeBrowser.Instance.SetTemplateDesign(tempdesign, false);
        }
        _searchedTemplates.Add(tempdesign);
        
    }

    public bool ListContains(List<DesignInfo> myList, DesignInfo design)
    {
        // Matches by globalUID; null entries are skipped, and a null design is never reported as
        // contained.
        foreach (var item in myList)
        {
            if (item == null || design == null)
            {
                continue;
            }
            if (item.globalUID == design.globalUID)
            {
                return true;
            }
        }
        return false;
    }
 
    public void CloseButtonPressed()
    {
        browserPanel.SetActive(false);
    } 
 
    public void SelectChallenge(Challenge challenge)
    {
    }

    public void LoggedOut()
    {
    }
}
