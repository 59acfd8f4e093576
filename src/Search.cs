/*
 * Runs gallery design searches and sort changes, deciding which gallery, order and scope a query
 * uses. Each query goes either to a local filter of owned designs or to
 * SocialManager.GetMatchingLevels. Typed searches go through OnInputSubmit, which needs a
 * connection, and then the two-argument OnSubmit, which picks the gallery. Both that method and
 * OnSortButtonClicked end in the three-argument OnSubmit, which also fetches later pages through a
 * nonzero offset. The previous text, type and by-user flag are kept between calls to decide
 * whether a request starts a new result set, and the order, show-by and scope fields feed the
 * request and its key string.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using DataModel;
using static DataModelSerializer;
using ProtoBuf;

public class Search : MonoBehaviour
{
	public UIInput input;

	public DateTime sCurrentSearchDate;

	public UIPopupList searchOptions;

	/// <summary>
	/// User id sent as the author filter, but only when DesignManager reports other-user designs.
	/// </summary>
	public int authorToSearchFor;

	/// <summary>
	/// isOtherUserDesigns as of the last submit; a change in it makes the next submit a new search.
	/// </summary>
	public bool bWasSearchingByUser;
	
	public bool isSearchRequestRunning = false;
	
	public int nOffset;

	public bool onlyFollowedUsers = false;

	/// <summary>
	/// Passed to GetMatchingLevels as the show-by argument; OnSortButtonClicked always sets it to
	/// desc.
	/// </summary>
	public string sCurrentShowBy = "desc";

	/// <summary>
	/// Sort key for gallery searches: hot, views, likes or dates, as set by OnSortButtonClicked.
	/// </summary>
	public string sCurrentOrderBy = "hot";
	
	/// <summary>
	/// The same sort keys, used instead while My Designs is selected.
	/// </summary>
	public string sMyDesignsOrderBy = "dates";
	
	/// <summary>
	/// Text of the last submit; OnSortButtonClicked resubmits it after emptying this field.
	/// </summary>
	public string sPreviousInputText = string.Empty;
    public string sPreviousSearchDescription = string.Empty;

	/// <summary>
	/// Starts at -2, so the first submit counts as new unless the current type is also -2.
	/// </summary>
	public int nPreviousType = -2;
	
	/// <summary>
	/// Sort option and scope last applied by OnSortButtonClicked; the scope is the name of the
	/// world, school or class button.
	/// </summary>
	public string selectedOption = "Hot";

	public string selectedScope = "World";

	public bool isNewSearch = true;
    	
    /// <summary>
    /// Number of results asked for on the first page; later pages ask for one row.
    /// </summary>
    public int nLimit = 10;
    
    static Search instance = null;
    
    public static Search Instance
    {
        get
        {
            return instance;
        }
    }
	
	/// <summary>
	/// Builds the query's key string; for example, order hot, show-by desc, text robot and type 3
	/// give "hot desc robot 3". The author id is appended for other-user designs and " hof" for the
	/// hall of fame. OnSubmit prefixes it with the gallery name and passes it as the request's url
	/// argument.
	/// </summary>
	public string GetCurrentSearchOptions(bool hallOfFame=false)
	{
		return sCurrentOrderBy + " " + sCurrentShowBy + " " + sPreviousInputText + " " + nPreviousType
			+ (DesignManager.Instance.isOtherUserDesigns ? " " + authorToSearchFor : string.Empty)
			+ (hallOfFame ? " hof" : string.Empty);
	}
    
	void Awake()
	{
		if (ReferenceManagerSplash.Instance == null)					// if ReferenceManagerSplash is null, check if we are in a sandbox scene; otherwise return always
		{
            if (SceneManager.GetActiveScene().name == "Maker3DStart" || SceneManager.GetActiveScene().name == "Maker3DEditor")
				return;
		}
		instance = this;
	}

	void Start()
	{
	}
	
	/// <summary>
	/// Empties the box and its label, silences the curator and hides the clear-results button, then
	/// switches back to the main gallery.
	/// </summary>
	public void ClearSearch()
	{
		input.value = string.Empty;
		input.label.text = String.Empty;
		
		DesignManager.Instance.curatorSpeechBubble.SaySomething(String.Empty);
		
		DesignManager.Instance.buttonClearResultsObject.SetActive(false);
		
		DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery, true, false);
	}
	
	public void SearchButtonPressed()
	{
		OnInputSubmit();
	}

	public void OnInputSubmit()
	{
		AnalyticsManager.Instance.LogEvent("Gallery:Searched");
		DesignManager.Instance.isOtherUserDesigns = false;	// we are doing a new search instead of loading other user maker panel, so turn off this flag
		// Offline submits only show a localized connection popup; apart from the flag above, no
		// search state changes.
		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.AwardPoints("search_gallery");
			OnSubmit(input.value);
		}
		else
		{
			SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(
				languageManager.GetTextValue("ConnectionRequiredTitle"), 
				languageManager.GetTextValue("ConnectionErrorTryAgain"), 
				languageManager.GetTextValue("ButtonOk"));
		}
	}

    /// <summary>
    /// Chooses the gallery before searching. Non-empty text outside the Competition module
    /// configures a text search; otherwise other-user designs reuse the label text; otherwise the
    /// current, previous or main gallery button is selected and the design buttons are updated. It
    /// always ends with a first-page request.
    /// </summary>
    public void OnSubmit(string sInputText, string sSearchDescription="")
    {
		if (sInputText != string.Empty && DesignManager.Instance.currentModule != EnuDesignType.Competition)				// if the input is empty, it is just a request for default designs
        {
			DesignManager.Instance.ConfigureGalleryForSearch(sInputText, sSearchDescription);
        }
        else if (DesignManager.Instance.isOtherUserDesigns)
        {
            DesignManager.Instance.currentGallery = DesignManager.Instance.buttonOtherUsersDesigns;
            DesignManager.Instance.ConfigureGalleryForSearch(Search.Instance.input.label.text, sSearchDescription);
            
        }
		else
		{
            if(DesignManager.Instance.currentGallery == null)
            {
	            DesignManager.Instance.currentGallery = (DesignManager.Instance.previousGallery != null ? DesignManager.Instance.previousGallery : DesignManager.Instance.buttonGallery);
            }
			DesignManager.Instance.UpdateDesignButtons(Competition.Instance.inHallOfFame);

			DesignManager.Instance.currentGallery.isSelected = true;
		}
        // The box shows the submitted text even when the gallery was chosen by another route.
        input.value = sInputText;
        sPreviousSearchDescription = sSearchDescription;
        OnSubmit(sInputText, true, 0);
    }
	
	public void OnSubmit(string sInputText, bool bShowLoadingIndicator, int offset)
	{
		// Null text logs a warning and does nothing; an empty string is a valid request for
		// default designs.
		if (sInputText == null)
		{
			Debug.LogWarning("null input text in OnSubmit");
			return;
		}
		
		// Offset 0 means a first page, so the gallery is cleared; a nonzero offset appends to the
		// results already shown.
		if (offset == 0)
		{
			DesignManager.Instance.ShowLoadingIndicator(false);		// start off turning off any current indicator

			DesignManager.Instance.ResetGallery(false, false);		// reset gallery to get ready for new results
		}
		
		bool isOtherUserDesigns = DesignManager.Instance.isOtherUserDesigns;

		int currentType = DesignManager.Instance.currentModuleTypeSelected;
		
		// A query is new when its text, module type or by-user flag differs from the last submit.
		// Scrolling with the same text and type keeps it false, so the offset is honoured below.
		isNewSearch = (sInputText != sPreviousInputText || currentType != nPreviousType || isOtherUserDesigns != bWasSearchingByUser);

		if (isNewSearch)
		{
			DesignManager.Instance.ClearSearchedDesigns();
		}

		// Recorded before type 10 is remapped, so comparisons use the raw type.
		sPreviousInputText = sInputText;
		nPreviousType = currentType;
		bWasSearchingByUser = isOtherUserDesigns;

		// Text starting with an underscore is a command, such as _challenge, and is kept out of
		// the input box.
		if (sInputText.StartsWith("_"))
		{
			input.value = String.Empty;
		}
		
		// convert this any other commands we might want to use
		string inputWithSpaces = sInputText.Replace(',', ' ');
		// Commas become spaces and empty entries are dropped, so "cat,, dog  red" is sent as "cat
		// dog red".
		string[] strings = inputWithSpaces.Split(new Char [] {' '}, System.StringSplitOptions.RemoveEmptyEntries);
		if (strings != null)
		{
			inputWithSpaces = String.Join(" ", strings);
		}
		
		if (currentType == 10)
		{
			currentType = -1;			// fix to not accidentally search text level box maker
		}

		// My Designs is filtered locally, with no network request and no offset.
		if (DesignManager.Instance.buttonMyDesigns.isSelected)
		{
			DesignManager.Instance.ShowFilteredOwnedDesigns();
		}
		else if (SocialManager.IsConnectedToInternet)
		{
			DesignManager.Instance.onlineLastGalleryChange = true;
			// A new search always restarts at offset 0, whatever the caller passed.
			int tempOffset = 0;
			if (isNewSearch)
			{
				DesignManager.Instance.ClearSearchedDesigns();
			}
			else 
			{
				tempOffset = offset;
			}
			
			// Marks a request in flight before it is sent.
			isSearchRequestRunning = true;
			
			// get as many designs on a row as possible, so we can display as much as possible when we receive it
			// set searchLimit to nLimit only in first hit; otherwise set to columncount
			int searchLimit = (offset == 0) ? nLimit : DesignManager.Instance.wrapContent.columnCount;
			
			// check whether this request is for hall of fame
			bool inHallOfFame = (DesignManager.Instance.currentModule == EnuDesignType.Competition && Competition.Instance.inHallOfFame);
			Debug.Log ("Search hof: "+inHallOfFame+" keywords "+inputWithSpaces);
			// Falls back to the Hot button when no gallery is selected, so that galleryname below
			// has a name.
			if(DesignManager.Instance.currentGallery == null)
            {
	            DesignManager.Instance.currentGallery = DesignManager.Instance.buttonHot;
            }

			// Other-user searches are keyed under that gallery's button name, whatever the current
			// gallery is.
			string galleryname = (isOtherUserDesigns ? DesignManager.Instance.buttonOtherUsersDesigns.name : DesignManager.Instance.currentGallery.name );

			int competitionId = -1;
			
			// Only Current Entries sends a competition id; -1 means none.
			if (DesignManager.Instance.currentModule == EnuDesignType.Competition && DesignManager.Instance.buttonCurrentEntries.isSelected)
			{
				competitionId = Competition.Instance.currentCompetitionDetails.id;
			}
			
			string scope = selectedScope;
			string showby = sCurrentOrderBy;
			if (DesignManager.Instance.currentModule == EnuDesignType.Competition
			    || sInputText.StartsWith("_challenge"))
			{
				showby = "hot";							// when we are searching for a competition or challenge designs, force showby to hot
				// Scope then follows the user's viewing policy rather than the selected scope
				// button; a policy matching none of the three keeps selectedScope.
				if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Worldwide)
				{
					scope = DesignManager.Instance.buttonWorld.name;
				}
				else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.School)
				{
					scope = DesignManager.Instance.buttonSchool.name;
				}
				else if (SocialManager.Instance.m_eViewingPolicy == EnuPolicyScope.Class)
				{
					scope = DesignManager.Instance.buttonClass.name;
				}
			}
			// The key string is built from sCurrentOrderBy, not from the forced showby.
			string url = galleryname + " " + GetCurrentSearchOptions(inHallOfFame);
			// Results are sent back to the HandleSocialEvents object; the author filter is -1
			// unless a user's designs are being searched.
			SocialManager.Instance.GetMatchingLevels(inputWithSpaces, 
				currentType,
				isOtherUserDesigns ? authorToSearchFor : -1, 
				false, 
				searchLimit, 
				tempOffset, 
				showby, 
				sCurrentShowBy, 
				scope,
				DesignManager.Instance.buttonLikedDesigns.isSelected, 
				false, 
				HandleSocialEvents.Instance.gameObject, 
				url, 
				inHallOfFame, competitionId);
		}
		else
		{
			// Offline, the searched list is cleared first, so StartShowDesigns is handed an empty
			// list.
			DesignManager.Instance.onlineLastGalleryChange = false;
			DesignManager.Instance.ClearSearchedDesigns();
			DesignManager.Instance.StartShowDesigns(DesignManager.Instance.searchedDesigns);
		}
	}

	/// <summary>
	/// Applies a sort or scope button by working out the new option and scope. Only when either
	/// changed, or every time for the competition buttons, it speaks a curator line, stores the
	/// sort key, re-runs the search and logs analytics.
	/// </summary>
	public void OnSortButtonClicked(UIButtonSelectable button)
	{
		// Pressing Class again while already scoped to class opens the class picker for users with
		// several classes, instead of re-sorting.
		if (button == DesignManager.Instance.buttonClass && selectedScope == button.name &&
			DesignManager.Instance.UserHasMultipleClasses())
		{
			DesignManager.Instance.ToggleMultiClassPopup(true);
			return;
		}

		string option = selectedOption;
		string scope = selectedScope;

		// Buttons not listed keep the current option or scope, so a scope button leaves the sort
		// option unchanged.
		if (button == DesignManager.Instance.buttonHot ||
			button == DesignManager.Instance.buttonCurrentEntries ||
			button == DesignManager.Instance.buttonHallOfFame)
		{
			option = "Hot";
		}
		else if (button == DesignManager.Instance.buttonTop)
		{
			option =  "Most Liked";
		}
		else if (button == DesignManager.Instance.buttonNewest)
		{
			option =  "Newest";
		}

		if (button == DesignManager.Instance.buttonWorld ||
			button == DesignManager.Instance.buttonSchool ||
			button == DesignManager.Instance.buttonClass)
		{
			scope = button.name;
		}

		if (option != selectedOption || scope != selectedScope ||
			button == DesignManager.Instance.buttonCurrentEntries ||
			button == DesignManager.Instance.buttonHallOfFame)
		{
			// first say something by the speech bubble (could be droplist or button pressed)
			if (button == DesignManager.Instance.buttonWorld ||
			    button == DesignManager.Instance.buttonSchool ||
			    button == DesignManager.Instance.buttonClass)
			{
				DesignManager.Instance.curatorSpeechBubble.SaySomething(
					button == DesignManager.Instance.buttonWorld ? "SelectWorld" :
					button == DesignManager.Instance.buttonSchool ? "SelectSchool" : "SelectClass"
					);
			}
			else
			{
				SpeechBubble speechBubble = DesignManager.Instance.buttonMyDesigns.isSelected ?
					ReferenceManagerStart.Instance.speechBubbleMyDesigns : DesignManager.Instance.curatorSpeechBubble;

				// With one owned design or none, ShowNone is said whatever sort button was
				// pressed.
				if (DesignManager.Instance.ownedDesigns.Count <= 1)
				{
					speechBubble.SaySomething("ShowNone");
				}
				else if (button == DesignManager.Instance.buttonHot)
				{
					speechBubble.SaySomething("SelectHot");
				}
				else if (button == DesignManager.Instance.buttonNewest)
				{
					speechBubble.SaySomething("SelectNew");
				}
				else if (button == DesignManager.Instance.buttonTop)
				{
					speechBubble.SaySomething("SelectTop");
				}
				else if (button == DesignManager.Instance.buttonHallOfFame)
				{
					speechBubble.SaySomething("SelectWinners");
				}
				else if (button == DesignManager.Instance.buttonCurrentEntries)
				{
					speechBubble.SaySomething("SelectCurrentEntries");
				}
			}


			// My Designs keeps its own sort key, so changing it does not alter the gallery
			// ordering, and vice versa.
			bool bSelectedMyDesigns = DesignManager.Instance.buttonMyDesigns.isSelected;
			if (bSelectedMyDesigns)
			{
				DesignManager.Instance.currentGallery = DesignManager.Instance.buttonMyDesigns;
			}
			else
			{
				DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;
			}

			selectedOption = option;
			selectedScope = scope;

			// Maps the option to a sort key, with show-by always desc; an option matching none of
			// these leaves the keys as they were.
			if (selectedOption == "Hot" || selectedOption == "School")
			{
				sCurrentShowBy = "desc";
				if (bSelectedMyDesigns)
				{
					sMyDesignsOrderBy = "hot";
				}
				else
				{
					sCurrentOrderBy = "hot";
				}
			}
			else if (selectedOption == "Most Viewed")
			{
				sCurrentShowBy = "desc";
				if (bSelectedMyDesigns)
				{
					sMyDesignsOrderBy = "views";
				}
				else
				{
					sCurrentOrderBy = "views";
				}
			}
			else if (selectedOption == "Most Liked")
			{
				sCurrentShowBy = "desc";
				if (bSelectedMyDesigns)
				{
					sMyDesignsOrderBy = "likes";
				}
				else
				{
					sCurrentOrderBy = "likes";
				}
			}
			else if (selectedOption == "Newest")
			{
				sCurrentShowBy = "desc";
				if (bSelectedMyDesigns)
				{
					sMyDesignsOrderBy = "dates";
				}
				else
				{
					sCurrentOrderBy = "dates";
				}
			}

			// My Designs is re-filtered locally; every other case becomes a fresh query.
			if (DesignManager.Instance.buttonMyDesigns.isSelected)
			{
				DesignManager.Instance.ResetGallery(false, false);		// reset gallery to get ready for new results
				DesignManager.Instance.ShowFilteredOwnedDesigns();
			}
			else		// if after this change we are dealing now with a query instead of owned designs, show waiting indicator
			{
				// put competition designs also in sInputText so they are searched in sock_processdesignsselect
				// in case of current entries competitionid is in url
				// sInputText is not used for search based on competitionid
				if (button == DesignManager.Instance.buttonCurrentEntries || button == DesignManager.Instance.buttonHallOfFame)
				{
					Competition.Instance.inHallOfFame = (button == DesignManager.Instance.buttonHallOfFame);
					// The competition buttons drop any typed text; the competition id travels in
					// the request instead.
					sPreviousInputText = string.Empty;
				}

				// do another search
				string temp = sPreviousInputText;
				sPreviousInputText = string.Empty;
				DesignManager.Instance.ClearSearchedDesigns();
				OnSubmit(temp, string.Empty);
			}
			
			DesignManager.Instance.ShowLoadingIndicator(false);

			// Maps the button to an analytics label; for example, buttonTop logs
			// Gallery:SortButton:Top and buttonHallOfFame logs Competition:SortButton:HallOfFame.
			// Any unlisted button falls through to Class.
			string keyType = (button == DesignManager.Instance.buttonHot? "Hot": (
				button == DesignManager.Instance.buttonTop? "Top": (
				button == DesignManager.Instance.buttonNewest? "New": (button == DesignManager.Instance.buttonCurrentEntries? "CurrentEntries": (
				button == DesignManager.Instance.buttonHallOfFame? "HallOfFame": (button == DesignManager.Instance.buttonWorld? "World": (button == DesignManager.Instance.buttonSchool? "School": "Class")))))));
			
			string keyGallery = (button == DesignManager.Instance.buttonCurrentEntries || button == DesignManager.Instance.buttonHallOfFame) ? "Competition": "Gallery";
			AnalyticsManager.Instance.LogEvent(keyGallery+":SortButton:"+keyType);
		}
	}
}
