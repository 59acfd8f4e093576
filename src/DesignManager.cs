/*
 * Keeps the in-memory design lists (owned, searched, previewed, featured and a recently used
 * cache), shows them in a recycling NGUI wrap grid, and runs the move into and out of the 3D
 * editor. ChangeGallery either shows owned designs directly or submits a search. Result pages are
 * merged by AddSearchResults or UpdateFeaturedDesigns and drawn by StartShowDesigns, while
 * GalleryItemWrapped fills recycled cells during scrolling and asks for further pages. Opening a
 * design runs StartGoToEditor, GoToEditor, ConfigureEditor and FinishGoingToEditor, and
 * LeaveEditor either starts a save and returns or tears the editor down and goes back to the
 * selected home tab. Most state lives in public fields reached through the static Instance, so
 * other singletons read and write it directly.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using SmartLocalization;
using ArabicSupport;
using DataModel;

/// <summary>
/// Scene singleton: Awake stores it in Instance unless it destroys itself. Most of the GameObject,
/// UILabel and button fields are scene references assigned in the Inspector, and several are
/// switched on and off together by the gallery and editor flows below.
/// </summary>
public class DesignManager : MonoBehaviour
{
    /// <summary>
    /// Why a design is being opened. ShouldBeEditable, ConfigureEditor, FinishGoingToEditor and
    /// LeaveEditor read it to decide editability, which automatic save or record step runs, and
    /// where the user returns. LeaveEditor sets it back to normal.
    /// </summary>
    public enum DesignLoadReason
    {
        normal,
        /// <summary>
        /// DesignBuilder is an alias with the same underlying value as normal (0), so the two
        /// compare equal. saveImage continues from the alias and takes 1, and editTemplate ends up
        /// as 6.
        /// </summary>
        DesignBuilder = normal,
        saveImage,
        recordVideo,
        showReplay,
        doAR,
        playGame,
        editTemplate
    };

    /// <summary>
    /// Used for ordinary designs. CurrentFinishPanel returns whichever panel has inUse set, and
    /// prefers this one if both do.
    /// </summary>
    public FinishPanel regularFinishPanel;
    /// <summary>
    /// Opened by CompleteDesignButtonPressed instead of the regular panel when the current design
    /// is the user's submission to the current competition.
    /// </summary>
    public FinishPanel competitionFinishPanel;
    
    [HideInInspector]
    public bool drawingLocked;
    /// <summary>
    /// Global UIDs of default designs that GetFilteredDefaultDesigns leaves out of the offline
    /// gallery.
    /// </summary>
    public string[] excludeDefaultUids;
    public GameObject invalidPlatformSizeError;
    public UILabel invalidPlatformSizeLabel;
    public GameObject groupingControlPanel;
    public GameObject browserItemTemplate;
    public GameObject gridPanel;
    public UILabel backButtonLabel;
    public GameObject galleryRoot;
    public GameObject selectedGalleryItemRoot;
    public Renderer sphereRenderer;
    public GameObject buyDesignControls;
    public UILabel buyDesignLabel;
    public GameObject buyDesignCuratorPrefab;
    private GameObject _buyDesignCurator;
    public Transform curatorOnscreenTransform;
    public Transform curatorOffscreenTransform;
    public float buyDesignCuratorScale;
    public GameObject searchSortOptions;
    public GameObject searchScopeOptions;
    public GameObject searchCompetitionOptions;
    /// <summary>
    /// Original local x positions of the World, School and Class scope buttons, captured in Awake.
    /// SetVisibleGalleryScopeButtons uses them to pack the visible buttons into the leftmost slots.
    /// </summary>
    private float[] scopelocalXPositions;
    public UIButtonSelectable buttonGallery;
    public UIButtonSelectable buttonMyDesigns;
    public UIButtonSelectable buttonLikedDesigns;
    public UIButtonSelectable buttonModuleDesigns;
    public UIButtonSelectable buttonOtherUsersDesigns;
    public UIButtonSelectable buttonFeaturedDesigns;
    public UIButtonSelectable buttonHot;
    public UIButtonSelectable buttonTop;
    public UIButtonSelectable buttonNewest;
    public UIButtonSelectable buttonWorld;
    public UIButtonSelectable buttonSchool;
    public UIButtonSelectable buttonClass;
    public GameObject buttonClassMultipleExtension;
    public GameObject multiClassPopup;
    public GameObject classButtonPrefab;
    public Transform popupMultipleClassButtonParent;
    public GameObject[] disableForMultipleClassPanel;
    public UISprite buttonClassIcon;
    /// <summary>
    /// True while the multi-class popup is open. ToggleMultiClassPopup flips it after each open or
    /// close.
    /// </summary>
    private bool _multiClassVisible;
    public UIButtonSelectable buttonHallOfFame;
    public UIButtonSelectable buttonCurrentEntries;
    public UIButton buttonSearch;
    public GameObject[] objectsToTweenOnStart;
    public GameObject[] objectsToDisableForMyDesigns;
    public GameObject buttonClearResultsObject;
    public GameObject ownedDesignsLoadingLabel;

    [HideInInspector]
    public int currentModuleTypeSelected;
    [HideInInspector]
    public GameObject currentModuleButtonSelected;
    [HideInInspector]
    public bool isModuleSelected;
    [HideInInspector]
    public bool isOtherUserDesigns;

    public SpeechBubble curatorSpeechBubble;
    public GameObject offlineGalleryItem;
    public GameObject[] selectedGalleryItemsToDisableForCurator;
    [HideInInspector]
    public UIButtonSelectable currentGallery;
    [HideInInspector]
    public UIButtonSelectable previousGallery;
    [HideInInspector]
    public string searchOptionsWhenSwitchingGalleries;
    [HideInInspector]
    public bool designFromGallery;

    public GameObject menuButtons;
    public GameObject createNewDesignInfoPanel;
    public UILabel createNewDesignInfoLabel;

    public GameObject buttonResultsCreate;
    public GameObject buttonResultsSearch;

    /// <summary>
    /// Design delivered through a notification. GetDesign checks it last among the lists, so a UID
    /// found in no list can still resolve to it.
    /// </summary>
    public DesignInfo designFromNotification;
    /// <summary>
    /// Set once UpdateFeaturedDesigns has taken any result list. ClearFeaturedDesigns resets it.
    /// </summary>
    public bool featuredDesignsReceived;
    /// <summary>
    /// Set when a featured page came back shorter than requested with no search text.
    /// OnGalleryEndReached then skips the low-memory warning.
    /// </summary>
    public bool allFeaturedDesignsReceived;
    
    /// <summary>
    /// Static handle assigned in Awake. Most other managers and this class itself reach shared
    /// state through it.
    /// </summary>
    public static DesignManager Instance;

    [HideInInspector]
    public GameObject selectedGalleryItem;
    [HideInInspector]
    public DesignInfo selectedDesign;
    public GameObject playbackPanelPrefab;
    public UIPanel mainHomeScreenPanel;
    public LoadingIndicator loadingIndicator;
    
    [HideInInspector]
    public bool isPreview;
    public Camera playbackCamera;
    public GameObject playbackDataParent;
    public GameObject mapNavPopup;
    public GameObject prefabImageTarget;
    public GameObject UIPanel3D;
    public GameObject UIPanelDoodler;
    public GameObject UIPanelVoxel;
    public GameObject UIPanelGears;
    public UniflowGallery uniflowGallery;

    [HideInInspector]
    public bool duplicatedOthersDesign;
    /// <summary>
    /// Read by FinishGoingToEditor and LeaveEditor to tell a new design from an edited one.
    /// LeaveEditor also sets it when the canvas it saves has never been saved before.
    /// </summary>
    public bool creatingNewDesign;
    /// <summary>
    /// Set by LeaveEditor right after it starts a save and returns early. Cleared when LeaveEditor
    /// runs its full teardown.
    /// </summary>
    public bool savingDesignInLeaveEditor;
    [HideInInspector]
    public bool needsScrollViewReset;
    public UIWrapContent wrapContent;
    /// <summary>
    /// First grid index of the window of rows currently laid out in the wrap content.
    /// GalleryItemWrapped moves it by one row as rows recycle, and ResetGallery sets it to 0.
    /// </summary>
    public int currentGalleryStartIndex;
    /// <summary>
    /// Debounce flag for OnGalleryEndReached. OnGalleryEndReachedDelay holds it true for one
    /// second.
    /// </summary>
    private bool _galleryEndReachedRunning;
    /// <summary>
    /// Last grid index computed in GalleryItemWrapped. It is kept as a field and overwritten on
    /// every wrap callback.
    /// </summary>
    private int childIndex;
    /// <summary>
    /// True while ResetGallery, or the SetEndOfGallery call inside ShowFilteredOwnedDesigns,
    /// repositions items. GalleryItemWrapped then skips filling cells and paging, so no search is
    /// fired for a half-reset grid.
    /// </summary>
    private bool currentlyResettingGallery;
    public GameObject heartParticlePrefab;
    
    /// <summary>
    /// Window start at which the last Gallery:Scroll analytics event was logged. GalleryItemWrapped
    /// logs again only after the start has moved more than 30 items past it.
    /// </summary>
    private int _lastGalleryStartEventIdx;
    /// <summary>
    /// Read in ChangeGallery: only when it is true does a switch into My Designs record the gallery
    /// and search options to return to.
    /// </summary>
    public bool onlineLastGalleryChange;
    private Vector3 originalFeaturedButtonPosition;

    [HideInInspector]
    public List<GameObject> browserItemList = new List<GameObject>();
    /// <summary>
    /// Scratch list that LoadLocalDesigns clears, lets MakerAssets.LoadLocalDesigns run, and then
    /// merges into ownedDesigns before clearing it again.
    /// </summary>
    [HideInInspector]
    public List<DesignInfo> localDesignList = new List<DesignInfo>();
    /// <summary>
    /// Designs owned by the current user, including soft-deleted ones that only carry isDeleted.
    /// Filtering into the My Designs view happens in GetFilteredOwnedDesigns.
    /// </summary>
    public List<DesignInfo> ownedDesigns = new List<DesignInfo>();
    /// <summary>
    /// Search results indexed by their absolute position in the result set. AddSearchResults pads
    /// gaps with null, so every reader skips null entries.
    /// </summary>
    public List<DesignInfo> searchedDesigns = new List<DesignInfo>();
    /// <summary>
    /// Designs opened for preview. AddPreviewedDesign and AddSearchResults replace entries with
    /// newer instances that have the same UID.
    /// </summary>
    public List<DesignInfo> previewedDesigns = new List<DesignInfo>();
    public List<DesignInfo> featuredDesigns = new List<DesignInfo>();
    /// <summary>
    /// LRU cache of designs dropped from other lists while memory is fine. The order of use is kept
    /// in recentlyUsedDesignKeys rather than in this list.
    /// </summary>
    public List<DesignInfo> recentlyUsedDesigns = new List<DesignInfo>();
    /// <summary>
    /// Global UIDs in least- to most-recently-used order. ClearDesignDictionary evicts from the
    /// front once the count reaches PerfManager.maxCachedDesigns, and GetDesign moves a hit to the
    /// back.
    /// </summary>
    public LinkedList<string> recentlyUsedDesignKeys = new LinkedList<string>();
    /// <summary>
    /// Total featured count when known, or -1 for unknown. When it is not -1, UpdateFeaturedDesigns
    /// passes it to SetEndOfGallery before drawing.
    /// </summary>
    public int totalFeaturedDesigns = -1;

    /// <summary>
    /// Text of the active search. ConfigureGalleryOnlineState reapplies it when online, and
    /// UpdateDesignButtons clears it.
    /// </summary>
    public string currentResultsForText = string.Empty;
    public string currentSearchDescription = string.Empty;

    [HideInInspector]
    public EnuDesignType currentModule = EnuDesignType.NoModule;
    public int currentModulePopupIndex = 2;

    [HideInInspector]
    public Vector2 locationForNewDesign = new Vector2(Mathf.Infinity, Mathf.Infinity);
    [HideInInspector]
    public string actionForNewDesign = string.Empty;

    /// <summary>
    /// Last grid index of the laid-out window. GalleryItemWrapped shifts it with
    /// currentGalleryStartIndex, and ResetGallery sets it to Search.nLimit. AddSearchResults and
    /// SetEndOfGallery compare against it.
    /// </summary>
    public int currentGalleryEndIndex = 16;
    /// <summary>
    /// Coroutines started by StartShowDesigns. ChangeGallery stops and clears all of them so a slow
    /// earlier gallery cannot draw into a new one.
    /// </summary>
    private List<IEnumerator> _showDesignsIEnumerators = new List<IEnumerator>();
    /// <summary>
    /// Total number of items in the current gallery once known, otherwise -1. SetEndOfGallery sets
    /// it, and GalleryItemWrapped uses it to stop paging and hide cells past the end.
    /// </summary>
    public int thisGalleryCompleteItemCount = -1;
    /// <summary>
    /// Search options captured at the end of the last ChangeGallery. The next switch into My
    /// Designs copies them to searchOptionsWhenSwitchingGalleries.
    /// </summary>
    private string previousSearchOptions = string.Empty;

    private Quaternion _origCameraRotation;
    private Vector3 _origCameraPosition;
    private Transform _shapesCameraParent;
    private GameObject _rotationParent;
    public float cameraSpinSpeed = 20f;
    public UISlider micSensitivitySlider;
    public UISlider recordingTimeSlider;
    /// <summary>
    /// Whether the user may treat the editor's design as their own. ConfigureEditor and
    /// PurchaseActiveDesign set it, and ShouldBeEditable, FinishGoingToEditor and the buy flow read
    /// it.
    /// </summary>
    public bool ownerOfCurrentDesign;
    [HideInInspector]
    public bool gettingMeshesForDesign;
    [HideInInspector]
    public bool inMyDesignsView;
    [HideInInspector]
    public Color origColor;
    [HideInInspector]
    public float origMetallic;
    [HideInInspector]
    public float origSmoothness;
    [HideInInspector]
    public float origNormal;
    [HideInInspector]
    public bool platformVisible;
    [HideInInspector]
    public bool userEditingDesignCalledThisSession;
    public UIInput platformWidthInput;
    public UIInput platformHeightInput;
    /// <summary>
    /// Platform size limits in millimetres. x bounds the width and y bounds the depth passed as
    /// height; SetPlatformSize clamps to them and SetPlatformSizeFromInputs shows an error outside
    /// them.
    /// </summary>
    public Vector3 minBaseSize = new Vector3(20f, 20f, 40f);
    public Vector3 maxBaseSize = new Vector3(150f, 150f, 40f);
    public GameObject buyDesignButton;
    public GameObject buyConfirmPurchaseButton;
    /// <summary>
    /// Editor action counter. FinishGoingToEditor resets it to 0, and LeaveEditor logs it as the
    /// EditorActionCount event when it saves.
    /// </summary>
    public int actions;
    public DesignLoadReason designLoadReason;

    /// <summary>
    /// Five minutes. CompleteDesignButtonPressed asks the user to keep working if a curriculum
    /// challenge design was finished sooner than this after its creation time.
    /// </summary>
    private TimeSpan minimumEffortTime = new TimeSpan(0, 5, 0);
    /// <summary>
    /// Pending platform size (x width, y height) kept while the voxel data-loss confirmation is
    /// open. ConfirmPlatformResize reads it back.
    /// </summary>
    private Vector2 _resizeInput;

    /// <summary>
    /// True only while a finish panel is in use and its completeRotationActive flag is set.
    /// </summary>
    public bool RecordingVideo
    {
        get
        {
            return CurrentFinishPanel != null && CurrentFinishPanel.completeRotationActive;
        }
    }

    /// <summary>
    /// A design is editable when the user owns it, or a template is being edited, or a popup
    /// tutorial is running. Replay, AR and video recording always override that to read-only. For
    /// example, an owned design opened with showReplay returns false.
    /// </summary>
    public bool ShouldBeEditable()
    {
        return (ownerOfCurrentDesign || designLoadReason == DesignLoadReason.editTemplate || PopupTutorials.Instance.ActiveTutorial != null) 
            && !(designLoadReason == DesignLoadReason.showReplay || designLoadReason == DesignLoadReason.doAR || designLoadReason == DesignLoadReason.recordVideo);
    }

    /// <summary>
    /// Fullscreen whenever the design is not editable, and also for recordVideo and playGame
    /// regardless of editability.
    /// </summary>
    public bool ShouldBeFullscreen()
    {
        return (!ShouldBeEditable() || (designLoadReason == DesignLoadReason.recordVideo || designLoadReason == DesignLoadReason.playGame));
    }

    // Use this for initialization
    void Awake()
    {
        // Without the splash reference manager, this object removes itself in the Maker3DStart and
        // Maker3DEditor scenes and does not register as Instance. Start repeats the same scene
        // test so it also returns early there.
        if (ReferenceManagerSplash.Instance == null)
        {
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DStart" || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DEditor")
            {
                Destroy(gameObject);
                return;
            }
        }


        // Registration happens in Awake so that other objects' Start methods can already use
        // Instance.
        Instance = this;
        selectedDesign = null;

        // Every recycled grid cell is refilled through GalleryItemWrapped.
        wrapContent.onInitializeItem += GalleryItemWrapped;
        // Captured before SetVisibleGalleryScopeButtons moves any button, so the three slots keep
        // their designed x positions.
        scopelocalXPositions = new float[3] {buttonWorld.transform.localPosition.x, buttonSchool.transform.localPosition.x, buttonClass.transform.localPosition.x};

        // Leaving either platform dimension field applies both fields through
        // DeselectedPlatformDimensionInput.
        platformWidthInput.onDeselect.Add(new EventDelegate(DeselectedPlatformDimensionInput));
        platformHeightInput.onDeselect.Add(new EventDelegate(DeselectedPlatformDimensionInput));

    }

    // Use this for initialization
    void Start()
    {
        // Same guard as in Awake. In those scenes the object is already being destroyed, so none
        // of the setup below should run.
        if (ReferenceManagerSplash.Instance == null)
        {
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DStart" || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Maker3DEditor")
            {
                return;
            }
        }

        currentGallery = null;
        isModuleSelected = false;
        currentModuleTypeSelected = -1;
        currentModule = EnuDesignType.Normal;

        // Replaces the Inspector reference with the home menu's My Designs tab, so equality checks
        // against buttonMyDesigns match the tab the home menu selects.
        buttonMyDesigns = HomeMenu.Instance.myDesignsTab;
        selectedGalleryItemRoot.SetActive(false);

        // Baseline search options, so the first ChangeGallery has something to compare against.
        searchOptionsWhenSwitchingGalleries = Search.Instance.GetCurrentSearchOptions();

        // Language change handling is hooked up only for the Maker3D application, and is run once
        // right away so labels start localised. OnDestroy removes the handler.
        if (SocialManager.Instance.application == EnuApplication.Maker3D)
        {
            var languageManager = LanguageManager.Instance;
            languageManager.OnChangeLanguage += OnChangeLanguage;
            OnChangeLanguage(languageManager);
        }

        // Endless linear spin, one full z rotation every 7 seconds, for decorative objects.
        foreach (GameObject anObject in objectsToTweenOnStart)
        {
            iTween.RotateBy(anObject, iTween.Hash("z", -1f, "time", 7f, "easetype", "linear", "looptype", "loop"));
        }
    }

    void Update()
    {
        // During a movie capture, the mic sensitivity slider shows the live mic loudness each
        // frame.
        if (ReferenceManagerSplash.Instance.movieBase && ReferenceManagerSplash.Instance.movieBase.GetComponent<RenderHeads.Media.AVProMovieCapture.CaptureBase>().IsCapturing())
        {
            micSensitivitySlider.value = ReferenceManagerSplash.Instance.micInput.MicLoudness;
        }
    }

    public void FetchFeaturedDesigns()
    {
    }

    /// <summary>
    /// Only unsubscribes when a LanguageManager still exists, so shutdown order does not recreate
    /// it.
    /// </summary>
    void OnDestroy()
    {
        if (LanguageManager.HasInstance)
        {
            LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
        }
    }

    /// <summary>
    /// Refreshes every text this class has built: the empty gallery message, the search and sort
    /// buttons, the back button label and the class button label.
    /// </summary>
    void OnChangeLanguage(LanguageManager thisLanguageManager)
    {
        // Passes whether the grid has any active children, so the no-results text is rebuilt only
        // when the grid is empty.
        FinishChangingTheGallery(wrapContent.GetActiveChildCount() > 0);
        UpdateDesignButtons();
      
        if (backButtonLabel)
        {
            if (currentGallery == buttonMyDesigns)
            {
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel2");
            }
            else if (currentGallery == buttonLikedDesigns)
            {
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel1");
            }
            else if (!isOtherUserDesigns)
            {
                backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel15");
            }
            
            // For the fa-IR culture the label is passed through ArabicFixer.Fix, the same step
            // used for every generated text in this class. Labels of other users' designs are
            // skipped.
            if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" && !isOtherUserDesigns)
            {
                backButtonLabel.text = ArabicFixer.Fix(backButtonLabel.text, false, false);
            }
        }

        // The class button goes back to its generic label. SwitchClassButton puts the real class
        // name on it while the multi-class popup is open.
        buttonClass.GetComponentInChildren<UILabel>().text = LanguageManager.Instance.GetTextValue("ButtonLabelClass");
    }

    /// <summary>
    /// Shows the scope buttons allowed by the viewing policy and packs them into the saved x slots.
    /// It then passes the policy on to the challenge browser unless told to skip it.
    /// </summary>
    public void SetVisibleGalleryScopeButtons(EnuPolicyScope viewingPolicy, bool ignoreChallengeBrowser = false)
    {
        // Scope choice is hidden for class-only viewing, or when the user has no code ID and no
        // Google classes. The sort bar then moves left to x 60.
        if (viewingPolicy == EnuPolicyScope.Class || (UserSettings.Instance.codeID == 0 && SocialManager.Instance.googleClasses.Count == 0))
        {
            searchScopeOptions.SetActive(false);
            searchSortOptions.transform.localPosition = new Vector3(60f,0,0);
        }
        else if (viewingPolicy == EnuPolicyScope.School)
        {
            buttonWorld.gameObject.SetActive(false);
            buttonSchool.gameObject.SetActive(true);
            buttonClass.gameObject.SetActive(true);
            searchScopeOptions.SetActive(true);
            // At School scope the World button is hidden, and School and Class move into the first
            // two slots so no gap is left.
            searchSortOptions.transform.localPosition = new Vector3(344, 0, 0);

            buttonSchool.transform.localPosition = new Vector2(scopelocalXPositions[0], buttonSchool.transform.localPosition.y);
            buttonClass.transform.localPosition = new Vector2(scopelocalXPositions[1], buttonClass.transform.localPosition.y);
        }
        else if (viewingPolicy == EnuPolicyScope.AllSchools || viewingPolicy == EnuPolicyScope.Worldwide)
        {
            buttonWorld.gameObject.SetActive(true);
            buttonSchool.gameObject.SetActive(true);
            buttonClass.gameObject.SetActive(true);
            searchScopeOptions.SetActive(true);
            searchSortOptions.transform.localPosition = new Vector3(344, 0, 0);
            buttonWorld.transform.localPosition = new Vector2(scopelocalXPositions[0], buttonWorld.transform.localPosition.y);
            buttonSchool.transform.localPosition = new Vector2(scopelocalXPositions[1], buttonSchool.transform.localPosition.y);
            buttonClass.transform.localPosition = new Vector2(scopelocalXPositions[2], buttonClass.transform.localPosition.y);
        }

        // Keeps the challenge browser's scopes in step. Callers that are themselves driven by the
        // browser pass ignoreChallengeBrowser to avoid feeding back.
        if (ChallengeBrowser.Instance && !ignoreChallengeBrowser)
        {
            ChallengeBrowser.Instance.SetVisibleScopes(viewingPolicy);
        }
    }

    /// <summary>
    /// A code ID counts as one class and each Google class adds one. For example, code ID set plus
    /// one Google class gives 2, which returns true.
    /// </summary>
    public bool UserHasMultipleClasses()
    {
        int numberOfClasses = UserSettings.Instance.GetCodeID() == 0 ? 0 : 1;
        numberOfClasses += SocialManager.Instance.googleClasses.Count;
        return numberOfClasses > 1;
    }

    /// <summary>
    /// Arranges the search bars for competition, My Designs or the normal gallery, marks the sort
    /// button that matches the saved order, and forgets the current search text.
    /// </summary>
    public void UpdateDesignButtons(bool hallOfFame = false, bool myDesigns = false)
    {
        // In competition mode scope is replaced by the Hall of Fame / Current Entries pair, and
        // exactly one of the two is selected.
        if (currentModule == EnuDesignType.Competition)
        {
            searchScopeOptions.SetActive(false);
            searchSortOptions.transform.localPosition = new Vector3(260,0,0);
            searchCompetitionOptions.SetActive(true);
            
            if (hallOfFame)
            {
                buttonHallOfFame.ChangeSelection(true);
                buttonCurrentEntries.ChangeSelection(false);
            }
            else
            {
                buttonCurrentEntries.ChangeSelection(true);
                buttonHallOfFame.ChangeSelection(false);
            }
        }
        else if (myDesigns) 
        {
            // My Designs takes its layout from SetUIBarsToMyDesigns, which hides scope and
            // competition options.
            SetUIBarsToMyDesigns();
        }
        else
        {
            // Offline, scope and sort are hidden because there is no server search to refine.
            searchScopeOptions.SetActive(SocialManager.IsConnectedToInternet);
            searchSortOptions.SetActive(SocialManager.IsConnectedToInternet);
            searchCompetitionOptions.SetActive(false);
            if (SocialManager.IsConnectedToInternet)
            {
                SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, true);
            }
        }

        // My Designs keeps its own order setting (sMyDesignsOrderBy), separate from the gallery's.
        // Values other than dates, hot or likes leave all three buttons as they were.
        if ((myDesigns && Search.Instance.sMyDesignsOrderBy == "dates") || (!myDesigns && Search.Instance.sCurrentOrderBy == "dates"))
        {
            buttonNewest.ChangeSelection(true);
            buttonHot.ChangeSelection(false);
            buttonTop.ChangeSelection(false);
        }
        else if ((myDesigns && Search.Instance.sMyDesignsOrderBy == "hot") || (!myDesigns && Search.Instance.sCurrentOrderBy == "hot"))
        {
            buttonNewest.ChangeSelection(false);
            buttonHot.ChangeSelection(true);
            buttonTop.ChangeSelection(false);
        }
        else if ((myDesigns && Search.Instance.sMyDesignsOrderBy == "likes") || (!myDesigns && Search.Instance.sCurrentOrderBy == "likes"))
        {
            buttonNewest.ChangeSelection(false);
            buttonHot.ChangeSelection(false);
            buttonTop.ChangeSelection(true);
        }

        // Clearing these means ConfigureGalleryOnlineState will not reapply an old search after a
        // layout change.
        currentResultsForText = string.Empty;
        currentSearchDescription = string.Empty;
    }

    /// <summary>
    /// Challenge queries only make the curator announce the challenge. Any other text is remembered
    /// as the current search and shows the clear-results button. Callers pass a non-empty string
    /// because the first character is read.
    /// </summary>
    public void ConfigureGalleryForSearch(string sInputText, string sSearchDescription)
    {
        string sLabelText = sInputText;

        // Queries that start with an underscore and contain _challenge or cid are internal
        // lookups, such as the _cid query ChangeGallery builds for competition entries.
        if (sInputText[0] == '_' && (sInputText.Contains("_challenge") || sInputText.Contains("cid")))
        {
            curatorSpeechBubble.SaySomething("Challenge", string.Empty);
        }
        else
        {
            curatorSpeechBubble.SaySomething("Search", sLabelText);

            currentResultsForText = sInputText;
            currentSearchDescription = sLabelText;
            buttonClearResultsObject.SetActive(true);
        }
    }

    /// <summary>
    /// Called when each gallery page starts drawing. Online, it reapplies the remembered search;
    /// offline, it hides scope and sort.
    /// </summary>
    public void ConfigureGalleryOnlineState()
    {
        if (SocialManager.IsConnectedToInternet && currentResultsForText != string.Empty)
        {
            ConfigureGalleryForSearch(currentResultsForText, currentSearchDescription);
        }

        if (!SocialManager.IsConnectedToInternet)
        {
            searchScopeOptions.SetActive(false);
            searchSortOptions.SetActive(false);
        }
    }

    /// <summary>
    /// Linear scan by globalUID that skips null entries, since searchedDesigns can hold null
    /// padding. Returns false for an empty list.
    /// </summary>
    public bool ListContainsDesign(List<DesignInfo> listToSearch, string designId)
    {
        foreach (DesignInfo designInfo in listToSearch)
        {
            if (designInfo == null)
            {
                continue;
            }
            else if (designInfo.globalUID == designId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Position of the first design with this UID, or -1. Null padding is skipped but still counts
    /// toward the index, so the result is a valid index into the same list.
    /// </summary>
    public int GetIndexOfDesignInList(List<DesignInfo> listToSearch, string designId)
    {
        for (int i=0; i<listToSearch.Count; i++)
        {
            DesignInfo designInfo = listToSearch[i];
            if (designInfo == null)
            {
                continue;
            }
            else if (designInfo.globalUID == designId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the first design with a matching UID, or null. Callers usually run
    /// ListContainsDesign first, which scans the list a second time.
    /// </summary>
    public DesignInfo GetDesignInfoFromList(List<DesignInfo> listToSearch, string designId)
    {
        foreach (DesignInfo designInfo in listToSearch)
        {
            if (designInfo == null)
            {
                continue;
            }
            else if (designInfo.globalUID == designId)
            {
                return designInfo;
            }
        }

        return null;
    }

    /// <summary>
    /// The current selection keeps its textures, because the selected gallery item may still be
    /// showing it.
    /// </summary>
    public void ClearSearchedDesigns()
    {
        ClearDesignDictionary(searchedDesigns, true);
    }

    /// <summary>
    /// Besides emptying the list, it resets both received flags so the next featured fetch counts
    /// as a first page.
    /// </summary>
    public void ClearFeaturedDesigns()
    {
        ClearDesignDictionary(featuredDesigns, true);
        featuredDesignsReceived = false;
        allFeaturedDesignsReceived = false;
    }

    /// <summary>
    /// Empties a design list. On a low-memory device, or with under 15 MB free, the designs'
    /// textures are destroyed, optionally sparing selectedDesign. Otherwise each design moves into
    /// the recently used LRU cache. Calling it on recentlyUsedDesigns itself just clears that list.
    /// </summary>
    void ClearDesignDictionary(List<DesignInfo> designs, bool keepSelectedDesign = false)
    {
        // 15 * 1024 * 1024 is 15,728,640 bytes, the same free-memory threshold used elsewhere in
        // this class.
        if (PerfManager.Instance != null && (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024)))
        {
            foreach (DesignInfo aDesign in designs)
            {
                if (aDesign != null && (!keepSelectedDesign || aDesign != selectedDesign))
                {
                    aDesign.DestroyTextures();
                }
            }
        }
        else if (designs != recentlyUsedDesigns)
        {
            // Each design goes to the back of the LRU. For example, with maxCachedDesigns 3 and
            // keys [A,B,C], adding D first evicts A (its textures are destroyed and it leaves the
            // cache) and leaves [B,C,D].
            foreach (DesignInfo aDesign in designs)
            {
                if (aDesign == null)
                {
                    continue;
                }

                // Removing any earlier entry first keeps each UID in the cache at most once.
                recentlyUsedDesigns.Remove(aDesign);
                if (recentlyUsedDesignKeys.Contains(aDesign.globalUID))
                {
                    recentlyUsedDesignKeys.Remove(aDesign.globalUID);
                }

                // Eviction happens before the add, so the cache never grows past maxCachedDesigns
                // keys. A key whose design is no longer in the list is simply dropped.
                if (recentlyUsedDesignKeys.Count >= PerfManager.Instance.maxCachedDesigns)
                {
                    if (ListContainsDesign(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value))
                    {
                        DesignInfo aDesignInfo = recentlyUsedDesigns[GetIndexOfDesignInList(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value)];
                        aDesignInfo.DestroyTextures();
                        recentlyUsedDesigns.RemoveAt(GetIndexOfDesignInList(recentlyUsedDesigns, recentlyUsedDesignKeys.First.Value));
                    }
                    recentlyUsedDesignKeys.RemoveFirst();
                }

                recentlyUsedDesigns.Add(aDesign);
                recentlyUsedDesignKeys.AddLast(aDesign.globalUID);
            }
        }

        // In both branches the list itself ends up empty. Only the fate of its designs differs.
        designs.Clear();
    }

    /// <summary>
    /// Full reset used when the design lists become invalid: every list is emptied into the cache,
    /// the gallery and module selection are forgotten, and the grid is reset.
    /// </summary>
    public void ClearDesigns()
    {
        ClearDesignDictionary(ownedDesigns);
        ClearDesignDictionary(searchedDesigns);
        ClearDesignDictionary(previewedDesigns);
        ClearFeaturedDesigns();
        ClearDesignDictionary(recentlyUsedDesigns);
        currentGallery = null;
        previousGallery = null;
        currentModule = EnuDesignType.Normal;
        isModuleSelected = false;
        currentModuleTypeSelected = -1;
        ResetGallery();
    }

    /// <summary>
    /// Called when the user scrolls to the end of the grid. Repeat calls within a second are
    /// ignored.
    /// </summary>
    public void OnGalleryEndReached()
    {
        if (_galleryEndReachedRunning)
        {
            return;
        }
        // The delay coroutine is stopped and restarted by name, which works because it is also
        // started by name.
        StopCoroutine("OnGalleryEndReachedDelay");
        StartCoroutine("OnGalleryEndReachedDelay");

        // When memory is low (under 15 MB free) outside My Designs and more featured designs could
        // still arrive, a warning popup is shown instead of loading more, unless another popup is
        // already open.
        if (!buttonMyDesigns.isSelected && !allFeaturedDesignsReceived && PerfManager.Instance != null && PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024))
        {
            if (PopupManager.Instance.CurrentPopup == null)
            {
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    var languageManager = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitle1"), languageManager.GetTextValue("PopupContent1"), languageManager.GetTextValue("ButtonOk"));
                }
                else
                {
                    PopupManager.Instance.ShowInfoPopup("Low memory", "Your device is running low on memory - no more search results can be retrieved.", "OK");
                }
            }
            return;
        }
    }

    /// <summary>
    /// Holds the debounce flag for one second.
    /// </summary>
    IEnumerator OnGalleryEndReachedDelay()
    {
        _galleryEndReachedRunning = true;
        yield return new WaitForSeconds(1.0f);
        _galleryEndReachedRunning = false;
    }

    /// <summary>
    /// Finds a design by UID. The lists are searched in a fixed order (owned, featured, searched,
    /// previewed, recently used, defaults, game templates, notification) and the first hit is kept.
    /// A match among the challenge browser's selected top designs is returned instead of any
    /// earlier hit. Returns null if nothing matches.
    /// </summary>
    public DesignInfo GetDesign(string uid)
    {
        DesignInfo thisDesign = null;
        if (ListContainsDesign(ownedDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(ownedDesigns, uid);
        }
        else if (ListContainsDesign(featuredDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(featuredDesigns, uid);
        }
        else if (ListContainsDesign(searchedDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(searchedDesigns, uid);
        }
        else if (ListContainsDesign(previewedDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(previewedDesigns, uid);
        }
        else if (ListContainsDesign(recentlyUsedDesigns, uid))
        {
            // A cache hit moves the UID to the back of the key list, so it becomes the last to be
            // evicted.
            recentlyUsedDesignKeys.Remove(uid);
            recentlyUsedDesignKeys.AddLast(uid);
            thisDesign = GetDesignInfoFromList(recentlyUsedDesigns, uid);
        }
        else if (ListContainsDesign(MakerAssets.Instance.defaultDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(MakerAssets.Instance.defaultDesigns, uid);
        }
        else if (ListContainsDesign(GameBrowser.Instance.templateDesigns, uid))
        {
            thisDesign = GetDesignInfoFromList(GameBrowser.Instance.templateDesigns, uid);
        }
        else if (designFromNotification != null && designFromNotification.globalUID == uid)
        {
            thisDesign = designFromNotification;
        }

        // Checked after the lists, so this copy is returned even when another list holds the same
        // UID.
        for (int i = 0; i < ChallengeBrowser.Instance.selectedTopDesigns.Length; i++)
        {
            if (ChallengeBrowser.Instance.selectedTopDesigns[i] != null && ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo != null && ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo.globalUID == uid)
            {
                return ChallengeBrowser.Instance.selectedTopDesigns[i].designInfo;
            }
        }

        return thisDesign;
    }

    /// <summary>
    /// After a login or account sync, claims designs with no author (0), designs by the default
    /// local user while another user is logged in, or designs by syncedId, for the current user.
    /// Designs by any other author are removed from ownedDesigns. Does nothing when not logged in.
    /// </summary>
    public void RecheckOwnedDesigns(int syncedId = 0)
    {
        if (SocialManager.IsLoggedIn)
        {
            List<DesignInfo> designsToRemove = new List<DesignInfo>();

            foreach (DesignInfo designInfo in ownedDesigns)
            {
                // Example: the default user ID is 1, a user with ID 42 logs in, and a design has
                // authorID 1; it is reassigned to 42 and its metadata saved.
                if (designInfo.authorID == 0 || (designInfo.authorID == SocialManager.Instance.m_nDefaultUserID
                    && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID) || (syncedId != 0) && designInfo.authorID == syncedId)
                {
                    designInfo.authorID = SocialManager.Instance.m_nUserID;
                    designInfo.authorName = SocialManager.Instance.m_sUsername;
                    designInfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
                    designInfo.SaveMetadata(true);
                }
                else if (designInfo.authorID != SocialManager.Instance.m_nUserID &&
                    designInfo.authorID != SocialManager.Instance.m_nDefaultUserID)
                {
                    // Collected and removed after the loop, because removing from ownedDesigns
                    // while enumerating it would throw.
                    designsToRemove.Add(designInfo);
                }

                // Every design iterated here, kept or removed, gets its buyerID set to 0.
                designInfo.buyerID = 0;
            }

            foreach (DesignInfo designInfo in designsToRemove)
            {
                ownedDesigns.Remove(designInfo);
            }

            // The design open in the editor gets the same author claim, so it saves under the new
            // user. Only the author ID is changed there.
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
            {
                DesignInfo currentCanvas = ShapeManager.Instance.GetDesign();
                if (currentCanvas != null && (currentCanvas.authorID == 0 || currentCanvas.authorID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID))
                {
                    currentCanvas.authorID = SocialManager.Instance.m_nUserID;
                }
            }
        }
    }

    /// <summary>
    /// Coroutine that waits for MakerAssets.LoadLocalDesigns, then merges localDesignList into
    /// ownedDesigns. Designs without a real owner are claimed for a logged-in user and saved first.
    /// Only designs by the current or default user are kept, and isLoadingLocalDesigns is cleared
    /// at the end.
    /// </summary>
    public IEnumerator LoadLocalDesigns()
    {
        localDesignList.Clear();

        // Cleared before this wait, so only what was gathered during this load is merged.
        yield return StartCoroutine(MakerAssets.Instance.LoadLocalDesigns());

        foreach (DesignInfo design in localDesignList)
        {
            if (!DesignInfo.ListContains(ownedDesigns, design))
            {
                // Claiming needs a non-zero user ID. With user ID 0 the design keeps its author
                // and is only added if that author matches the current or default user.
                if (SocialManager.Instance.m_nUserID != 0 && 
                    (design.authorID == 0 || (design.authorID == SocialManager.Instance.m_nDefaultUserID 
                    && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)))
                {
                    design.authorID = SocialManager.Instance.m_nUserID;
                    design.authorName = SocialManager.Instance.m_sUsername;
                    design.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
                    design.SaveMetadata(true);
                }



                // Designs already in ownedDesigns are skipped entirely, so a reload never
                // duplicates entries.
                if (design.authorID == SocialManager.Instance.m_nUserID
                    || design.authorID == SocialManager.Instance.m_nDefaultUserID)
                {
                    ownedDesigns.Add(design);
                }
            }
        }

        // Cleared again so the scratch list holds no references between loads.
        localDesignList.Clear();
        MakerAssets.Instance.isLoadingLocalDesigns = false;
    }

    /// <summary>
    /// Wrap-content callback for one recycled cell. It turns the cell's position into a grid index,
    /// fills it from the list for the current gallery, tracks the visible window, and either
    /// requests the next page or hides cells past the end.
    /// </summary>
    public void GalleryItemWrapped(GameObject galleryObject, int index, int realIndex, bool changingGallery)
    {
        if (galleryObject == null || wrapContent == null)
        {
            Debug.Log("GalleryItemWrapped with null galleryObject " + galleryObject + " or wrapContent " + wrapContent);
            return;
        }

        // Example with 4 columns: index 6 and realIndex -3 give column 2 and childIndex 3*4+2 =
        // 14. Rows further down have more negative realIndex values.
        int columnIndex = index % wrapContent.columnCount;
        childIndex = -realIndex * wrapContent.columnCount + columnIndex;

        BrowserItemClick browserItem = galleryObject.GetComponent<BrowserItemClick>();
        if (browserItem == null)
        {
            Debug.Log("GalleryItemWrapped with null browserItem");
            return;
        }

        browserItem.galleryIndex = childIndex;

        // The cell is always cleared first, so a recycled cell never shows the design it held
        // before.
        browserItem.Clear(true);

        // During a gallery switch the cell is only cleared and indexed. ShowDesigns fills cells
        // for the new gallery.
        if (changingGallery)
        {
            return;
        }

        bool listItemFound = false;
        
        List<DesignInfo> offlineTemplateList = new List<DesignInfo>();
        
        // Offline, the data source is owned designs on the My Designs tab, otherwise the default
        // designs, optionally narrowed to the selected module.
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {

                offlineTemplateList.AddRange((currentGallery == buttonMyDesigns) ? GetFilteredOwnedDesigns() : GetFilteredDefaultDesigns());


            if (isModuleSelected)
            {
                for (int i = offlineTemplateList.Count - 1; i >= 0; i--)
                {
                    if ((int)offlineTemplateList[i].designType != currentModuleTypeSelected)
                    {
                        offlineTemplateList.RemoveAt(i);
                    }
                }
            }
        }

        // Online, search-driven galleries, or any gallery with an active search, read
        // searchedDesigns and My Designs reads the filtered owned list. Any other state leaves no
        // source, and the method stops.
        List<DesignInfo> listTemplate = (!SocialManager.Instance.m_bIsConnectedToInternet) ? offlineTemplateList
            : (currentGallery == buttonGallery || currentGallery == buttonOtherUsersDesigns || currentGallery == buttonLikedDesigns || buttonClearResultsObject.gameObject.activeSelf) ? searchedDesigns 
            : (currentGallery == buttonMyDesigns) ? GetFilteredOwnedDesigns()
            : null;

        if (listTemplate == null)
        {
            Debug.LogWarning("listTemplate is null in GalleryItemWrapped - aborting");
            return;
        }

        // A copy is indexed, so changes to the source list during the callback do not affect this
        // lookup.
        List<DesignInfo> sortedList = new List<DesignInfo>(listTemplate);

        if (sortedList == null)
        {
            Debug.LogWarning("SortedList is null in GalleryItemWrapped - aborting");
            return;
        }

        // Indexes below zero, or a reset in progress, leave the cell empty without logging.
        if (currentlyResettingGallery || childIndex < 0)
        {
        }
        else if (childIndex >= sortedList.Count)
        {
            Debug.Log("Sorted list doesn't match list template - child index - " + childIndex + " list has " + sortedList.Count);
        }
        else
        {
            // A null entry is padding from AddSearchResults for a page that has not arrived yet.
            // It is logged and the cell stays empty.
            DesignInfo designInfo = sortedList[childIndex];
            if (designInfo != null)
            {
                if (!browserItem.gameObject.activeSelf)
                {
                    browserItem.gameObject.SetActive(true);
                }

                browserItem.SetDesignInfo(designInfo);
                browserItem.RefreshDesignInfo(false);

                // A cached thumbnail is shown at once. Otherwise, when online and a URL exists, it
                // is downloaded for this cell's gallery index.
                Texture2D snapshotTexture = designInfo.GetThumbnailSnapshot();
                if (snapshotTexture != null)
                {
                    browserItem.OnImageReceived();
                }
                else if (designInfo.GetThumbnailSnapshot() == null && designInfo.thumbnailUrl != string.Empty && SocialManager.IsConnectedToInternet)
                {
                    // The cell object and its galleryIndex are passed with the request so the
                    // picture can be matched to its cell.
                    StartCoroutine(SocialManager.Instance.GetCoverPicture(designInfo, true, true, browserItem.gameObject, string.Empty, browserItem.galleryIndex));
                }
                listItemFound = true;
            }
            else
            {
                Debug.LogWarning("Trying to set gallery item with null designInfo in searchedList (probably filled with null because we received later results first)");
                for (int i = 0; i < sortedList.Count; i++)
                {
                    if (sortedList[i] == null)
                    {
                        Debug.Log("idx " + i + " - is null");
                    }
                }
            }
        }

        // The window is tracked once per row, from the row's first column. Row moving above the
        // window: window shifts up one row. Row moving below: window shifts down one row.
        if (columnIndex == 0)
        {
            int childStartIndex = -realIndex * wrapContent.columnCount;
            int childEndIndex = childStartIndex + wrapContent.columnCount - 1;

            // Example with 4 columns and a window 16..31: a row starting at 32 ends at 35, so the
            // end becomes 35 and the start 20.
            if (childStartIndex < currentGalleryStartIndex)
            {
                currentGalleryStartIndex = childStartIndex;
                currentGalleryEndIndex -= wrapContent.columnCount;
            }
            else if (childEndIndex > currentGalleryEndIndex)
            {
                currentGalleryEndIndex = childEndIndex;
                currentGalleryStartIndex += wrapContent.columnCount;
            }

            // Logs scroll engagement in steps of more than 30 items, so a long scroll sends one
            // event per step rather than one per row.
            if (currentGalleryStartIndex > _lastGalleryStartEventIdx + 30)
            {
                AnalyticsManager.Instance.shownGalleryEngagement = true;
                AnalyticsManager.Instance.LogEvent("Gallery:Scroll", currentGalleryStartIndex);
                _lastGalleryStartEventIdx = currentGalleryStartIndex;
            }
        }


        if (!currentlyResettingGallery)
        {
            // at the end of received results and more results are needed - request them now
            if (columnIndex == 0 && SocialManager.Instance.m_bIsConnectedToInternet && !listItemFound
                && (childIndex < thisGalleryCompleteItemCount || thisGalleryCompleteItemCount == -1))
            {
                // An empty first column online means this row has not been fetched, while the
                // total is still unknown or larger. The next page is requested from the window's
                // last row, for example end 35 with 4 columns gives start index 32.
                int nStartIndex = currentGalleryEndIndex - wrapContent.columnCount + 1;
                Search.Instance.OnSubmit(Search.Instance.sPreviousInputText, false, nStartIndex);
            }
            else if (!listItemFound && thisGalleryCompleteItemCount != -1 && childIndex >= thisGalleryCompleteItemCount - 1)
            {
                // Past the known total the cell is hidden, so the grid ends cleanly rather than
                // showing blank cells.
                browserItem.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Adds a newly saved design once, and redraws My Designs if it is open so the design appears
    /// straight away.
    /// </summary>
    public void AddNewOwnedDesign(DesignInfo canvasInfo)
    {
        if (!DesignInfo.ListContains(ownedDesigns, canvasInfo))
        {
            ownedDesigns.Add(canvasInfo);
        }

        if (buttonMyDesigns.isSelected)
        {
            ChangeGallery(buttonMyDesigns, true);
        }
    }

    /// <summary>
    /// Registers a freshly fetched copy of a design. Stale instances with the same UID in owned,
    /// searched and previewed lists, and the selected design, are replaced so every list shares the
    /// new object.
    /// </summary>
    public void AddPreviewedDesign(DesignInfo canvasInfo, bool addToGallery = true)
    {
        // Swapping selectedDesign keeps the selected item screen pointing at the instance with
        // full data.
        if (selectedDesign != null && selectedDesign.globalUID == canvasInfo.globalUID)
        {
            selectedDesign = canvasInfo;
        }

        // Entries are replaced at their index rather than re-added, which keeps the grid positions
        // of searched results.
        if (ListContainsDesign(ownedDesigns, canvasInfo.globalUID))
        {
            ownedDesigns[GetIndexOfDesignInList(ownedDesigns, canvasInfo.globalUID)] = canvasInfo;
        }
        if (ListContainsDesign(searchedDesigns, canvasInfo.globalUID))
        {
            searchedDesigns[GetIndexOfDesignInList(searchedDesigns, canvasInfo.globalUID)] = canvasInfo;
        }

        // An existing preview is replaced and the method returns, so previewedDesigns never holds
        // two entries for one UID.
        if (ListContainsDesign(previewedDesigns, canvasInfo.globalUID))
        {
            previewedDesigns[GetIndexOfDesignInList(previewedDesigns, canvasInfo.globalUID)] = canvasInfo;
            return;
        }

        previewedDesigns.Add(canvasInfo);
    }

    /// <summary>
    /// Starts a delete from the UI. In the editor the target is the design being edited; otherwise
    /// it is the selected gallery design. Designs marked for a challenge are refused with an info
    /// popup. Otherwise a yes/no popup calls ConfirmDeleteDesignFromPopup on this object.
    /// </summary>
    public void DeleteDesignByUserRequest()
    {
        AnalyticsManager.Instance.LogEvent("SGI:Button:Delete", -1f);
        LanguageManager languageManager = LanguageManager.Instance;

        DesignInfo designToDelete;
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            designToDelete = ShapeManager.Instance.GetDesign();
        }
        else
        {
            designToDelete = selectedDesign;
        }

        // The refusal returns before any confirmation, so a marked challenge design can never
        // reach DeleteDesignConfirmation from this path.
        if (ChallengeManager.Instance.IsMarkedChallenge(designToDelete))
        {
            PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitleCantDelete"),
                                                languageManager.GetTextValue("PopupContentCantDelete"),
                                                languageManager.GetTextValue("ButtonOk")); 
            return;
        }

        // The popup calls back by method name on this GameObject, which is why
        // ConfirmDeleteDesignFromPopup exists as a one-argument wrapper.
        PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("DialogTitle7"),
                languageManager.GetTextValue("DialogContent8"),
                languageManager.GetTextValue("ButtonYes"),
                languageManager.GetTextValue("ButtonNo"),
                this.gameObject, "ConfirmDeleteDesignFromPopup", PopupType.delete, 10);
    }

    /// <summary>
    /// Popup callback target. It forwards to DeleteDesignConfirmation with no explicit design.
    /// </summary>
    void ConfirmDeleteDesignFromPopup(bool confirmed)
    {
        DeleteDesignConfirmation(confirmed);
    }

    /// <summary>
    /// Runs a confirmed or cancelled delete. Confirmed deletes are soft: the design stays in
    /// ownedDesigns with isDeleted set, so filters and counts skip it. The server is told when
    /// online and logged in. Selection, challenges, competition and the new-designs badge are then
    /// updated, and the editor is left or the previous gallery restored.
    /// </summary>
    public void DeleteDesignConfirmation(bool bConfirmed, DesignInfo thisDesign = null)
    {
        if (bConfirmed)
        {
            // The target is the explicit design if one is given, otherwise the editor's design
            // while the editor is open, otherwise the selected gallery design.
            DesignInfo designToRemove = thisDesign != null ? thisDesign : (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled) ? ShapeManager.Instance.GetDesign() : selectedDesign;
            
            // Setting isDeleted is what removes the design from view. GetFilteredOwnedDesigns,
            // GetOwnedDesignsCount and UpdateNewDesignsBadge all test this flag.
            designToRemove.isDeleted = true;

            if (ShapeManager.Instance.lastEditedDesignId == designToRemove.globalUID)
                ShapeManager.Instance.lastEditedDesignId = string.Empty;

            // Only owned designs have metadata saved and a server delete sent. Metadata is saved
            // only when its data is loaded, so the deleted flag persists locally.
            if (DesignInfo.ListContains(ownedDesigns, designToRemove))
            {
                if (designToRemove.isDataLoaded)
                {
                    designToRemove.SaveMetadata(true);
                }
                // Offline the server is not told. The locally saved isDeleted flag is what keeps
                // the design hidden.
                if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet)
                {
                    SocialManager.Instance.DeleteLevel(designToRemove.globalUID, HandleSocialEvents.Instance.gameObject);
                }

                if (HomeMenu.Instance.myDesignsTab.isSelected)
                {
                    ChangeGallery(buttonMyDesigns, true);
                }
            }
            
            // If the deleted design is the one on the selected item screen, that screen is closed
            // and the selection forgotten.
            if (designToRemove != null && selectedDesign != null && designToRemove.globalUID == selectedDesign.globalUID)
            {
                selectedGalleryItem = null;
                selectedDesign = null;
                HideSelectedGalleryItem(true);
            }

            // Both lookups use the global UID, so they work even when the design is not in
            // ownedDesigns.
            ChallengeManager.Instance.RemoveDesignFromAnyChallenges(designToRemove.globalUID);
            Competition.Instance.RemoveDesignFromCompetition(designToRemove.globalUID);
            UpdateNewDesignsBadge();

            // Deleting from inside the editor clears the canvas and leaves the editor toward the
            // selected tab, then reopens the profile if the editor was entered from it.
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
            {
                ShapeManager.Instance.ClearCanvas();
                UIButtonSelectable fromTab = HomeMenu.Instance.GetSelectedTab();
                LeaveEditor(fromTab: fromTab);

                // in editor we prob opened profile and me tab - go back into profile
                if (UserSettings.Instance.openingProfile)
                {
                    UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
                    if (NotificationsManager.Instance.readyToFillResponse)
                    {
                        NotificationsManager.Instance.FillChatbotResponse();
                    }
                }
            }
            else if (currentGallery == null)
            {
                // With no gallery active, the previous one is restored and its last search
                // resubmitted, so the grid no longer lists the deleted design.
                currentGallery = previousGallery;
                Search.Instance.OnSubmit(Search.Instance.sPreviousInputText, Search.Instance.sPreviousSearchDescription);
            }
        }
        else
        {
            // Cancelling puts back the palette that the editor hides while the popup is open, and
            // drops a pending chatbot response.
            AnalyticsManager.Instance.LogEvent("SGI:Delete:Cancel", -1f);

            if (ShapeManager.Instance.isEditorEnabled)
            {
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
            }

            if (NotificationsManager.Instance.readyToFillResponse)
            {
                NotificationsManager.Instance.readyToFillResponse = false;
            }
        }
    }

    /// <summary>
    /// The badge shows when any non-deleted owned design is still marked isNew; the scan stops at
    /// the first one.
    /// </summary>
    void UpdateNewDesignsBadge()
    {
        foreach (DesignInfo designInfo in ownedDesigns)
        {
            if (!designInfo.isDeleted && designInfo.isNew)
            {
                HomeMenu.Instance.newDesignsBadge.SetActive(true);
                return;
            }
        }
        HomeMenu.Instance.newDesignsBadge.SetActive(false);
    }

    /// <summary>
    /// Counts live owned designs, excluding Hero designs. ShowFilteredOwnedDesigns uses it as the
    /// gallery length when no module filter is active.
    /// </summary>
    int GetOwnedDesignsCount()
    {
        int designCount = ownedDesigns.Where(s => !s.isDeleted && s.designType != EnuDesignType.Hero).Count();

        return designCount;
    }

    /// <summary>
    /// Hard removal: the design is dropped from every list this class keeps and
    /// MakerAssets.DeleteCanvas is called for it.
    /// </summary>
    public void DeleteDesign(DesignInfo designToRemove)
    {
        ownedDesigns.Remove(designToRemove);
        searchedDesigns.Remove(designToRemove);
        previewedDesigns.Remove(designToRemove);
        recentlyUsedDesigns.Remove(designToRemove);
        MakerAssets.Instance.DeleteCanvas(designToRemove);
    }

    /// <summary>
    /// Merges a page of featured designs, detects the end of the featured set, then draws either
    /// the new page, a module-filtered view or a local text match over everything featured so far.
    /// Passing null results redraws from the designs already held.
    /// </summary>
    public void UpdateFeaturedDesigns(List<DesignInfo> searchResults, bool showResults = true, int startIndex = 0, EnuDesignType module = EnuDesignType.NoModule)
    {
        // The search text is lowercased once here and reused for both the end test and the
        // matching below.
        string previousInputText = Search.Instance.sPreviousInputText.ToLower();

        List<DesignInfo> newlyFeatured = new List<DesignInfo>();

        if (searchResults != null)
        {
            foreach (DesignInfo designInfo in searchResults)
            {
                // Only designs not already featured are added, so repeated pages cannot duplicate
                // entries. newlyFeatured is what gets drawn at startIndex.
                if (!DesignInfo.ListContains(featuredDesigns, designInfo))
                {
                    newlyFeatured.Add(designInfo);
                    featuredDesigns.Add(designInfo);
                }
            }

            featuredDesignsReceived = true;
            // The first page asks for Search.nLimit items and later pages for one row. A shorter
            // page means the server has nothing more.
            int nLimitFetch = startIndex == 0 ? Search.Instance.nLimit : wrapContent.columnCount;

            // Example: nLimit 16 and a first page of 10 with no search text, so all featured
            // designs are received and the gallery ends at featuredDesigns.Count.
            if (searchResults.Count < nLimitFetch && previousInputText == string.Empty)
            {
                allFeaturedDesignsReceived = true;
                SetEndOfGallery(featuredDesigns.Count);
            }
        }

        // With showResults false the designs are only stored.
        if (showResults)
        {
            // A known total from elsewhere sets the grid length before drawing.
            if (totalFeaturedDesigns != -1)
            {
                SetEndOfGallery(totalFeaturedDesigns);
            }

            // Plain featured view: a page draws at its own startIndex, and a null result list
            // redraws every featured design from index 0.
            if (previousInputText == string.Empty && module == EnuDesignType.NoModule)
            {
                StartShowDesigns(searchResults == null ? featuredDesigns : newlyFeatured, startIndex);
            }
            else if (previousInputText == string.Empty && module != EnuDesignType.NoModule)
            {
                // The module view filters a copy of featuredDesigns and always draws from index 0.
                List<DesignInfo> matchedResults = new List<DesignInfo>();
                List<DesignInfo> featuredList = new List<DesignInfo>(featuredDesigns);

                foreach (DesignInfo designInfo in featuredList)
                {
                    if (designInfo.designType == module)
                    {
                        matchedResults.Add(designInfo);
                    }
                }

                StartShowDesigns(matchedResults);
            }
            else
            {
                // Commas become spaces and empty pieces are dropped. For example, "red, car" gives
                // the keywords red and car.
                string[] searchTags = previousInputText.Replace(',', ' ').Split(new char[1] {' '}, StringSplitOptions.RemoveEmptyEntries);
                List<string> searchKeywords = new List<string>(searchTags);
                
                List<DesignInfo> matchedResults;

                // Text made only of commas and spaces yields no keywords and falls back to showing
                // every featured design.
                if (searchKeywords.Count == 0)
                {
                    matchedResults = featuredDesigns;
                }
                else
                {
                    matchedResults = new List<DesignInfo>();
                    List<DesignInfo> featuredList = new List<DesignInfo>(featuredDesigns);

                    foreach (DesignInfo designInfo in featuredList)
                    {
                        // The whole search text is matched as a substring of the lowercased title
                        // first. Tags are tested only when the title does not match, and the first
                        // matching tag adds the design once.
                        if (designInfo.title.ToLower().Contains(previousInputText))
                        {
                            matchedResults.Add(designInfo);
                        }
                        else
                        {
                            foreach (DataModelTag tagData in designInfo.tagDatas)
                            {
                                if (searchKeywords.Contains(tagData.text))
                                {
                                    matchedResults.Add(designInfo);
                                    break;
                                }
                            }
                        }
                    }
                }

                StartShowDesigns(matchedResults);
            }
        }
    }

    /// <summary>
    /// Places a page of search results at absolute positions startIndex, startIndex+1 and so on in
    /// searchedDesigns. Previews are updated to the new instances, and the page is drawn only if it
    /// overlaps the visible window.
    /// </summary>
    public void AddSearchResults(List<DesignInfo> searchResults, int startIndex, bool showDesigns = true)
    {
        int designsAdded = 0;
        int resultIdx = 0;
        foreach (DesignInfo designInfo in searchResults)
        {
            // A design already in the list is not moved, but resultIdx still advances, so later
            // results keep their intended positions.
            if (!DesignInfo.ListContains(searchedDesigns, designInfo))
            {
                int newIndex = startIndex + resultIdx;

                // Positions already present, often null padding, are overwritten in place.
                if (searchedDesigns.Count > newIndex)
                {
                    searchedDesigns[newIndex] = designInfo;
                }
                else
                {
                    // A page that arrives ahead of earlier ones is padded with nulls. For example,
                    // with 10 entries and a first result at start 20, 10 nulls are added and the
                    // design lands at index 20.
                    if (searchedDesigns.Count < newIndex)
                    {
                        int missingItemsCount = startIndex - searchedDesigns.Count;
                        for (int i = 0; i < missingItemsCount; i++)
                        {
                            searchedDesigns.Add(null);
                        }
                    }

                    searchedDesigns.Add(designInfo);
                }

                designsAdded++;
            }

            // Previews are refreshed for every result, including ones already in searchedDesigns.
            if (ListContainsDesign(previewedDesigns, designInfo.globalUID))
            {
                previewedDesigns[GetIndexOfDesignInList(previewedDesigns, designInfo.globalUID)] = designInfo;
            }

            resultIdx++;
        }

        // Pages ending before the window start or starting after its end are stored but not drawn.
        // GalleryItemWrapped picks them up when scrolled into view.
        if (!showDesigns || startIndex + designsAdded < currentGalleryStartIndex || startIndex > currentGalleryEndIndex)
        {
            return;
        }

        StartShowDesigns(searchResults, startIndex);
    }

    /// <summary>
    /// Returns the grid to an empty top state. Optionally the selection is kept, and cells are left
    /// visible only when showItems is set. The scroll length is left open until SetEndOfGallery
    /// bounds it.
    /// </summary>
    public void ResetGallery(bool keepSelectedDesign = false, bool showItems = false, bool dontShowHero = false)
    {
        // Set for the whole reset so wrap callbacks fired while cells move skip data filling and
        // page requests.
        currentlyResettingGallery = true;
        _lastGalleryStartEventIdx = 0;

        // Dropping the selection also closes the selected item screen. dontShowHero is passed
        // through to that close.
        if (!keepSelectedDesign)
        {
            SetCurrentGalleryItem(null, dontShowHero);
        }
        
        // The scroll view goes back to its top before cells are repositioned.
        gridPanel.GetComponent<UIScrollView>().ResetPosition();

        foreach (Transform child in wrapContent.transform)
        {

            // With keepSelectedDesign the selected cell keeps its content, so ClearGalleryItems
            // can keep showing it.
            if (!keepSelectedDesign || selectedGalleryItem == null || child != selectedGalleryItem.transform)
            {
                child.GetComponent<BrowserItemClick>().Clear(showItems);
            }

            child.gameObject.SetActive(showItems);
        }

        // Cells are repositioned to the top rows to match the scroll reset.
        wrapContent.ResetChildPositions();
        // 500 rows is a provisional upper bound while the real total is still unknown.
        wrapContent.maxIndex = 500;
        currentGalleryStartIndex = 0;
        // The window restarts at the first page, 0 to Search.nLimit, matching the first request
        // size.
        currentGalleryEndIndex = Search.Instance.nLimit;
        thisGalleryCompleteItemCount = -1;

        if (offlineGalleryItem != null)
        {
            offlineGalleryItem.gameObject.SetActive(false);
        }

        // Cleared only after the positions and window are consistent again.
        currentlyResettingGallery = false;
    }

    /// <summary>
    /// Bounds the grid to totalDesigns items. When the user has already scrolled past the new end,
    /// the scrollbar is pulled back, cells past the end are hidden, and the scroll content is
    /// shortened.
    /// </summary>
    public void SetEndOfGallery(int totalDesigns)
    {
        // The same total as before is ignored, so repeated calls do not disturb the scroll
        // position.
        if (totalDesigns == thisGalleryCompleteItemCount)
        {
            return;
        }

        // Integer division, at least 1. For example, 37 designs in 4 columns give 9 rows of wrap
        // index.
        int maxIndex = totalDesigns / wrapContent.columnCount;
        if (maxIndex <= 0)
        {
            maxIndex = 1;
        }

        wrapContent.maxIndex = maxIndex;

        thisGalleryCompleteItemCount = totalDesigns;
        // Example: window end 48 in 4 columns is row 12, beyond row 9, so the scrollbar is set to
        // 9/12 = 0.75 and momentum is cancelled.
        int maxActiveIndex = currentGalleryEndIndex / wrapContent.columnCount;

        if (maxActiveIndex > maxIndex)
        {
            // The cast to float keeps the division fractional. Integer division would give 0 here.
            float scrollPosition = maxIndex / (float)maxActiveIndex;
            
            gridPanel.GetComponent<UIScrollView>().currentMomentum = Vector3.zero;
            gridPanel.GetComponent<UIScrollView>().verticalScrollBar.Set(scrollPosition, true);

            // Cells indexed at or past the total are hidden at once rather than waiting for the
            // next wrap.
            foreach (Transform child in wrapContent.transform)
            {
                BrowserItemClick browserItem = child.GetComponent<BrowserItemClick>();
                if (browserItem.galleryIndex >= totalDesigns)
                {
                    child.gameObject.SetActive(false);
                }
            }

            // The content minimum follows the row count, offset by 620 units.
            wrapContent.minContent.y = -maxIndex * wrapContent.itemSize + 620f;
            Debug.Log("SetEndOfGallery: currentGalleryEndIndex: " + currentGalleryEndIndex + " totalDesigns " + totalDesigns + " setting scroll value to " + scrollPosition + " and wrapcontent.mincontent to " + (-maxIndex * wrapContent.itemSize));
        }
    }

    /// <summary>
    /// The class button moves to x 726 and lifts 2 units when the multiple-class extension shows.
    /// Its text goes back to the generic class label.
    /// </summary>
    public void SetMultipleClassesAvailable(bool multiple)
    {
        buttonClassMultipleExtension.SetActive(multiple);
        buttonClass.transform.localPosition = new Vector2(726, multiple ? 2 : 0);
        
        buttonClass.GetComponentInChildren<UILabel>().text = LanguageManager.Instance.GetTextValue("ButtonLabelClass");
    }

    /// <summary>
    /// Finds the live cell showing a grid index, or null when that index is not laid out.
    /// ShowDesigns uses the null to skip off-screen designs.
    /// </summary>
    public BrowserItemClick GetBrowserItemByIndex(int index)
    {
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
    /// Finds the live cell whose design has this UID, skipping empty cells. Returns null when no
    /// cell shows it.
    /// </summary>
    public BrowserItemClick GetBrowserItemByDesignUid(string designUID)
    {
        foreach (Transform child in wrapContent.transform)
        {
            BrowserItemClick browserItem = child.GetComponent<BrowserItemClick>();

            if (browserItem.designInfo != null && browserItem.designInfo.globalUID == designUID)
            {
                return browserItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Merges owned designs received from the server. It can also open the editor on a purchased
    /// copy the user is waiting to edit, and it refreshes search results that show the same UID.
    /// </summary>
    public void AddOwnedDesigns(List<DesignInfo> receivedOwnedDesigns)
    {
        foreach (DesignInfo receivedDesign in receivedOwnedDesigns)
        {
            if (!DesignInfo.ListContains(ownedDesigns, receivedDesign))
            {
                ownedDesigns.Add(receivedDesign);

                // After a purchase the copy arrives with the original's UID as parentUID. When it
                // matches the pending UID, the copy becomes selected and opens in Edit mode once,
                // and the pending UID is cleared.
                if (receivedDesign.parentUID != null && SelectedGalleryItem.Instance
                    && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID != string.Empty
                    && SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID == receivedDesign.parentUID)
                {
                    selectedDesign = receivedDesign;
                    StartGoToEditor("Edit", SelectedGalleryItem.Instance.editButton[SelectedGalleryItem.Instance.visibleIdx]);
                    SelectedGalleryItem.Instance.waitingToEditPurchasedParentUID = string.Empty;
                }
            }

            // Search entries are replaced by the owned instance, so grid cells and ownership refer
            // to the same object.
            if (ListContainsDesign(searchedDesigns, receivedDesign.globalUID))
            {
                searchedDesigns[GetIndexOfDesignInList(searchedDesigns, receivedDesign.globalUID)] = receivedDesign;
            }
        }
    }

    /// <summary>
    /// My Designs view of ownedDesigns. Deleted designs are always dropped. With a module selected
    /// only that module is kept, otherwise Hero designs are dropped. Designs with challengeType 5
    /// are always excluded.
    /// </summary>
    private List<DesignInfo> GetFilteredOwnedDesigns()
    {
        List<DesignInfo> filteredDesigns;

        if (isModuleSelected)
        {
            filteredDesigns = ownedDesigns.Where(s => !s.isDeleted && (int)s.designType == currentModuleTypeSelected).ToList();
        }
        else
        {
            filteredDesigns = ownedDesigns.Where(s => !s.isDeleted && s.designType != EnuDesignType.Hero).ToList();
        }

        // Applied after the module filter, so it holds in both views.
        filteredDesigns = filteredDesigns.Where(s => s.challengeType != 5).ToList();

        return filteredDesigns;
    }

    /// <summary>
    /// Default designs minus the UIDs in excludeDefaultUids, preserving order. Used as the offline
    /// gallery.
    /// </summary>
    List<DesignInfo> GetFilteredDefaultDesigns()
    {
        List<DesignInfo> defaultDesignList = new List<DesignInfo>();
        foreach (DesignInfo thisDesign in MakerAssets.Instance.defaultDesigns)
        {
            if (excludeDefaultUids.Contains(thisDesign.globalUID))
            {
                continue;
            }
            defaultDesignList.Add(thisDesign);
        }
        return defaultDesignList;
    }

    /// <summary>
    /// Featured designs without deleted ones, narrowed to the selected module when a module filter
    /// is active.
    /// </summary>
    private List<DesignInfo> GetFilteredFeaturedDesigns()
    {
        List<DesignInfo> filteredDesigns;

        if (isModuleSelected)
        {
            filteredDesigns = featuredDesigns.Where(s => !s.isDeleted && (int)s.designType == currentModuleTypeSelected).ToList();
        }
        else
        {
            filteredDesigns = featuredDesigns.Where(s => !s.isDeleted).ToList();
        }

        return filteredDesigns;
    }

    /// <summary>
    /// Sorts ownedDesigns in place by the My Designs order and direction, sets the grid length,
    /// then draws the filtered list from index 0.
    /// </summary>
    public void ShowFilteredOwnedDesigns()
    {
        Debug.Log("sorting owned designs with options - " + Search.Instance.sMyDesignsOrderBy + " " + Search.Instance.sCurrentShowBy);
        if (Search.Instance.sMyDesignsOrderBy == "dates")
        {
            if (Search.Instance.sCurrentShowBy == "desc")
            {
                ownedDesigns.Sort((d1, d2) => d2.creationDate.CompareTo(d1.creationDate));
            }
            else
            {
                ownedDesigns.Sort((d1, d2) => d1.creationDate.CompareTo(d2.creationDate));
            }
        }
        else if (Search.Instance.sMyDesignsOrderBy == "likes")
        {
            if (Search.Instance.sCurrentShowBy == "desc")
            {
                ownedDesigns.Sort((d1, d2) => d2.CompareLikes(d1));
            }
            else
            {
                ownedDesigns.Sort((d1, d2) => d1.CompareLikes(d2));
            }
        }
        else if (Search.Instance.sMyDesignsOrderBy == "hot")
        {
            // Hot always sorts highest score first and ignores the direction setting.
            ownedDesigns.Sort((d1, d2) => d2.hotScore.CompareTo(d1.hotScore));
        }
        else if (Search.Instance.sCurrentShowBy == "desc")
        {
            // Any order other than dates, likes or hot falls back to sorting by views in the
            // chosen direction.
            ownedDesigns.Sort((d1, d2) => d2.CompareViews(d1));
        }
        else
        {
            ownedDesigns.Sort((d1, d2) => d1.CompareViews(d2));
        }

        // The filter runs after the sort, so the filtered list keeps the sorted order.
        List<DesignInfo> filteredDesigns = GetFilteredOwnedDesigns();
        // SetEndOfGallery here runs with the reset flag set, so wrap callbacks it causes do not
        // request pages for My Designs.
        currentlyResettingGallery = true;
        SetEndOfGallery(isModuleSelected ? filteredDesigns.Count : GetOwnedDesignsCount());
        currentlyResettingGallery = false;
        StartShowDesigns(filteredDesigns);
    }

    /// <summary>
    /// Starts ShowDesigns and records the enumerator, so ChangeGallery can stop it if the gallery
    /// switches before drawing ends.
    /// </summary>
    public void StartShowDesigns(List<DesignInfo> designList, int startIndex = 0)
    {
        IEnumerator thisIenumerator = ShowDesigns(designList, startIndex);
        StartCoroutine(thisIenumerator);
        _showDesignsIEnumerators.Add(thisIenumerator);
    }

    /// <summary>
    /// Coroutine that draws a list into grid cells starting at startIndex. Offline with nothing to
    /// show it falls back to default designs. It detects a short final page, fills only cells
    /// currently laid out, hides the rest of a partial row, resets scroll on a first page, and
    /// updates the empty-gallery message. In the image maker app only the message update runs.
    /// </summary>
    public IEnumerator ShowDesigns(List<DesignInfo> designList, int startIndex = 0)
    {
        if (!SocialManager.Instance.isImageMaker)
        {
            // Offline, an empty list outside My Designs is replaced by the default designs, after
            // a reset sized to their count.
            if (!SocialManager.IsConnectedToInternet && !buttonMyDesigns.isSelected && designList.Count == 0)
            {
                ResetGallery();
                designList = GetFilteredDefaultDesigns();
                SetEndOfGallery(designList.Count);
            }

            // Online state is refreshed only for a first page, so later pages do not repeat the
            // curator's search message.
            if (startIndex == 0)
            {
                Instance.ConfigureGalleryOnlineState();
            }
            
            if (currentGallery == buttonGallery || currentGallery == buttonLikedDesigns || currentGallery == buttonOtherUsersDesigns)
            {
                // A page shorter than requested marks the end of search-driven galleries: a later
                // page shorter than one row, or a first page shorter than nLimit. For example, a
                // first page of 9 with nLimit 16 ends the grid at searchedDesigns.Count.
                if ((startIndex != 0 && designList.Count < wrapContent.columnCount) || (startIndex == 0 && designList.Count < Search.Instance.nLimit))
                {
                    SetEndOfGallery(searchedDesigns.Count);
                }
            }

            // Waits one frame before looking up cells, after the resets above.
            yield return null;

            if (designList.Count > 0)
            {
                for (int i = 0; i < designList.Count; i++)
                {
                    // Designs whose index is not laid out are skipped. GalleryItemWrapped fills
                    // them when scrolled into view.
                    BrowserItemClick browserItem = GetBrowserItemByIndex(startIndex + i);
                    if (browserItem == null)
                    {
                        continue;
                    }

                    DesignInfo designInfo = designList[i];
                    if (designInfo == null)
                    {
                        continue;
                    }

                    if (designInfo.GetThumbnailSnapshot() == null && designInfo.thumbnailUrl != string.Empty && SocialManager.IsConnectedToInternet)
                    {
                        StartCoroutine(SocialManager.Instance.GetCoverPicture(designInfo, true, true, browserItem.gameObject, string.Empty, browserItem.galleryIndex));
                    }

                    browserItem.SetDesignInfo(designInfo);
                    browserItem.gameObject.SetActive(true);
                    browserItem.RefreshDesignInfo(false);
                }

                // A page shorter than a row hides the remaining cells of that row. For example, 4
                // columns and 1 design hides the cells at startIndex+1 to startIndex+3.
                if (designList.Count < wrapContent.columnCount)
                {
                    int itemsNotFound = wrapContent.columnCount - designList.Count;

                    for (int i = 0; i < itemsNotFound; i++)
                    {
                        BrowserItemClick browserItem = GetBrowserItemByIndex(startIndex + designList.Count + i);
                        if (browserItem == null)
                        {
                            continue;
                        }

                        browserItem.gameObject.SetActive(false);
                    }
                }
            }

            // Only a first page resets the scroll view; later pages keep the user's position.
            if (startIndex == 0)
            {
                gridPanel.GetComponent<UIScrollView>().ResetPosition();
                gridPanel.GetComponent<UIScrollView>().ResetPosition();
            }

            HideLoadingIndicator();
        }

        // A later page counts as non-empty even with no designs, so paging never shows the
        // no-results panel.
        FinishChangingTheGallery(designList.Count > 0 || startIndex > 0);

        yield return null;
    }

    /// <summary>
    /// Moves the grid selection to a cell, or clears it with null. The old cell is deselected and
    /// its design's photo textures dropped. A new selection opens the selected item screen, and
    /// clearing closes it if it is open.
    /// </summary>
    public void SetCurrentGalleryItem(GameObject browserItem, bool dontShowHero = false)
    {
        if (selectedGalleryItem != null)
        {
            SelectedGalleryItem.Instance.OnSelectionLost();
            selectedGalleryItem.GetComponent<BrowserItemClick>().SelectOrDeselect();
            // Photo textures are released so the previous design does not keep high-resolution
            // images in memory.
            if (selectedDesign != null)
            {
                foreach (PhotoInfo photoInfo in selectedDesign.photoList)
                {
                    photoInfo.photoHiRes = null;
                    photoInfo.photoThumbnail = null;
                }
            }
        }

        selectedGalleryItem = browserItem;

        // The cell's design becomes selectedDesign before the screen opens, because the screen
        // reads it.
        if (selectedGalleryItem != null)
        {
            BrowserItemClick browserItemClick = selectedGalleryItem.GetComponent<BrowserItemClick>();
            selectedDesign = browserItemClick.designInfo;
            browserItemClick.SelectOrDeselect();
            Instance.HideLoadingIndicator();
            ShowSelectedGalleryItem(true, browserItemClick.designInfo.hasReplayData);
        }
        else if (Instance.selectedGalleryItemRoot.activeSelf)
        {
            // Clearing only closes the screen when it is visible, so resets with nothing selected
            // do not touch home cameras.
            selectedDesign = null;
            HideSelectedGalleryItem(true, dontShowHero);
        }
    }

    /// <summary>
    /// Shows the curator that offers to buy the selected design. The curator is created once
    /// off-screen and tweened on. The label reflects a free design, free access for teachers, or
    /// the cost put into the text.
    /// </summary>
    public void ShowBuyDesignControls()
    {
        // A curator already moving has its tween stopped so the new move starts cleanly.
        if (_buyDesignCurator == null)
        {
            _buyDesignCurator = Instantiate(buyDesignCuratorPrefab, curatorOffscreenTransform.position, curatorOffscreenTransform.rotation);
        }
        else
        {
            iTween.Stop(_buyDesignCurator);
        }

        // Scale is reapplied each time, so a reused instance has the configured size.
        _buyDesignCurator.transform.localScale = Vector3.one * buyDesignCuratorScale;
        iTween.MoveTo(_buyDesignCurator, iTween.Hash("position", curatorOnscreenTransform.position, "time", .75f, "easetype", "easeOutQuad"));

        // Free designs are checked before the teacher case. A teacher opening a design with cost 0
        // sees the free message.
        if (selectedDesign.cost == 0)
        {
            buyDesignLabel.text = LanguageManager.Instance.GetTextValue("CuratorFreeDesign");
        }
        else if (SocialManager.Instance.isTeacher)
        {
            buyDesignLabel.text = LanguageManager.Instance.GetTextValue("CuratorFreeForTeachers");
        }
        else
        {
            buyDesignLabel.text = LanguageManager.Instance.GetTextValue("CuratorPurchaseQuestion").Replace("<cost>", selectedDesign.cost.ToString());
        }

        buyDesignControls.SetActive(true);
    }

    /// <summary>
    /// Removes the buy curator, at once or after a half-second slide off-screen. The controls hide
    /// either way. Does nothing if no curator exists.
    /// </summary>
    public void HideBuyDesignControls(bool instant = false)
    {
        if (_buyDesignCurator == null)
        {
            return;
        }

        if (instant)
        {
            UnityEngine.Object.Destroy(_buyDesignCurator);
        }
        else
        {
            // iTween calls DestroyBuyDesignCurator on this object when the slide ends.
            iTween.MoveTo(_buyDesignCurator, iTween.Hash("position", curatorOffscreenTransform.position, "time", .5f, "easetype", "linear", "oncomplete", "DestroyBuyDesignCurator", "oncompletetarget", this.gameObject));
        }

        buyDesignControls.SetActive(false);
    }

    /// <summary>
    /// Callback target named in the hide tween.
    /// </summary>
    void DestroyBuyDesignCurator()
    {
        UnityEngine.Object.Destroy(_buyDesignCurator);
    }

    /// <summary>
    /// Takes ownership of the design open in the editor. It charges tokens unless teacher or free,
    /// resets its dates, optionally detaches it from its parent or registers the purchase online,
    /// saves it, marks it new, and switches the editor into owner mode.
    /// </summary>
    public void PurchaseActiveDesign(bool clearParentUID = false, bool isGame = false)
    {
        if (!SocialManager.Instance.isTeacher && selectedDesign.cost > 0)
        {
            int tokensToUpdate = selectedDesign.cost;
            SocialManager.Instance.UsedTokens(tokensToUpdate);
        }

        // The copy is the editor's current design, not selectedDesign. GoToEditor loads someone
        // else's design into the editor with Customise, so this is that loaded copy.
        DesignInfo designToCopy = ShapeManager.Instance.GetDesign();

        // update timestamps of the copy
        designToCopy.modificationDate = DateTime.Now;
        designToCopy.creationDate = DateTime.Now;
        designToCopy.lastChange = DateTime.Now.Ticks;

        // A copy made for a game takes the active game's challenge type.
        if (isGame)
        {
            designToCopy.challengeType = GameMaker.Instance.activeGame.challengeType;
        }

        // Detaching clears all four parent fields, so the copy no longer refers to an original.
        // Without detaching, the purchase is only reported online; offline nothing is sent.
        if (clearParentUID)
        {
            designToCopy.parentAuthorID = 0;
            designToCopy.parentUID = string.Empty;
            designToCopy.parentAuthorName = string.Empty;
            designToCopy.parentLanguageCode = string.Empty;
        }
        else if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.PurchaseDesign(designToCopy.parentUID, true, HandleSocialEvents.Instance.gameObject);
        }

        // Saved straight away so the copy exists as the user's design even if they leave without
        // changes.
        HandleSocialEvents.Instance.SaveChanges(designToCopy, false, 0f, false, false);

        // Set after saving, so later logic such as the buy prompt in FinishGoingToEditor treats
        // the user as owner.
        ownerOfCurrentDesign = true;

        HideBuyDesignControls();
        ShapeManager.Instance.ShowHideEditorSlidePanel(true);
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;

        if (designToCopy.designType == EnuDesignType.Voxel)
        {
            World.Instance.modifyTerrain.SelectColour(ReferenceManagerStart.Instance.currentColor);
        }

        // Avatar copies open the avatar panel and trigger the attributes button as if clicked.
        if (designToCopy.designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.UIPanelAvatar.SetActive(true);
            ReferenceManagerStart.Instance.buttonAttributes.BroadcastMessage("OnClick");
        }

        // The copy counts as new for the My Designs badge, but the badge itself is not shown for
        // game copies.
        designToCopy.isNew = true;
        if (!isGame)
        {
            HomeMenu.Instance.newDesignsBadge.SetActive(true);
        }
    }

    /// <summary>
    /// Localised relative time such as "5 minutes ago" for a date. Times are measured against UTC
    /// now, and futureTime reverses the difference and omits the "ago" word. Thresholds follow
    /// fixed steps: seconds, 1 minute, minutes up to 45, 1 hour up to 90 minutes, hours up to a
    /// day, yesterday up to 48 hours, days up to 30, months up to a year, then years.
    /// </summary>
    public string GetRelativeTimespan(DateTime creationDate, bool futureTime = false)
    {
        // 1.
        // Get time span elapsed since the date.

        var oneSecond = 1;
        var oneMinute = 60 * oneSecond;
        var oneHour = 60 * oneMinute;
        var oneDay = 24 * oneHour;

        // The span is signed, and delta is its magnitude, so the threshold tests work in both
        // directions.
        TimeSpan s = futureTime ? new TimeSpan(creationDate.Ticks - DateTime.UtcNow.Ticks) : new TimeSpan(DateTime.UtcNow.Ticks - creationDate.Ticks);
        double delta = Math.Abs(s.TotalSeconds);

        LanguageManager languageManager = LanguageManager.Instance;
        string timeAgo = futureTime ? string.Empty : languageManager.GetTextValue("TimeAgo");

        string finalString = string.Empty;

        // Example: 150 seconds ago is at least 2 minutes and below 45, so the text is "2 " plus
        // the plural minutes word and the "ago" word.
        if (delta < oneMinute)
        {
            finalString = s.Seconds + " " + (s.Seconds == 1 ? languageManager.GetTextValue("TimeSecond") : languageManager.GetTextValue("TimeSeconds")) + " " + timeAgo;
        }
        else if (delta < 2 * oneMinute)
        {
            finalString = "1 " + languageManager.GetTextValue("TimeMinute") + " " + timeAgo;
        }
        else if (delta < 45 * oneMinute)
        {
            finalString = s.Minutes + " " + languageManager.GetTextValue("TimeMinutes") + " " + timeAgo;
        }
        else if (delta < 90 * oneMinute)
        {
            finalString = "1 " + languageManager.GetTextValue("TimeHour") + " " + timeAgo;
        }
        else if (delta < 24 * oneHour)
        {
            finalString = s.Hours + " " + languageManager.GetTextValue("TimeHours") + " " + timeAgo;
        }
        else if (delta < 48 * oneHour)
        {
            finalString = languageManager.GetTextValue("TimeYesterday");
        }
        else if (delta < 30 * oneDay)
        {
            finalString = s.Days + " " + languageManager.GetTextValue("TimeDays") + " " + timeAgo;
        }
        else if (delta < 365 * oneDay)
        {
            // Months are whole 30-day blocks, floored. For example, 40 days gives 1 and uses the
            // singular month word.
            int months = Convert.ToInt32(Math.Floor((double)s.Days / 30));
            finalString = months + " " + (months <= 1 ? languageManager.GetTextValue("TimeMonth") : languageManager.GetTextValue("TimeMonths")) + " " + timeAgo;
        }
        else
        {
            int years = Convert.ToInt32(Math.Floor((double)s.Days / 365));
            finalString = years + " " + (years <= 1 ? languageManager.GetTextValue("TimeYear") : languageManager.GetTextValue("TimeYears")) + " " + timeAgo;
        }

        // fa-IR text is passed through ArabicFixer.Fix as in the other labels.
        if (SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
        {
            finalString = ArabicFixer.Fix(finalString, false, false);
        }

        return finalString;
    }

    /// <summary>
    /// Opens the selected item screen for a design at launch. Own designs are opened from the
    /// profile's My Designs view with the hero spin off; other designs turn the home cameras on
    /// first.
    /// </summary>
    public void ShowSelectedGalleryItemAtStart(DesignInfo design)
    {
        selectedDesign = design;
        // The design is dereferenced here, so callers pass a non-null design. The later null test
        // only guards the replay flag.
        if (design.authorID == SocialManager.Instance.m_nUserID)
        {
            UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
            UserSettings.Instance.OnShowMyDesignsClicked(true);
            UserSettings.Instance.buttonProfile.ChangeSelection(false);
            UserSettings.Instance.profileSettings.SetActive(false);
            HeroEditor.Instance.SetHeroParentWithSpin(false);
        }
        else
        {
            EventManager.EnableHomeScreenCameras(true);
        }

        ShowSelectedGalleryItem(true, design != null && design.hasReplayData);
    }

    /// <summary>
    /// Opens the selected item screen over the gallery. The multi-class popup closes, the gallery
    /// root and the UI-bar camera are hidden, the item hinge is reset, and the picture swings if
    /// asked.
    /// </summary>
    public void ShowSelectedGalleryItem(bool swingPic = false, bool hasReplayData = false)
    {
        // Closed first so the popup's hidden objects are restored before the screen takes over.
        CloseMultiClassPopup();

        AnalyticsManager.Instance.shownGalleryEngagement = true;
        AnalyticsManager.Instance.LogEvent("SGI:Open", -1f);
        AnalyticsManager.Instance.LogScreen("selectedGalleryItem");
        selectedGalleryItemRoot.SetActive(true);
        SelectedGalleryItem.Instance.ToggleItemsOnSelectedGalleryScreen(false);
        ReferenceManagerStart.Instance.helpButton.SetActive(false);
        SelectedGalleryItem.Instance.UpdateInfo(SocialManager.Instance.banComments);
        galleryRoot.SetActive(false);

        // The UI-bars home camera is disabled fully: camera, its UICamera input and its
        // GameObject. HideSelectedGalleryItem turns all three back on.
        if (ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null)
        {
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = false;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = false;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(false);
        }

        if (currentGallery == buttonMyDesigns)
        {
            UserSettings.Instance.profileSortTabsParent.SetActive(false);
        }

        // Any running hinge tween is stopped and the rotation reset, so a new punch does not add
        // onto a previous swing.
        iTween.Stop(SelectedGalleryItem.Instance.itemHinge[SelectedGalleryItem.Instance.visibleIdx]);
        SelectedGalleryItem.Instance.itemHinge[SelectedGalleryItem.Instance.visibleIdx].transform.localRotation = Quaternion.identity;

        if (swingPic)
        {
            iTween.PunchRotation(SelectedGalleryItem.Instance.itemHinge[SelectedGalleryItem.Instance.visibleIdx], iTween.Hash("z", 1.9f, "islocal", true, "time", 2.0f));
        }
    }

    /// <summary>
    /// Closes the selected item screen and returns to the gallery. It cancels comments and purchase
    /// state, restores the home or competition cameras, prompts the curator by how many designs the
    /// user owns, and frees the snapshot when memory is low.
    /// </summary>
    public void HideSelectedGalleryItem(bool ignoreHomeScreenCameras = false, bool dontShowHero = false, bool ignoreCompetitionCameras = false)
    {
        SelectedGalleryItem.Instance.CancelComment();
        SelectedGalleryItem.Instance.ResetPurchaseState();
        SelectedGalleryItem.Instance.ToggleItemsOnSelectedGalleryScreen(true, dontShowHero);
        SelectedGalleryItem.Instance.buyDesignPanel.SetActive(false);
        SelectedGalleryItem.Instance.myDesignsHighlight.SetActive(false);

        bool inCompetition = currentModule == EnuDesignType.Competition;

        galleryRoot.SetActive(true);

        // Home-bar cameras come back unless in a competition or told to skip them. They always
        // come back when the My Designs tab is selected. In a competition the competition sort
        // buttons and home page camera are restored instead.
        if ((!inCompetition && ReferenceManagerStart.Instance.uiBarsHomeScreenCamera != null && !ignoreHomeScreenCameras) || HomeMenu.Instance.myDesignsTab.isSelected)
        {
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.enabled = true;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.GetComponent<UICamera>().enabled = true;
            ReferenceManagerStart.Instance.uiBarsHomeScreenCamera.gameObject.SetActive(true);
        }
        else if (inCompetition && !ignoreCompetitionCameras)
        {
            ReferenceManagerStart.Instance.competitionSortButtons.SetActive(true);
            ReferenceManagerStart.Instance.homePageCamera.enabled = true;
            ReferenceManagerStart.Instance.homePageCamera.GetComponent<UICamera>().enabled = true;
            ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive(true);
        }

        // Curator message by owned count: 0 or 1 is ShowNone, 2 to 4 ShowSome, 5 or more ShowLots.
        // The count includes soft-deleted designs.
        if (currentGallery == buttonMyDesigns)
        {
            if (ownedDesigns.Count <= 1)
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowNone");
            }
            else if (ownedDesigns.Count < 5)
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowSome");
            }
            else
            {
                ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("ShowLots");
            }
        }

        if (SelectedGalleryItem.Instance.addCommentExtendedPanel[SelectedGalleryItem.Instance.visibleIdx].activeSelf)
        {
            SelectedGalleryItem.Instance.CancelComment();
        }

        SelectedGalleryItem.Instance.designImage[SelectedGalleryItem.Instance.visibleIdx].mainTexture = null;

        selectedGalleryItemRoot.SetActive(false);

        // Below 15 MB free, the selected design's snapshot texture is destroyed when the screen
        // closes.
        if (PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024) && selectedDesign != null && selectedDesign.snapshotTexture != null)
        {
            UnityEngine.Object.Destroy(Instance.selectedDesign.snapshotTexture);
            selectedDesign.snapshotTexture = null;
        }

        SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].Clear();
        curatorSpeechBubble.Hide();
    }

    /// <summary>
    /// Starts ChangeGalleryWhenLoaded as a coroutine.
    /// </summary>
    public void StartChangeGalleryWhenLoaded(UIButtonSelectable galleryButton)
    {
        StartCoroutine(ChangeGalleryWhenLoaded(galleryButton));
    }

    /// <summary>
    /// Switches gallery, waiting first for owned designs to arrive when opening My Designs online.
    /// </summary>
    public IEnumerator ChangeGalleryWhenLoaded(UIButtonSelectable galleryButton)
    {
        if (galleryButton == buttonMyDesigns)
        {
            ShowLoadingIndicator();
            createNewDesignInfoPanel.SetActive(false);
            isOtherUserDesigns = false;
            
            // The wait checks the connection every frame, so going offline ends it and shows what
            // is held locally.
            while (HandleSocialEvents.Instance.isWaitingForOwnedDesigns && SocialManager.Instance.m_bIsConnectedToInternet)
            {
                yield return null;
            }
        }

        ChangeGallery(galleryButton, true);
    }

    /// <summary>
    /// Switches the grid to a gallery tab. It resets the grid, updates tab selection and the back
    /// label, stops pending draws, and optionally clears the search box. My Designs is then drawn
    /// from owned designs. Other galleries reuse cached search results when nothing changed, or
    /// submit a new search, using a competition query for current entries.
    /// </summary>
    public void ChangeGallery(UIButtonSelectable galleryButton, bool clearCurrentSearch = true, bool hallOfFame = false)
    {
        if(MakerAssets.showTimeStamps)
        {
            Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + " - DesignManager->ChangeGallery beginning - changing to " + galleryButton.name + " from " + (Instance.currentGallery!= null ? Instance.currentGallery.name : "none") + " previous " + (previousGallery != null ? previousGallery.name : "none"));
        }

        ShowLoadingIndicator();
        UpdateDesignButtons(hallOfFame, galleryButton == buttonMyDesigns);
        createNewDesignInfoPanel.SetActive(false);
        // The third ResetGallery argument is its dontShowHero flag, true for every gallery except
        // My Designs.
        bool fillWithNull = galleryButton != buttonMyDesigns;
        // The reset runs before any new results, so a previous gallery's cells never stay visible.
        ResetGallery(false, false, fillWithNull);

        if (galleryButton == buttonMyDesigns)
        {
            galleryButton.ChangeSelection(true);
            if (!galleryRoot.activeSelf)
            {
                galleryRoot.SetActive(true);
            }
            isOtherUserDesigns = false;
        }

        else if (galleryButton == buttonLikedDesigns)
        {
            buttonGallery.ChangeSelection(false);
            isOtherUserDesigns = false;
            if(backButtonLabel)
            {
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel1");
                }
                else
                {
                    backButtonLabel.text = "My Favourites";
                }
            }
        }
        else if (galleryButton == buttonOtherUsersDesigns)
        {
            buttonGallery.ChangeSelection(false);
            buttonLikedDesigns.ChangeSelection(false);
            isOtherUserDesigns = true;

        }
        else
        {
            buttonGallery.ChangeSelection(true);
            buttonLikedDesigns.ChangeSelection(false);
            isOtherUserDesigns = false;
            if (!galleryRoot.activeSelf)
            {
                galleryRoot.SetActive(true);
            }
            if (backButtonLabel)
            {
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    backButtonLabel.text = LanguageManager.Instance.GetTextValue("GalleryPanel15");
                }
                else
                {
                    backButtonLabel.text = "All Designs";
                }
            }
        }

        if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
        {
            backButtonLabel.text = ArabicFixer.Fix(backButtonLabel.text, false, false);
        }

        // Every draw coroutine still pending is stopped, and the list emptied.
        foreach (IEnumerator thisIenumerator in _showDesignsIEnumerators)
        {
            if (thisIenumerator != null)
            {
                StopCoroutine(thisIenumerator);
            }
        }
        _showDesignsIEnumerators.Clear();

        // Clearing resets the input, its label and the previous query, and hides the clear-results
        // button.
        if (clearCurrentSearch)
        {
            Search.Instance.input.value = string.Empty;
            Search.Instance.input.label.text = string.Empty;
            Search.Instance.sPreviousInputText = string.Empty;
            buttonClearResultsObject.SetActive(false);
        }

        // Captured after the search box may have been cleared, so it describes the options the new
        // gallery will use.
        string prevSearchOptions = Search.Instance.GetCurrentSearchOptions(hallOfFame);

        // Entering My Designs online from another gallery records where to return and the options
        // that gallery used, so coming back can reuse its results.
        if (galleryButton == buttonMyDesigns && SocialManager.IsConnectedToInternet && onlineLastGalleryChange && currentGallery != buttonMyDesigns)
        {
            previousGallery = currentGallery;
            searchOptionsWhenSwitchingGalleries = previousSearchOptions;
        }
        // The other-users gallery does not replace currentGallery, so the tab that led there stays
        // the current one.
        if (galleryButton != buttonOtherUsersDesigns)
        {
            currentGallery = galleryButton;
        }

        // My Designs is drawn locally. The loading label shows while owned designs are still
        // expected from the server.
        if (galleryButton == buttonMyDesigns)
        {
            ShowFilteredOwnedDesigns();
            ownedDesignsLoadingLabel.SetActive(HandleSocialEvents.Instance.isWaitingForOwnedDesigns);
        }
        else
        {
            ownedDesignsLoadingLabel.SetActive(false);
            // Returning to the recorded gallery with the same search options and module type
            // redraws cached searchedDesigns without a server call.
            if (previousGallery == galleryButton && searchOptionsWhenSwitchingGalleries == prevSearchOptions && Search.Instance.nPreviousType == currentModuleTypeSelected)
            {
                StartShowDesigns(searchedDesigns);
            }
            else
            {
                ClearSearchedDesigns();

                string searchText = Search.Instance.sPreviousInputText;
                string description = Search.Instance.sPreviousSearchDescription;

                // Current competition entries are fetched with a _cid query built from the
                // competition ID, titled with the competition name. ConfigureGalleryForSearch
                // recognises cid queries.
                if (currentModule == EnuDesignType.Competition && !Instance.buttonHallOfFame.isSelected)
                {
                    searchText = "_cid" + Competition.Instance.currentCompetitionDetails.id;
                    description = Competition.Instance.currentCompetitionDetails.title;
                }

                Search.Instance.OnSubmit(searchText, description);
            }

            // The return point is used only once. Any other gallery change forgets it.
            previousGallery = null;
        }

        // Saved for the next switch, which may record it as the options to return to.
        previousSearchOptions = Search.Instance.GetCurrentSearchOptions(hallOfFame);
    }

    /// <summary>
    /// Shows a message when the grid is empty: an invite to create when My Designs is empty without
    /// a search, a liked-designs message for the liked tab, and a no-results message otherwise.
    /// Maker3D uses localised texts with the item word in place of the arg placeholder.
    /// </summary>
    void FinishChangingTheGallery(bool galleryItemsExist)
    {
        if (!galleryItemsExist)
        {
            string itemText = "designs";
            itemText = LanguageManager.Instance.GetTextValue("DetailsPanel24");

            if (HomeMenu.Instance.myDesignsTab.isSelected && Search.Instance.sPreviousInputText == string.Empty)
            {
                string text = LanguageManager.Instance.GetTextValue("DetailsPanel22").Replace("<arg>", itemText);
                createNewDesignInfoLabel.text = text;
            }
            else if (buttonLikedDesigns.isSelected)
            {
                string text = string.Empty;
                if (SocialManager.IsConnectedToInternet)
                {
                    text = "You have not liked any " + itemText + ".";
                }
                else
                {
                    text = "You are offline and we cannot find any liked " + itemText + ".";
                }

                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    if (SocialManager.IsConnectedToInternet)
                    {
                        text = LanguageManager.Instance.GetTextValue("DetailsPanel23").Replace("<arg>", itemText);
                    }
                    else
                    {
                        text = LanguageManager.Instance.GetTextValue("DetailsPanelLikedOffline").Replace("<arg>", itemText);
                    }
                }

                createNewDesignInfoLabel.text = text;
            }
            else
            {
                string text = "There were no " + itemText + " found for your search.";
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    text = LanguageManager.Instance.GetTextValue("DetailsPanel21").Replace("<arg>", itemText);
                }
                createNewDesignInfoLabel.text = text;
            }

            if (SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
            {
                createNewDesignInfoLabel.text = ArabicFixer.Fix(createNewDesignInfoLabel.text, false, false);
            }

            // The panel is shown only when a message was produced.
            createNewDesignInfoPanel.SetActive((createNewDesignInfoLabel.text != string.Empty));
        }
        else
        {
            createNewDesignInfoPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Closes the popup only when open, so calling it while closed does not open it.
    /// </summary>
    public void CloseMultiClassPopup()
    {
        if (_multiClassVisible)
        {
            ToggleMultiClassPopup(false);
        }
    }

    /// <summary>
    /// Opens or closes the multi-class popup. Opening runs ShowMultiClassPopupCoroutine. Closing
    /// destroys the class buttons, restores the hidden objects and the class button label, and
    /// moves the button back to x 726, tweened or instantly.
    /// </summary>
    public void ToggleMultiClassPopup(bool withTween)
    {
        if (!_multiClassVisible)
        {
            StartCoroutine(ShowMultiClassPopupCoroutine());
        }
        else
        {
            // Children are destroyed from last to first, so removal does not shift indexes still
            // to be visited.
            for (int i = popupMultipleClassButtonParent.childCount - 1; i >= 0; i--)
            {
                Destroy(popupMultipleClassButtonParent.GetChild(i).gameObject);
            }

            SwitchClassButton(true);
            foreach (GameObject obj in disableForMultipleClassPanel)
            {
                obj.SetActive(true);
            }
            multiClassPopup.SetActive(false);

            if (withTween)
            {
                iTween.MoveTo(buttonClass.gameObject, iTween.Hash("x", 726, "islocal", true, "time", .35f, "easeType", "easeOutCubic"));
            }
            else
            {
                buttonClass.transform.localPosition = new Vector2(726, 0);
            }
        }

        // Flipped after either branch has started, while the opening coroutine may still be
        // running.
        _multiClassVisible = !_multiClassVisible;
    }

    /// <summary>
    /// With multiple classes the extension shows, the button lifts 2 units and reads the generic
    /// class label. Otherwise it shows the active Google class's title, or the user's class name
    /// when none is active.
    /// </summary>
    void SwitchClassButton(bool multiClass)
    {
        buttonClassMultipleExtension.SetActive(multiClass);
        buttonClass.transform.localPosition = new Vector2(buttonClass.transform.localPosition.x, multiClass ? 2 : 0);
        if (!multiClass)
        {
            string buttonText = SocialManager.Instance.GetActiveGoogleClass() != null ? SocialManager.Instance.GetActiveGoogleClass().title : UserSettings.Instance.GetClassName;
            buttonClass.GetComponentInChildren<UILabel>().text = buttonText;
        }
        else
        {
            buttonClass.GetComponentInChildren<UILabel>().text = LanguageManager.Instance.GetTextValue("ButtonLabelClass");
        }
    }

    /// <summary>
    /// Builds the class picker. It hides covered UI, moves the class button left to x 642, and
    /// after 0.15 s shows the popup. It adds a button for the code class when a Google class is
    /// active, then one per inactive Google class, sliding each into an 84-unit slot.
    /// </summary>
    public IEnumerator ShowMultiClassPopupCoroutine()
    {
        foreach (GameObject obj in disableForMultipleClassPanel)
        {
            obj.SetActive(false);
        }
        
        SwitchClassButton(false);

        // The popup appears 0.15 s into this 0.35 s slide.
        iTween.MoveTo(buttonClass.gameObject, iTween.Hash("x", 642, "islocal", true, "time", .35f, "easeType", "easeOutCubic"));

        yield return new WaitForSeconds(.15f);

        multiClassPopup.SetActive(true);

        // The code class only needs its own button when a category is set and a Google class is
        // currently active. Otherwise the code class is already the active selection.
        bool createMEClass = UserSettings.Instance.GetCategoryID() != 0 && SocialManager.Instance.GetActiveGoogleClass() != null;

        if (createMEClass)
        {
            GameObject meClassButton = NGUITools.AddChild(popupMultipleClassButtonParent.gameObject, classButtonPrefab);
            meClassButton.GetComponent<UISprite>().spriteName = "MAK_Gallery Buttons-Class";
            meClassButton.GetComponentInChildren<UILabel>().text = UserSettings.Instance.classNameLabel.text;
            EventDelegate onClickMe = new EventDelegate(this, "SelectClass");
            // A null parameter means "select the code class" in SelectClass.
            onClickMe.parameters[0] = new EventDelegate.Parameter(null);
            meClassButton.GetComponent<UIButton>().onClick.Add(onClickMe);

            iTween.MoveTo(meClassButton, iTween.Hash("x", 84, "islocal", true, "time", .5f, "easetype", "easeOutCubic"));

        }

        int created = 0;

        for (int i = 0; i < SocialManager.Instance.googleClasses.Count; i++)
        {
            GoogleClass googleClass = SocialManager.Instance.googleClasses[i];

            if (SocialManager.Instance.GetActiveGoogleClass() == googleClass)
            {
                continue;
            }

            GameObject classButton = NGUITools.AddChild(popupMultipleClassButtonParent.gameObject, classButtonPrefab);
            EventDelegate onClick = new EventDelegate(this, "SelectClass");
            onClick.parameters[0] = new EventDelegate.Parameter(googleClass);
            classButton.GetComponent<UIButton>().onClick.Add(onClick);
            // Slots are 84 units apart. With the code class button at 84, Google classes go to
            // 168, 252 and so on; without it they start at 84.
            float xpos = (created + (createMEClass ? 2 : 1)) * 84;
            iTween.MoveTo(classButton, iTween.Hash("x", xpos, "islocal", true, "time", .5f, "easetype", "easeOutCubic"));
            created++;

            StartCoroutine(SetLabel(googleClass.title, classButton.GetComponentInChildren<UILabel>()));
        }
    }

    /// <summary>
    /// Sets a label's text three frames after it is called.
    /// </summary>
    private IEnumerator SetLabel(string text, UILabel label)
    {
        yield return null;
        yield return null;
        yield return null;
        label.text = text;
    }

    /// <summary>
    /// Makes a Google class active, or the code class when null. The old active class is cleared,
    /// the search results dropped and the search resubmitted from index 0 for the new class, and
    /// the icon switched. The popup closes in every case.
    /// </summary>
    public void SelectClass(GoogleClass googleClass)
    {
        // Choosing the class that is already active only closes the popup, with no new search.
        if (SocialManager.Instance.GetActiveGoogleClass() != googleClass)
        {

            GoogleClass activeGoogleClass = SocialManager.Instance.GetActiveGoogleClass();
            if (activeGoogleClass != null)
            {
                activeGoogleClass.isActive = false;
            }

            if (googleClass != null)
            {
                googleClass.isActive = true;
            }


            // Results are cleared before resubmitting, so no result from the old class can remain.
            searchedDesigns.Clear();

            Search.Instance.OnSubmit(Search.Instance.sPreviousInputText, true, 0);
        
            buttonClassIcon.spriteName = googleClass == null ? "MAK_Gallery Buttons-Class" : "google-classroom64";
        }

        ToggleMultiClassPopup(true);
    }

    /// <summary>
    /// Leaves the gallery toward the competition zone or the challenge screen, whichever led here,
    /// and turns off home-screen cameras.
    /// </summary>
    public void LeaveGallery()
    {
        if (currentModule == EnuDesignType.Competition)
        {
            Competition.Instance.browsingCompetitionEntries = false;
            Competition.Instance.DisplayCompetitionZone(true);
        }
        else if (ChallengeManager.Instance.cameThroughChallenge)
        {
            ChallengeManager.Instance.ShowChallengeScreen(false);
        }

        EventManager.EnableHomeScreenCameras(false);
    }

    /// <summary>
    /// Hides gallery-only objects and scope and competition options, shows sorting only when
    /// online, pins the sort bar at x 60, and records that My Designs is in view.
    /// </summary>
    public void SetUIBarsToMyDesigns()
    {
        foreach (GameObject thisObject in objectsToDisableForMyDesigns)
        {
            thisObject.SetActive(false);
        }

        searchCompetitionOptions.SetActive(false);
        searchScopeOptions.SetActive(false);
        searchSortOptions.SetActive(SocialManager.IsConnectedToInternet);
        searchSortOptions.transform.localPosition = new Vector2(60.0f, 0);

        inMyDesignsView = true;
    }

    /// <summary>
    /// Reverse of SetUIBarsToMyDesigns: objects come back and UpdateDesignButtons lays out the
    /// normal gallery bars.
    /// </summary>
    public void SetUIBarsToGallery()
    {
        foreach (GameObject thisObject in objectsToDisableForMyDesigns)
        {
            thisObject.SetActive(true);
        }

        UpdateDesignButtons();

        inMyDesignsView = false;
    }

    public void CloseTutorialPrompt()
    {
        UserSettings.Instance.UpdateProfileButton(true, true);
        UserSettings.Instance.CheckLevelUp();
    }

    /// <summary>
    /// The indicator hides two frames later rather than at once.
    /// </summary>
    public void HideLoadingIndicator()
    {
        StartCoroutine(HideLoadingIndicatorAfterDelay());
    }

    IEnumerator HideLoadingIndicatorAfterDelay()
    {
        yield return null;
        yield return null;
        if (loadingIndicator)
        {
            loadingIndicator.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Always shows the standard indicator.
    /// </summary>
    public void ShowLoadingIndicator(bool blackWithNoSpinner = false)
    {
        loadingIndicator.gameObject.SetActive(true);
    }

    /// <summary>
    /// Prepares editor panels and objects for a design type. It records ownership, sets the default
    /// colour the first time, applies the saved platform size for non-voxel types, and enables the
    /// objects and slide panels for the shape, doodler or voxel families. Panels are only editable
    /// where ShouldBeEditable allows.
    /// </summary>
    public void ConfigureEditor(EnuDesignType designType, bool isDesignOwner = false)
    {
        ownerOfCurrentDesign = isDesignOwner;

        ReferenceManagerStart.Instance.shape3DGridScrollBar.gameObject.SetActive(designType != EnuDesignType.Gears);

        if (ReferenceManagerStart.Instance.currentColor == null) // selecting first colour only happens first time editor is loaded
        {
            ReferenceManagerStart.Instance.SetCurrentColor(ReferenceManagerStart.Instance.paletteButtons[0].transform, true);
        }

        if (SocialManager.Instance.isImageMaker)
        {
            TurnOnEditorLights();
        }

        if (ReferenceManagerStart.Instance.plateVisibilityButton)
        {
            ReferenceManagerStart.Instance.plateVisibilityButton.gameObject.SetActive(designType != EnuDesignType.Gears);
        }

        if (designType != EnuDesignType.Voxel) // voxel fetches size from design - set by player in editor
        {
            // Sizes come from PlayerPrefs, 80 by default for each side.
            int yPlatformSize = PlayerPrefs.GetInt("PlatformSizeX", 80);
            int xPlatformSize = PlayerPrefs.GetInt("PlatformSizeY", 80);
            SetPlatformSize(xPlatformSize, yPlatformSize);
        }

        // Shape-family types share one layout, with the avatar object only for Avatar. The
        // platform shows only when visible, not for Gears or Hero, and in competitions only when
        // editing is allowed or a new entry is being made.
        if (designType == EnuDesignType.Shaper || designType == EnuDesignType.NoModule || designType == EnuDesignType.ToyDesigner || designType == EnuDesignType.Gears || designType== EnuDesignType.Avatar||designType == EnuDesignType.Hero)
        {
            if (ReferenceManagerEditor.Instance.avatarObject) ReferenceManagerEditor.Instance.avatarObject.SetActive(designType == EnuDesignType.Avatar);
            if (ReferenceManagerEditor.Instance.doodlerObject) ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
            if (ReferenceManagerEditor.Instance.voxelObject) ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
            // This condition reads currentModule while the object check uses designType, so
            // opening a non-competition design while in competition mode still follows the
            // competition rule.
            if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(platformVisible && designType != EnuDesignType.Gears && (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign() || Competition.Instance.creatingNewEntry) && !(designType == EnuDesignType.Hero));
            
            if (designType != EnuDesignType.Avatar)
            {
                foreach (GameObject thisObject in ReferenceManagerStart.Instance.completeChallenge3DPanelObjects)
                {
                    thisObject.SetActive(ChallengeManager.Instance.activeChallenge != null);
                }
            }

            if (designType == EnuDesignType.Hero)
            {
                ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive(false);
                ReferenceManagerStart.Instance.heroPanel.SetActive(ShouldBeEditable());

                if (ReferenceManagerSplash.Instance.editorHero != null)
                {
                    ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
                }
            }
            else
            {
                ReferenceManagerStart.Instance.heroPanel.SetActive(false);
                ReferenceManagerStart.Instance.slidePanel3D.gameObject.SetActive(ShouldBeEditable());
            }

            // toggle avatar slide panel
            if(designType == EnuDesignType.Avatar)
            {
                ReferenceManagerStart.Instance.buttonAttributes.gameObject.SetActive(true);
            }
        }
        else if (designType == EnuDesignType.Doodler)
        {
            ReferenceManagerStart.Instance.heroPanel.SetActive(false);
            if (ReferenceManagerEditor.Instance.avatarObject) ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
            if (ReferenceManagerEditor.Instance.doodlerObject) ReferenceManagerEditor.Instance.doodlerObject.SetActive(true);
            if (ReferenceManagerEditor.Instance.voxelObject) ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
            if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(platformVisible && (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()));

            // The doodler panel is offered only to the owner on a normal load. Replays, AR, games
            // and templates hide it.
            bool doodlerCustomNotAvailable = isDesignOwner && designLoadReason == DesignLoadReason.normal;
            ReferenceManagerStart.Instance.slidePanelDoodler.gameObject.SetActive(doodlerCustomNotAvailable);

            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        }
        else if (designType == EnuDesignType.Voxel)
        {
            ReferenceManagerStart.Instance.heroPanel.SetActive(false);
            if (ReferenceManagerEditor.Instance.avatarObject) ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
            if (ReferenceManagerEditor.Instance.doodlerObject) ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
            if (ReferenceManagerEditor.Instance.voxelObject) ReferenceManagerEditor.Instance.voxelObject.SetActive(true);
            if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(platformVisible && (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()));
            bool voxelPanelNotAvailable = isDesignOwner && designLoadReason == DesignLoadReason.normal;
            // The voxel panel is reset before it is shown, and it is slid in when it would not be
            // visible otherwise.
            ReferenceManagerStart.Instance.SwitchVoxelPanel(false);
            ReferenceManagerStart.Instance.slidePanelVoxel.gameObject.SetActive(voxelPanelNotAvailable);
            if (!ReferenceManagerStart.Instance.slidePanelVoxel.WillBeVisible)
            {
                ReferenceManagerStart.Instance.slidePanelVoxel.StartSliding();
            }

            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);

            ReferenceManagerStart.Instance.viewportColorOptions.topLeft = ReferenceManagerStart.Instance.voxelColorTopLeft;
            ReferenceManagerStart.Instance.viewportColorOptions.bottomRight = ReferenceManagerStart.Instance.voxelColorBottomRight;
        }

        // Bounds bars show only for voxel designs and never in the image maker app.
        foreach (GameObject thisObject in ReferenceManagerEditor.Instance.baseBoundsBars)
        {
            thisObject.SetActive(designType == EnuDesignType.Voxel && !SocialManager.Instance.isImageMaker);
        }

        // The orbit camera always targets the platform pivot, whatever the design type.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().target = ReferenceManagerEditor.Instance.cameraOrbitTargetPlatform;
    }

    public void TurnOnEditorLights()
    {
        ReferenceManagerEditor.Instance.platformLight.enabled = true;
        ReferenceManagerEditor.Instance.directionalLighting.SetActive(true);
    }

    /// <summary>
    /// The user's hero design: the temporary hero during hero creation, else the first live owned
    /// Hero design, or the product creator's design in the image maker app. Returns null if none is
    /// found.
    /// </summary>
    public DesignInfo GetUserHero()
    {
        if (!SocialManager.Instance.isImageMaker)
        {
            // A temporary hero takes priority, so hero editing during sign-up never touches owned
            // designs.
            if (LoginManager.Instance.EditingTempHero)
            {
                return LoginManager.Instance.TempHeroData;
            }
            else
            {
                foreach (DesignInfo design in ownedDesigns)
                {
                    if (!design.isDeleted && design.designType == EnuDesignType.Hero)
                    {
                        return design;
                    }
                }
            }
        }
        else if (ProductCreator.Instance != null)
        {
            return ProductCreator.Instance.currentDesign;
        }

        return null;
    }

    /// <summary>
    /// Completes a load that was waiting for data. Editor cameras replace home ones, the selected
    /// item screen closes, the canvas is filled, and the editor is finished as ready.
    /// </summary>
    public void FinishLoadingDesign()
    {
        EventManager.EnableHomeScreenCameras(false);
        EventManager.EnableEditorCameras(true);

        if (Instance.selectedGalleryItemRoot.activeSelf)
        {
            Instance.selectedGalleryItemRoot.SetActive(false);
        }

        ShapeManager.Instance.StartFillCanvas();

        FinishGoingToEditor(true);
        gettingMeshesForDesign = false;
    }

    /// <summary>
    /// Reopens a design after its data arrived, choosing the path from the receiver's object name.
    /// Copy, customise, expand, competition, locked-challenge and template game sources open with
    /// Customise, while edit, challenge, settings, replay, AR and game sources open with Edit. Any
    /// other receiver triggers the shape editor's save dialog, or a save to disk in the image maker
    /// app.
    /// </summary>
    public void RetryLoadingDesign(GameObject receiver, DesignInfo designInfo = null)
    {
        // Order matters: locked challenge designs and game templates are caught here as Customise
        // before the broader challenge_ and Game prefixes below map to Edit.
        if (receiver.name == "copy_me" || receiver.name.Contains("Customise") || receiver.name == "Button (Expand)" 
            || receiver.name == "competition_manager" || (receiver.name == "challenge_manager" && designInfo != null && designInfo.locked)
            || receiver.name == "Button (Copy)" || (receiver.name.StartsWith("Game") && designLoadReason == DesignLoadReason.editTemplate))
        {
            StartGoToEditor("Customise", receiver);
        }
        else if (receiver.name == "Button (Edit)" || receiver.name.StartsWith("challenge_") || receiver.name == "User Settings" || receiver.name == "Button (Replay)" || receiver.name == "Button (AR)" || receiver.name.StartsWith("Game"))
        {
            StartGoToEditor("Edit", receiver);
        }
        else
        {
            // In this fallback, the disk save only runs when the shape editor is not open.
            if (ShapeEditor.IsShapeEditorEnabled)
            {
                ShapeEditor.Instance.ShowSaveDialog();
            }
            if (!ShapeEditor.IsShapeEditorEnabled && SocialManager.Instance.isImageMaker)
            {
                EventManager.SaveToDisk(ShapeManager.Instance.GetDesign().globalUID, ShapeManager.Instance.GetDesign().title, ShapeManager.Instance.GetDesign().designType);
            }
        }
    }

    /// <summary>
    /// Starts GoToEditor as a coroutine, because loading may wait for challenges, frames or the
    /// hero.
    /// </summary>
    public void StartGoToEditor(string action, GameObject button, bool showChallengeDescription = false, EnuDesignType setModule = EnuDesignType.NoModule)
    {
        StartCoroutine(GoToEditor(action, button, showChallengeDescription, setModule));
    }

    /// <summary>
    /// Opens the editor. Edit and Customise use selectedDesign, Resume reopens the last edited
    /// design, and anything else creates a new design of the given or current module. It links any
    /// challenge and sets ownership, configures the editor, and loads the design or requests its
    /// data. After two frames it refreshes the owner's tool panels and starts a replay if one was
    /// requested.
    /// </summary>
    IEnumerator GoToEditor(string action, GameObject button, bool showChallengeDescription, EnuDesignType setModule)
    {
        if (SelectedGalleryItem.Instance)
        {
            SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator();
        }

        ShapeManager.SetVectorLineCamera(ReferenceManagerStart.Instance.otherUICamera);

        // Two frames pass after the loading indicator is shown, before the heavier work below.
        yield return null;
        yield return null;

        // Drawers are filled once, and only when no data is pending and no temporary hero is being
        // made.
        if (!PopulateAssets.Instance.hasPopulatedDrawers && !HandleSocialEvents.Instance.IsWaitingForData && !LoginManager.Instance.EditingTempHero)
        {
            PopulateAssets.Instance.PopulateItemsInDrawers();
        }
        if (NotificationsManager.Instance != null && NotificationsManager.Instance.cameThroughNotification)
        {
            NotificationsManager.Instance.cameThroughNotification = false;
        }

        bool isDesignOwner = false;
        EnuDesignType designType;

        // Edit and Customise without a selected design fall through to the create branch.
        if (selectedDesign != null && (action == "Customise" || action == "Edit"))
        {
            // A challengeType and linkedId above -1 mean the design is linked to a challenge that
            // becomes active.
            if (selectedDesign.challengeType > -1 && selectedDesign.linkedId > -1)
            {
                Challenge linkedChallenge = null;

                // Challenge type 3 is fetched with GetCustomChallenge, and the coroutine waits for
                // it. Other types are looked up by design ID and, for owners only, loaded by type
                // and ID when not found.
                if (selectedDesign.challengeType == 3)
                {
                    yield return StartCoroutine(ChallengeManager.Instance.GetCustomChallenge(selectedDesign.linkedId));
                    linkedChallenge = ChallengeManager.Instance.customChallenge;
                }
                else
                {
                    linkedChallenge = ChallengeManager.Instance.GetChallengeByDesignId(selectedDesign.globalUID);
                    if (linkedChallenge == null && ownerOfCurrentDesign)
                    {
                        linkedChallenge = ChallengeManager.Instance.LoadChallenge(selectedDesign.challengeType, selectedDesign.linkedId);
                    }
                }

                if (linkedChallenge != null)
                {
                    ChallengeManager.Instance.activeChallenge = linkedChallenge;
                }
            }

            designType = selectedDesign.designType;
            // Ownership means one of three things: editing the temporary hero; being the author
            // and either customising or the design is unlocked; or a tutorial game is active.
            // Customising your own locked design still counts as ownership.
            isDesignOwner = LoginManager.Instance.EditingTempHero
                || (selectedDesign.authorID == SocialManager.Instance.m_nUserID && (action == "Customise" || !selectedDesign.locked))
                || (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial);
        }
        else if (action == "Resume" && ShapeManager.Instance.lastEditedDesignId != string.Empty)
        {
            selectedDesign = GetDesign(ShapeManager.Instance.lastEditedDesignId); // the design resumed is the one read below
            // The resumed design comes from GetDesign, so it may come from any list GetDesign
            // searches. The challenge lookup below runs without the owner check used for Edit.
            Challenge linkedChallenge = null;
            if (selectedDesign.challengeType == 3)
            {
                yield return StartCoroutine(ChallengeManager.Instance.GetCustomChallenge(selectedDesign.linkedId));
                linkedChallenge = ChallengeManager.Instance.customChallenge;
            }
            else
            {
                linkedChallenge = ChallengeManager.Instance.GetChallengeByDesignId(selectedDesign.globalUID);
                if (linkedChallenge == null)
                {
                    linkedChallenge = ChallengeManager.Instance.LoadChallenge(selectedDesign.challengeType, selectedDesign.linkedId);
                }
            }

            if (linkedChallenge != null)
            {
                ChallengeManager.Instance.activeChallenge = linkedChallenge;
            }

            // Type and author come from a second GetDesign lookup of the same ID.
            designType = GetDesign(ShapeManager.Instance.lastEditedDesignId).designType;
            isDesignOwner = (GetDesign(ShapeManager.Instance.lastEditedDesignId).authorID == SocialManager.Instance.m_nUserID &&
                (action == "Customise" || !selectedDesign.locked));
        }
        else
        {
            // The create path uses setModule if given, otherwise the current module. It renames
            // the action to Create and grants ownership.
            designType = (setModule != EnuDesignType.NoModule) ? setModule : currentModule;
            action = "Create";
            isDesignOwner = true;
        }

        if (PrinterManager.Instance != null)
        {
            // New designs are not printable except in the Avatar module; loaded designs always
            // are.
            PrinterManager.Instance.SetDesignPrintable(action != "Create" || (currentModule == EnuDesignType.Avatar));
        }

     

        // Configured before loading, so panels match the design type and ownership when the canvas
        // fills.
        ConfigureEditor(designType, isDesignOwner);

        // Before drawers exist, the loading spinner shows in the shape or voxel panel.
        if (!PopulateAssets.Instance.hasPopulatedDrawers)
        {
            if (designType == EnuDesignType.Shaper && ShapePanelManager.Instance != null)
            {
                ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(true);
            }
            else if (designType == EnuDesignType.Voxel && VoxelPanelManager.Instance != null)
            {
                VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(true);
            }
        }

        if (ReferenceManagerEditor.Instance.doodlerPainter)
        {
            ReferenceManagerEditor.Instance.doodlerPainter.ClearModel();
            ReferenceManagerEditor.Instance.doodlerPainter.ClearCurves();
        }

        Debug.Log("GoToEditor in module " + designType + "with action " + action);

        DesignInfo canvasInfo = null;
        // For Edit and Customise the selected design is loaded, or its data is requested if not
        // yet held.
        if (action == "Customise" || action == "Edit")
        {
            canvasInfo = selectedDesign;
            // Customising someone's design outside game play marks it as a duplicate, which
            // changes how FinishGoingToEditor and LeaveEditor treat it.
            if (action == "Customise" && designLoadReason != DesignLoadReason.playGame)
            {
                duplicatedOthersDesign = true;
            }

            // If the selected instance lacks data, a copy found by GetDesign that has data is used
            // instead.
            if (!canvasInfo.isDataLoaded)
            {
                DesignInfo designToCheck = GetDesign(canvasInfo.globalUID);

                if (designToCheck != null && designToCheck.isDataLoaded)
                {
                    canvasInfo = designToCheck;
                }
            }

            if (canvasInfo.isDataLoaded)
            {
                if (ShapeManager.Instance != null)
                {
                    // LoadDesign's result is passed straight to FinishGoingToEditor, which does
                    // nothing when it is false.
                    bool designIsReady = ShapeManager.Instance.LoadDesign(canvasInfo, button, null, canvasInfo.designType, action == "Customise");
                    FinishGoingToEditor(designIsReady);
                }
                else
                {
                    ShowLoadingIndicator();
                    // Without a ShapeManager the editor scene is not loaded yet, so the design is
                    // queued on LoginManager to load after that scene.
                    LoginManager.Instance.SetDesignToLoadAfterLoadingEditorScene(button, canvasInfo.designType);
                }
            }
            else
            {
                // Data is requested with the button, or the competition object while browsing
                // entries, as receiver. RetryLoadingDesign, given such a receiver, chooses
                // Customise or Edit from its name.
                if (!Competition.Instance.browsingCompetitionEntries)
                {
                    SocialManager.Instance.GetDesignData(canvasInfo.globalUID, button);
                }
                else
                {
                    SocialManager.Instance.GetDesignData(canvasInfo.globalUID, Competition.Instance.gameObject);
                }
            }
        }
        else if (action == "Resume" && ShapeManager.Instance.lastEditedDesignId != string.Empty)
        {
            // Resume always loads as Shaper and not as a copy.
            canvasInfo = GetDesign(ShapeManager.Instance.lastEditedDesignId);
            bool designIsReady = ShapeManager.Instance.LoadDesign(canvasInfo, button, null, EnuDesignType.Shaper, false);
            FinishGoingToEditor(designIsReady);
        }
        else
        {
            // New designs use this manager as the load caller.
            GameObject caller = this.gameObject;

            if (ShapeManager.Instance != null)
            {
                if (designType == EnuDesignType.Avatar)
                {
                    Controller.Instance.ShowGenderPanel();
                }
                
                if (designType == EnuDesignType.Hero)
                {
                    // The new hero waits frame by frame until the editor hero exists, then loads
                    // the design ShapeManager already holds.
                    while (ReferenceManagerSplash.Instance.editorHero == null)
                    {
                        yield return null;
                    }
                    canvasInfo = ShapeManager.Instance.GetDesign();
                    bool isReady = ShapeManager.Instance.LoadDesign(canvasInfo, ChallengeManager.Instance.gameObject, null, EnuDesignType.Shaper, false);
                    FinishGoingToEditor(isReady);
                }
                else
                {
                    // A null design with the copy flag set creates an empty design of the chosen
                    // type.
                    bool designIsReady = ShapeManager.Instance.LoadDesign(null, caller, null, designType, true);
                    FinishGoingToEditor(designIsReady);
                }
            }
            else
            {
                ShowLoadingIndicator();
                LoginManager.Instance.SetDesignToLoadAfterLoadingEditorScene(caller, designType);
            }

            // A created design did not come from the gallery, so LeaveEditor will not reopen a
            // gallery item for it.
            designFromGallery = false;
        }

        // Two frames let the load settle before the panels below refresh.
        yield return null;
        yield return null;
        // Owners of shape, voxel or hero designs get their user categories or hero panel
        // refreshed. Avatar and Doodler are skipped, as are competition designs that cannot be
        // edited.
        if (designType != EnuDesignType.Avatar && designType != EnuDesignType.Doodler)
        {
            if (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign())
            {
                if (isDesignOwner)
                {
                    if (designType == EnuDesignType.Voxel)
                    {
                        World.Instance.modifyTerrain.SelectColour(ReferenceManagerStart.Instance.currentColor);

                        if (VoxelPanelManager.Instance != null)
                        {
                            VoxelPanelManager.Instance.RefreshUserCategories();
                        }

                        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().HandleDesignBoundsVisibilty();
                    }
                    else if (designType == EnuDesignType.Shaper || designType == EnuDesignType.ToyDesigner)
                    {
                        if (ShapePanelManager.Instance != null)
                        {
                            ShapePanelManager.Instance.RefreshUserCategories();
                        }
                    }
                    else if (designType == EnuDesignType.Hero)
                    {
                        HeroEditor.Instance.ResetPanel();
                    }
                }
            }
        }

        if (canvasInfo != null)
        {
            Debug.Log("Design " + canvasInfo.globalUID + (canvasInfo.isSynced ? " is synced" : " isnot synced"));
        }

        // A replay starts only once a design exists.
        if (designLoadReason == DesignLoadReason.showReplay && canvasInfo != null)
        {
            ReplayManager.Instance.StartReplay();
        }

        // Undo, redo and clear buttons are refreshed for both the shape and the voxel editors,
        // whichever is in use.
        ShapeManager.Instance.RefreshUndoRedoClearButtons();
        World.Instance.modifyTerrain.RefreshUndoRedoClearButtons();
    }

    /// <summary>
    /// Drops search and featured results to save memory, keeping the selected design as the single
    /// searched item when a cell is selected. The grid is reset while keeping the selection, and
    /// the current gallery moves to previousGallery.
    /// </summary>
    public void ClearGalleryItems()
    {
        ClearSearchedDesigns();
        ClearFeaturedDesigns();
        // The selected design is re-added after clearing, so the kept cell still has data behind
        // it.
        if (selectedDesign != null && selectedGalleryItem != null)
        {
            searchedDesigns.Add(selectedDesign);
        }
        ResetGallery(true);

        if (currentGallery != null)
        {
            previousGallery = currentGallery;
        }

        currentGallery = null;
    }

    /// <summary>
    /// Shows or hides the in-editor level shield; when shown, it takes the user's level and
    /// progress fill.
    /// </summary>
    public void UpdateEditorShield(bool visible)
    {
        ReferenceManagerSplash.Instance.inEditorElements.SetActive(visible);
        if (visible)
        {
            ReferenceManagerSplash.Instance.editorShieldLabel.text = UserSettings.Instance.userLevel.ToString();
            ReferenceManagerSplash.Instance.editorShieldSprite.fillAmount = UserSettings.Instance.GetPointsFillAmount();
        }
    }

    /// <summary>
    /// Finishes entering the editor when ready. It switches cameras and lights, shows challenge
    /// info, sets tools and tabs, handles buying or copying someone else's design, marks video,
    /// save or game steps, and logs analytics. A false argument makes it do nothing beyond logging.
    /// </summary>
    public void FinishGoingToEditor(bool isReady)
    {
        Debug.Log("FinishGoingToEditor. Isready: " + isReady);
        if (isReady)
        {
            AnalyticsManager.Instance.LogScreen("editor");
            

            TurnOnEditorLights();

            // The camera cube is for owners on a normal load, and in competitions only when
            // editing is allowed.
            if (ReferenceManagerSplash.Instance.cameraCubeController != null && ownerOfCurrentDesign)
            {
                if (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign())
                {
                    if (designLoadReason == DesignLoadReason.normal)
                    {
                        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
                    }
                }
            }

            DesignInfo currentCanvas = ShapeManager.Instance.GetDesign();

            // Without a canvas the current module stands in for the type.
            EnuDesignType designType = (currentCanvas != null) ? currentCanvas.designType : currentModule;

            // The challenge video button shows only when the active challenge has a non-empty URL.
            ReferenceManagerStart.Instance.watchChallengeVideoEditorButton.SetActive(ChallengeManager.Instance.activeChallenge != null
                && ChallengeManager.Instance.activeChallenge.url != null
                && ChallengeManager.Instance.activeChallenge.url != string.Empty);


            if (ChallengeManager.Instance.activeChallenge != null)
            {
                ReferenceManagerStart.Instance.challengeTitleLabel.text = ChallengeManager.Instance.activeChallenge.title;

                if(!string.IsNullOrEmpty(ChallengeManager.Instance.activeChallenge.description))
                {
                    // Escaped newline pairs in the description become real line breaks. With no
                    // description the subtitle is used.
                    ReferenceManagerStart.Instance.challengeDescriptionLabel.text = ChallengeManager.Instance.activeChallenge.description.Replace("\\n", "\n");
                }
                else
                {
                    ReferenceManagerStart.Instance.challengeDescriptionLabel.text = ChallengeManager.Instance.activeChallenge.subtitle;
                }

                Debug.Log("  Challenge: " + ChallengeManager.Instance.activeChallenge.Status + ", " + ChallengeManager.Instance.activeChallenge.challengeType);

                // The mark button is for curriculum challenges waiting for assessment while local
                // assessment is active.
                ReferenceManagerStart.Instance.challengeMarkButton.SetActive(ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum
                                                                             && ChallengeManager.Instance.activeChallenge.Status == "waiting" && LocalAssessmentManager.Instance.LocalAssessmentActive());
            }

            // A popup tutorial counts as active only when one exists for the active challenge's
            // English title.
            bool popupTutorialActive = ChallengeManager.Instance.activeChallenge != null && PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle);

            // On low memory, gallery and game lists are dropped before editing starts, to free
            // textures.
            if (PerfManager.Instance != null && (PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024)))
            {
                ClearGalleryItems();
                GameBrowser.Instance.ClearGames();
            }

            if (SelectedGalleryItem.Instance)
            {
                SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
            }

            EventManager.EnableHomeScreenCameras(false);
            EventManager.EnableEditorCameras(true);

            if (SelectedGalleryItem.Instance && Instance.selectedGalleryItemRoot.activeSelf)
            {
                Instance.selectedGalleryItemRoot.SetActive(false);
            }

            // The editor is flagged enabled after the cameras switch and before the tool state is
            // set up.
            ShapeManager.Instance.isEditorEnabled = true;
            if (TextPanelState.Instance != null)
            {
                TextPanelState.Instance.OnLayerSelect(null, false);
            }
            if (DimensionsManager.Instance != null)
            {
                ReferenceManagerStart.Instance.dimensionsButton.ChangeSelection(DimensionsManager.Instance._enabled);
            }

            ShapeManager.Instance.rotationHandlesOn = false;

            // Voxel designs show the dimension info when dimensions are on and reapply saved
            // dimensions.
            if (designType == EnuDesignType.Voxel)
            {
                ReferenceManagerStart.Instance.blockerUIDimensionInfo.SetActive(DimensionsManager.Instance._enabled);
                if (DimensionsManager.Instance._enabled)
                {
                    World.Instance.SetDimensionsFromData();
                }

                // The Add tool is selected automatically unless a tutorial game runs or the
                // challenge is one of four titled challenges. If it is already selected, the
                // blocker mode is reapplied instead.
                if ((GameMaker.Instance.activeGame == null || !GameMaker.Instance.activeGame.tutorial) && 
                    (ChallengeManager.Instance.activeChallenge == null || 
                    (ChallengeManager.Instance.activeChallenge.englishTitle != "Beard maker" && 
                    ChallengeManager.Instance.activeChallenge.englishTitle != "Open a present!" && 
                    ChallengeManager.Instance.activeChallenge.englishTitle != "Spooky painting" && 
                    ChallengeManager.Instance.activeChallenge.englishTitle != "Alien attack!")))
                {
                    if (!ReferenceManagerStart.Instance.selectableAdd.GetComponent<UIButtonSelectable>().isSelected)
                    {
                        ReferenceManagerStart.Instance.selectableAdd.OnClick();

                        ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
                        ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
                    }
                    else
                    {
                        ReferenceManagerStart.Instance.SelectedBlockerMode(ReferenceManagerStart.Instance.selectableAdd);
                    }
                }
            }
            else
            {
                // The dimensions button is enabled for all non-voxel types except ToyDesigner,
                // which needs the advanced control toggle on.
                ReferenceManagerStart.Instance.dimensionsButton.enabled = (designType != EnuDesignType.ToyDesigner || (ShapePanelManager.Instance && ShapePanelManager.Instance.advancedControlToggle.value)) ? true : false;
            }

            if (designType == EnuDesignType.Hero)
            {
                // Hero editing moves the hero to the Shapes layer and tilts it to face the editor
                // camera. LeaveEditor moves it back to the Hero layer.
                NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Shapes"));
                ReferenceManagerSplash.Instance.editorHero.transform.rotation = Quaternion.Euler(90, 180, 0);

                // During sign-up a hero tutorial starts. An empty hero gets its skin part cleared
                // into place, and an existing hero skips the tutorial's first step.
                if (LoginManager.Instance.EditingTempHero)
                {
                    PopupTutorials.Instance.StartPopupTutorial("hero");

                    if (HeroEditor.Instance.IsHeroEmpty())
                    {
                        HeroEditor.Instance.SelectPart(MeshType.SkinTop, "clear", null, false, ReferenceManagerSplash.Instance.editorHero);
                    }
                    else
                    {
                        PopupTutorials.Instance.ForceTutorialToFinishStep();
                    }
                }

                foreach (GameObject thisObject in HeroEditor.Instance.buyButtonLocks)
                {
                    if (thisObject)
                    {
                        thisObject.SetActive(LoginManager.Instance.EditingTempHero);
                    }
                }
            }

            ShapeManager.Instance.EvaluateMode();
            // Competitions show the description screen instead of tools when the design cannot be
            // edited.
            bool showCompetitionScreen = currentModule == EnuDesignType.Competition && !Competition.Instance.CanEditSelectedDesign();

            if (currentModule == EnuDesignType.Competition && Competition.Instance.zonePanel.activeSelf)
            {
                Competition.Instance.zonePanel.SetActive(false);
            }

            Competition.Instance.SetCompetitionDescriptionPanelState(showCompetitionScreen, designType);

            // Whether this design is the user's competition entry. It decides the Finish versus
            // Enter labels and colours and which finish panel opens later.
            bool inCompetitionSubmission = Competition.Instance.currentCompetitionDetails != null && Competition.Instance.currentCompetitionDetails.userSubmission != null && Competition.Instance.currentCompetitionDetails.userSubmission.design_id == ShapeManager.Instance.GetDesign().globalUID;
            foreach (UILabel thisLabel in ReferenceManagerStart.Instance.finishLabels)
            {
                thisLabel.text = LanguageManager.Instance.GetTextValue(inCompetitionSubmission ? "ButtonEnter" : "ButtonFinish").ToUpper();
            }

            foreach (UISprite thisSprite in ReferenceManagerStart.Instance.finishSprites)
            {
                // RGB 130,188,0 for a competition entry, 158,88,162 otherwise.
                thisSprite.color = inCompetitionSubmission ? new Color(130f / 255f, 188f / 255f, 0) : new Color(158f / 255f, 88f / 255f, 162f / 255f);
            }

            ReferenceManagerStart.Instance.helpButton.SetActive(ownerOfCurrentDesign && currentModule == EnuDesignType.Hero && !popupTutorialActive);

            // The palette is for shape and voxel editing only, shown when no challenge or a
            // tutorial is active and on normal or template loads. Its viewport switches between
            // voxel and shaper bounds.
            if (!showCompetitionScreen && designType != EnuDesignType.Avatar && designType != EnuDesignType.Doodler && designType != EnuDesignType.Hero)
            {
                ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive((ChallengeManager.Instance.activeChallenge == null || popupTutorialActive) && (designLoadReason == DesignLoadReason.normal || designLoadReason == DesignLoadReason.editTemplate));

                ReferenceManagerStart.Instance.viewportColorOptions.topLeft = designType == EnuDesignType.Voxel ? ReferenceManagerStart.Instance.voxelColorTopLeft : ReferenceManagerStart.Instance.shaperColorTopLeft;
                ReferenceManagerStart.Instance.viewportColorOptions.bottomRight = designType == EnuDesignType.Voxel ? ReferenceManagerStart.Instance.voxelColorBottomRight : ReferenceManagerStart.Instance.shaperColorBottomRight;
            }

            // Opening someone else's design normally or as a template either copies it at once or
            // offers to buy it.
            if (!ownerOfCurrentDesign)
            {
                if (designLoadReason == DesignLoadReason.normal || designLoadReason == DesignLoadReason.editTemplate)
                {
                    // Tutorials, the active challenge's template design, and game edits outside
                    // play are copied for free. PurchaseActiveDesign detaches the parent, and the
                    // game flag is passed when a game is active.
                    if (popupTutorialActive || (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.templateDesignUID == selectedDesign.globalUID) || (GameMaker.Instance.activeGame != null && designLoadReason != DesignLoadReason.playGame))
                    {
                        PurchaseActiveDesign(true, GameMaker.Instance.activeGame != null && !(designLoadReason == DesignLoadReason.playGame));
                    }
                    else if (currentModule != EnuDesignType.Competition && (Instance.selectedDesign.cost != -1 || SocialManager.Instance.isTeacher) && SocialManager.Instance.tokens >= Instance.selectedDesign.cost)
                    {
                        // Outside competitions the buy prompt appears when the design has a cost
                        // (not -1) or the user is a teacher, and the user has at least that many
                        // tokens.
                        ShowBuyDesignControls();
                    }
                    // Online, each such open adds to the user's metric tally.
                    if (SocialManager.Instance.m_bIsConnectedToInternet)
                    {
                        SocialManager.Instance.AddToUserMetricTally(0, 1);
                    }
                }
            }

            // Video recording keeps the current tab. Otherwise owners get the challenge tab for
            // challenges with ID above 4 (outside hero, avatar and tutorials), and everyone else
            // the tools tab.
            if (designLoadReason != DesignLoadReason.recordVideo)
            {
                if (ChallengeManager.Instance.activeChallenge != null && designType != EnuDesignType.Hero && designType != EnuDesignType.Avatar && ChallengeManager.Instance.activeChallenge.id > 4 && !popupTutorialActive && ownerOfCurrentDesign)
                {
                    SetVisibleTab(ReferenceManagerStart.Instance.challengeTabButton);
                }
                else
                {
                    SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
                }
            }

            // New designs and tutorials force the plate visible when it was last saved as hidden.
            // A Shaper tutorial also switches to shape category _15.
            if ((creatingNewDesign || popupTutorialActive))
            {
                if (PlayerPrefs.GetInt("PlateVisibility") == 0)
                {
                    SetPlatformToVisible();
                }

                if (popupTutorialActive && currentModule == EnuDesignType.Shaper && UserSettings.Instance.currentCategory != "_15")
                {
                    ShapePanelManager.Instance.UserCategoryChanged("_15");
                }
            }

            // Reported once per session, only online, for owners of a non-empty design on a normal
            // load.
            if (SocialManager.Instance.m_bIsConnectedToInternet && ownerOfCurrentDesign && !userEditingDesignCalledThisSession)
            {
                bool empty = ShapeManager.Instance.GetDesign() == null || DesignIsEmpty(ShapeManager.Instance.GetDesign());

                if (!empty && designLoadReason == DesignLoadReason.normal)
                {
                    SocialManager.Instance.UserEditingDesign(duplicatedOthersDesign, null);
                    userEditingDesignCalledThisSession = true;
                }
            }

            // Editing one's own existing design is logged. Duplicates of others' designs instead
            // get their undo buttons refreshed for the right editor.
            if (!creatingNewDesign && ownerOfCurrentDesign && !popupTutorialActive)
            {
                AnalyticsManager.Instance.LogEvent("Designs:EditMyDesign", (int) designType);
            }
            else if (duplicatedOthersDesign)
            {
                if (designType == EnuDesignType.Voxel)
                {
                    World.Instance.modifyTerrain.RefreshUndoRedoClearButtons();
                }
                else
                {
                    ShapeManager.Instance.RefreshUndoRedoClearButtons();
                }
            }

            // An unfinished hero challenge reached through challenges restarts the hero tutorial
            // when the hero has no part of type Item.
            if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.module == EnuDesignType.Hero && ChallengeManager.Instance.activeChallenge.Status != "complete" && ChallengeManager.Instance.cameThroughChallenge)
            {
                DesignInfo currentDesign = ShapeManager.Instance.GetDesign();
                bool hasItem = false;
                if (currentDesign != null && currentDesign.heroData != null && currentDesign.heroData.parts != null)
                {
                    foreach (DataHeroPartSetup part in currentDesign.heroData.parts)
                    {
                        DataModelMesh dataMesh = MeshManager.Instance.GetMeshData(part.meshUID);
                        if (dataMesh != null && dataMesh.meshType == MeshType.Item)
                        {
                            hasItem = true;
                            break;
                        }
                    }
                }

                if (!hasItem)
                {
                    PopupTutorials.Instance.StartPopupTutorial("hero");
                }
            }

            // Load reasons that exist only to produce output trigger it now: saveImage presses
            // save and share, recordVideo starts recording in the regular finish panel.
            if (designLoadReason == DesignLoadReason.saveImage)
            {
                CompleteStepsHandler.Instance.SaveShareButtonPressed();
            }
            else if (designLoadReason == DesignLoadReason.recordVideo)
            {
                regularFinishPanel.StartRecordingVideo();
                regularFinishPanel.inUse = true;
            }

            // Action counting restarts for this editing session.
            actions = 0;
            // Games are told whether a new empty design was made or an existing one loaded.
            // Outside play the edit is reported as an edited_game completion.
            if (GameMaker.Instance.activeGame != null)
            {
                bool designEmpty = ShapeManager.Instance.GetDesign() == null || DesignIsEmpty(ShapeManager.Instance.GetDesign());

                if (designEmpty)
                {
                    GameMaker.Instance.activeGame.DesignCreated();
                }
                else
                {
                    GameMaker.Instance.activeGame.DesignLoaded();
                }

                if (designLoadReason != DesignLoadReason.playGame)
                {
                    SocialManager.Instance.AddUserCompletionByName("edited_game", ShapeManager.Instance.GetDesign().globalUID, HandleSocialEvents.Instance.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Newest owned design of a challenge type not yet linked to a challenge (linkedId -1), by
    /// creation date. Returns null if none match.
    /// </summary>
    public DesignInfo GetNewestUnfinishedDesign(int challengeType)
    {
        DesignInfo newestDesign = null;
        foreach (DesignInfo design in ownedDesigns)
        {
            if (design.challengeType == challengeType && design.linkedId == -1)
            {
                if (newestDesign == null || design.creationDate > newestDesign.creationDate)
                {
                    newestDesign = design;
                }
            }
        }

        return newestDesign;
    }

    /// <summary>
    /// Owned designs whose title contains the term, ignoring case. Deleted designs are included.
    /// </summary>
    public List<DesignInfo> GetOwnedDesignsMatchingSearch(string searchTerm)
    {
        List<DesignInfo> filteredDesigns = new List<DesignInfo>();

        foreach (DesignInfo design in ownedDesigns)
        {
            if (design.title.ToLower().Contains(searchTerm.ToLower()))
            {
                filteredDesigns.Add(design);
            }
        }

        return filteredDesigns;
    }

    /// <summary>
    /// Palette tap. A new colour is selected and applied to the voxel or shape editor. Tapping the
    /// already selected colour while its edit icon shows toggles the custom picker. The material
    /// sliders then follow the palette entry unless the picker was just closed.
    /// </summary>
    public void ChangeColour(PaletteColor paletteColor)
    {
        bool happyWithDefaultPosition = true;

        // The picker path is taken only when the edit icon is showing and the tapped swatch is
        // already current.
        if (!ReferenceManagerStart.Instance.colorEditIconShowing || ReferenceManagerStart.Instance.currentColor != paletteColor.transform)
        {
            ReferenceManagerStart.Instance.SetCurrentColor(paletteColor.transform);
            Color col = paletteColor.GetComponent<Renderer>().material.color;

            if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
            {
                World.Instance.modifyTerrain.SelectColour(paletteColor.transform);
            }
            else
            {
                ShapeManager.Instance.SetMaker3DColor(col, paletteColor);
            }
        }
        else
        {
            // change color if editIcon is visible

            if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
            {
                // Closing the picker keeps the sliders as they are, so edits made in the picker
                // are not overwritten.
                HideColourPicker();
                happyWithDefaultPosition = false;
            }
            else
            {
                ShapeManager.Instance.ShowColourPicker();
            }
        }

        // Sliders show the tapped colour's metallic, smoothness and normal values.
        if (happyWithDefaultPosition)
        {
            ReferenceManagerStart.Instance.sliderMetallic.value = paletteColor.metallic;
            ReferenceManagerStart.Instance.sliderSmoothness.value = paletteColor.smoothness;
            ReferenceManagerStart.Instance.sliderNormalStrength.value = paletteColor.normalStrength;
        }


        // In a game a colour tap deselects maze items. If start or end placement was active, it
        // switches back to the Add tool and clears the other tools. The active game is treated as
        // a MazeMaker.
        if (GameMaker.Instance.activeGame != null)
        {
            MazeMaker mazeMaker = GameMaker.Instance.activeGame as MazeMaker;
            mazeMaker.DeselectItems();

            if (ReferenceManagerStart.Instance.addStartPointButton.isSelected || ReferenceManagerStart.Instance.addEndPointButton.isSelected)
            {
                ReferenceManagerStart.Instance.selectableAdd.OnClick();

                ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
                ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
            }
        }
    }

    /// <summary>
    /// Hero colour edits are confirmed to the hero editor before the picker closes.
    /// </summary>
    public void AcceptColourPicker()
    {
        if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero)
        {
            HeroEditor.Instance.AcceptedColourPicker();
        }

        HideColourPicker();
    }

    /// <summary>
    /// Closes the custom colour picker and restores the state it changed: the palette for shape and
    /// voxel types, tab shields, any paused tutorial, the help button for Hero, and the material
    /// panel when high-quality shaders are on.
    /// </summary>
    public void HideColourPicker()
    {
        if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel)
        {
            ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.SetActive(false);
        }

        // With no design the type counts as NoModule, so the palette is shown.
        EnuDesignType designType = ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign().designType : EnuDesignType.NoModule;
        if (designType != EnuDesignType.Doodler && designType != EnuDesignType.Hero && designType != EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(true);
        }

        // Tab shields are removed, because they only block tabs while a picker is open.
        ToggleShieldOnTabButtons(false);

        if (PopupTutorials.Instance.ActiveTutorial != null)
        {
            PopupTutorials.Instance.ResumeTutorial();
        }

        if (PopupTutorials.Instance != null && PopupTutorials.Instance.PopupTutorialActive)
        {
            PopupTutorials.Instance.SetOverlaysActive(true);
        }

        if (currentModule == EnuDesignType.Hero)
        {
            ReferenceManagerStart.Instance.helpButton.SetActive(true);
        }

        // The material properties panel follows the high-quality shader setting.
        ReferenceManagerStart.Instance.materialPropertiesPanel.SetActive(PerfManager.Instance.highQualityShadersOn);
    }

    /// <summary>
    /// Cancel path of the colour picker: origColor and the original material values are put back.
    /// Outside Hero designs the sample sphere, the palette swatch and any selected shapes are
    /// restored. For heroes the skin, hair or part preset of the selected slot is restored and the
    /// stored colour in PlayerPrefs rewritten.
    /// </summary>
    public void ResetCurrentColor()
    {
        ColorPicker.Instance.activeColor = origColor;
        ColorPicker.Instance.RefreshCursor();

        // A null design goes to the hero branches below, which then read HeroEditor state.
        if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Hero)
        {
            sphereRenderer.material.SetFloat("_Metallic", origMetallic);
            sphereRenderer.material.SetFloat("_Glossiness", origSmoothness);
            sphereRenderer.material.SetFloat("_BumpScale", origNormal);

            PaletteColor paletteColor = ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>();
            paletteColor.metallic = origMetallic;
            paletteColor.smoothness = origSmoothness;
            paletteColor.normalStrength = origNormal;
            
            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_Metallic", origMetallic);
            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_Glossiness", origSmoothness);
            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_BumpScale", origNormal);
            
            if (ShapeManager.Instance.selectedShapes.Count > 0)
            {
                foreach (GameObject shape in ShapeManager.Instance.selectedShapes)
                {
                    ViewShape viewShape = shape.GetComponent<ViewShape>();
                    viewShape.SetColor("_Color", origColor, ShapeManager.Instance.CurrentTime, true);
                    viewShape.SetMetallic(origMetallic, ShapeManager.Instance.CurrentTime, true);
                    viewShape.SetSmoothness(origSmoothness, ShapeManager.Instance.CurrentTime, true);
                    viewShape.SetNormalStrength(origNormal, ShapeManager.Instance.CurrentTime, true);
                }
            }
        }
        else if (HeroEditor.Instance.selectedSlot == MeshType.SkinTop)
        {
            // Skin colours are saved under HeroSkinColour_ plus the skin button's name.
            UIButtonSelectable selectedSkinButton = HeroEditor.Instance.GetSelectedSkinButton();
            selectedSkinButton.transform.GetChild(0).GetComponent<UISprite>().color = origColor;
            HeroEditor.Instance.SetSkinColour(origColor, true);
            string savedPlayerPrefsKeyName = selectedSkinButton.name;
            PlayerPrefs.SetInt("HeroSkinColour_" + savedPlayerPrefsKeyName, ColorPicker.ColorToInt(origColor));
        }
        else if (HeroEditor.Instance.selectedSlot == MeshType.Hair || HeroEditor.Instance.selectedSlot == MeshType.FacialHair)
        {
            // Hair and facial hair share one preset list, saved under HeroHairColour_ plus the
            // preset index.
            HeroEditor.Instance.SetHairColour(origColor);
            HeroEditor.Instance.hairColours[HeroEditor.Instance.GetIdxOfSelectedPresetButton()] = origColor;

            ColourPreset preset = HeroEditor.Instance.presetColourButtons[HeroEditor.Instance.GetIdxOfSelectedPresetButton()];
            preset.sprites[0].color = origColor;
            preset.sprites[1].color = origColor;

            PlayerPrefs.SetInt("HeroHairColour_" + HeroEditor.Instance.GetIdxOfSelectedPresetButton(), ColorPicker.ColorToInt(origColor));
        }
        else
        {
            // Any other slot gets origColor as both preset colours, and the part in that slot is
            // given the restored preset.
            HeroEditor.Instance.selectedPreset.SetColours(origColor, origColor);

            HeroPart part = HeroEditor.Instance.GetPartInSlot(HeroEditor.Instance.selectedSlot);
            if (part != null && HeroEditor.Instance != null)
            {
                part.SetColourPreset(HeroEditor.Instance.GetIdxOfSelectedPresetButton(), ColorPicker.ColorToInt(origColor));
            }
        }
    }

    /// <summary>
    /// Restores custom background swatches from PlayerPrefs keys BG_ plus each button's name.
    /// Buttons without a stored key keep their colour.
    /// </summary>
    public void LoadLocalBackgroundColorPalette()
    {
        for (int i = 0; i < ReferenceManagerStart.Instance.bgColorButtons.Length; i++)
        {
            // the object name is the key to store the color info with the playerprefs
            string key = ReferenceManagerStart.Instance.bgColorButtons[i].name;

            if (PlayerPrefs.HasKey("BG_" + key))
            {
                // get the value from the playerprefs -> set the color
                string color = PlayerPrefs.GetString("BG_" + key);

                // Values are saved without '#', which ColorUtility needs, so it is added here.
                if (!color.StartsWith("#"))
                {
                    color = "#" + color;
                }

                Color newColor;
                // A string that fails to parse leaves newColor at its default.
                ColorUtility.TryParseHtmlString(color, out newColor);
                ReferenceManagerStart.Instance.bgColorButtons[i].transform.Find("color").GetComponent<UISprite>().color = newColor;
            }
        }
    }

    /// <summary>
    /// Saves a swatch as six hex digits without '#'. For example, (255,128,0) becomes FF8000.
    /// </summary>
    public void SaveLocalBackgroundColor(string buttonName, Color32 color)
    {
        // construct a correct hex string
        string hexColor = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");

        PlayerPrefs.SetString("BG_" + buttonName, hexColor);
    }

    /// <summary>
    /// Cancelling restores the original colour, then closes the picker.
    /// </summary>
    public void CancelColorPicker()
    {
        ResetCurrentColor();
        HideColourPicker();
    }

    /// <summary>
    /// Sets the home scene gradient from a hex colour with or without '#'. The bottom is 20%
    /// darker. While editing, the design stores the '#' form as its background.
    /// </summary>
    public void SetBackgroundColor(string hexCode)
    {
        Color bgColor;
        string colorString = hexCode.StartsWith("#") ? hexCode : "#" + hexCode;
        ColorUtility.TryParseHtmlString(colorString, out bgColor);
        ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = bgColor;
        // A factor of -0.2 multiplies each channel by 0.8, for example 0.5 becomes 0.4.
        ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = ChangeColorBrightness(bgColor, -0.2f);
        if (ShapeManager.Instance.isEditorEnabled)
        {
            ShapeManager.Instance.GetDesign().bgColor = colorString;
        }
    }

    /// <summary>
    /// Converts to a six-digit hex string and goes through the string overload, so both paths store
    /// the same format.
    /// </summary>
    public void SetBackgroundColor(Color32 color)
    {
        string hexCode = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        SetBackgroundColor(hexCode);
    }

    /// <summary>
    /// Selects the plate button and then applies it, so the stored preference and the plate match
    /// the button.
    /// </summary>
    public void SetPlatformToVisible()
    {
        ReferenceManagerStart.Instance.plateVisibilityButton.ChangeSelection(true);

        ReferenceManagerStart.Instance.plateVisibilityButton.UpdateColor(true, true);

        TogglePlatformVisibility();
    }

    public void SetPlatformToInvisible()
    {
        ReferenceManagerStart.Instance.plateVisibilityButton.ChangeSelection(false);

        ReferenceManagerStart.Instance.plateVisibilityButton.UpdateColor(true, true);

        TogglePlatformVisibility();
    }

    /// <summary>
    /// The button's selection is the source of truth. It is saved as 1 or 0 under PlateVisibility,
    /// read back in FinishGoingToEditor.
    /// </summary>
    public void TogglePlatformVisibility()
    {
        platformVisible = ReferenceManagerStart.Instance.plateVisibilityButton.isSelected;
        PlayerPrefs.SetInt("PlateVisibility", platformVisible ? 1 : 0);

        ReferenceManagerEditor.Instance.platformRoot.SetActive(platformVisible);
    }

    /// <summary>
    /// Applies both dimension fields whenever either loses focus.
    /// </summary>
    public void DeselectedPlatformDimensionInput()
    {
        SetPlatformSizeFromInputs(platformHeightInput, platformWidthInput);
    }

    /// <summary>
    /// Reads both fields (empty keeps the current size), converts inches to millimetres, and
    /// applies the size. Out-of-range input shows an error and is clamped. The clamped size is
    /// saved under BlockerEditingSize for voxel designs or PlatformSize otherwise, and an active
    /// game is notified when the size was applied.
    /// </summary>
    public void SetPlatformSizeFromInputs(UIInput heightInput, UIInput widthInput)
    {
        // Units such as mm or '"' are stripped before parsing, see ParsePlatformDimension.
        float height = string.IsNullOrEmpty(heightInput.value) ? GetPlatformHeight() : ParsePlatformDimension(heightInput.value);
        float width = string.IsNullOrEmpty(widthInput.value) ? GetPlatformWidth() : ParsePlatformDimension(widthInput.value);

        // The limits and stored sizes are in millimetres, so imperial input is converted first.
        if (DimensionsManager.Instance.usingImperialSystem)
        {
            width *= DimensionsManager.Instance.inchToMM;
            height *= DimensionsManager.Instance.inchToMM;
        }

        // SetPlatformSize clamps on its own. It returns false only when a voxel resize waits for
        // confirmation.
        bool setPlatformSize = SetPlatformSize(height, width);

        // Example: width 10 mm is below 20, so the error pops in and 20 is what gets saved.
        if (width < minBaseSize.x || width > maxBaseSize.x || height < minBaseSize.y || height > maxBaseSize.y)
        {
            if (width < minBaseSize.x)
                width = minBaseSize.x;
            if (width > maxBaseSize.x)
                width = maxBaseSize.x;

            if (height < minBaseSize.y)
                height = minBaseSize.y;
            if (height > maxBaseSize.y)
                height = maxBaseSize.y;

            invalidPlatformSizeError.transform.localScale = Vector3.zero;
            invalidPlatformSizeLabel.text = LanguageManager.Instance.GetTextValue(DimensionsManager.Instance.usingImperialSystem ? "InvalidPlatformSizeImperial" : "InvalidPlatformSize");
            invalidPlatformSizeError.SetActive(true);
            iTween.ScaleTo(invalidPlatformSizeError, iTween.Hash("scale", Vector3.one, "time", .75f, "easetype", "easeOutBack"));
        }
        else if (invalidPlatformSizeError.activeSelf)
        {
            invalidPlatformSizeError.SetActive(false);
        }

        // Voxel and plain platforms keep separate saved sizes; X is the width and Y the height.
        string prefsCategory = ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel ? "BlockerEditingSize" : "PlatformSize";
        PlayerPrefs.SetInt(prefsCategory + "X", (int)width);
        PlayerPrefs.SetInt(prefsCategory + "Y", (int)height);

        // Games are told about a resize only when it was applied now. ConfirmPlatformResize tells
        // them after a confirmation.
        if (setPlatformSize && GameMaker.Instance.activeGame != null)
        {
            GameMaker.Instance.activeGame.PlatformResized();
        }
    }

    /// <summary>
    /// Removes the mm and '"' unit marks and surrounding spaces, then parses the rest as a float.
    /// </summary>
    private static float ParsePlatformDimension(string value)
    {
        return float.Parse(value.Replace("mm", string.Empty).Replace("\"", string.Empty).Trim());
    }

    /// <summary>
    /// Applies a clamped platform size in millimetres. It may first ask to confirm voxel data loss,
    /// and returns false while waiting. Otherwise it updates the input texts in the current units,
    /// scales the platform meshes and their texture tiling, and resizes the voxel frame.
    /// </summary>
    public bool SetPlatformSize(float height, float width, bool loadingVoxel = false, bool force = false)
    {
        // Clamped to the integer parts of the limits, 20 to 150 by default.
        width = Mathf.Clamp(width, (int)minBaseSize.x, (int)maxBaseSize.x);
        height = Mathf.Clamp(height, (int)minBaseSize.y, (int)maxBaseSize.y);

        // Only an interactive voxel resize is checked. Loading a voxel design or a forced call
        // skips the prompt.
        if (!force && !loadingVoxel && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
        {
            bool loseDataConfirmationRequired = World.Instance.modifyTerrain.voxelObject.WillWeLoseDataAtNewSize((int)width, (int)height);

            if (loseDataConfirmationRequired)
            {
                // Stored as (width, height), which ConfirmPlatformResize unpacks in the opposite
                // argument order to match this method's signature.
                _resizeInput = new Vector2(width, height);
                var languageManager = LanguageManager.Instance;
                PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("PopupTitleWarning"), 
                    languageManager.GetTextValue("PopupContentBlockerDataLoss"), 
                    languageManager.GetTextValue("ButtonYes"),
                    languageManager.GetTextValue("ButtonNo"),
                    this.gameObject, "ConfirmPlatformResize");
                // False tells the caller the size was not applied yet.
                return false;
            }
        }

        // Display values use inches with two decimals and a '"' mark, or millimetres with mm.
        float widthToShow = DimensionsManager.Instance.usingImperialSystem ? width * DimensionsManager.Instance.mmToInch : width;
        float heightToShow = DimensionsManager.Instance.usingImperialSystem ? height * DimensionsManager.Instance.mmToInch : height;

        platformWidthInput.value = DimensionsManager.Instance.usingImperialSystem ? widthToShow.ToString("F2") + "\"" : widthToShow.ToString() + "mm";
        platformWidthInput.label.text = DimensionsManager.Instance.usingImperialSystem ? widthToShow.ToString("F2") + "\"" : widthToShow.ToString() + "mm";
        platformHeightInput.value = DimensionsManager.Instance.usingImperialSystem ? heightToShow.ToString("F2") + "\"" : heightToShow.ToString() + "mm";
        platformHeightInput.label.text = DimensionsManager.Instance.usingImperialSystem ? heightToShow.ToString("F2") + "\"" : heightToShow.ToString() + "mm";

        // 0.034375 is 2.75/80, so an 80 mm side gives scale 2.75. GetPlatformWidth and
        // GetPlatformHeight invert this.
        Vector3 newScale = new Vector3(0.034375f * width, 2.75f, 0.034375f * height);

        ReferenceManagerEditor.Instance.platformObject.transform.localScale = newScale;
        newScale.y = 0.5f;
        ReferenceManagerEditor.Instance.simplePlatformObject.transform.localScale = newScale;

        // Tiling is the size divided by 5. For example, 80 mm gives 16 repeats and 100 mm gives
        // 20.
        Vector2 textureScale = new Vector2(16 / (80f / height), 16 / (80f / width));

        ReferenceManagerEditor.Instance.platformObject.GetComponent<MeshRenderer>().material.mainTextureScale = textureScale;
        ReferenceManagerEditor.Instance.simplePlatformObject.GetComponent<MeshRenderer>().material.mainTextureScale = textureScale;

        // The voxel frame takes the new width and height and keeps its depth.
        if (!loadingVoxel && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
        {
            World.Instance.modifyTerrain.voxelObject.ChangeCurrentFrameSize((int)width, (int)height, World.Instance.modifyTerrain.voxelObject.ZSize, loadingVoxel);
        }

        return true;
    }

    /// <summary>
    /// Answer from the data-loss popup. Yes applies the stored size with force and notifies a game.
    /// No puts the current size back into the fields in millimetres.
    /// </summary>
    public void ConfirmPlatformResize(bool confirm)
    {
        if (confirm)
        {
            // The force flag skips the data-loss check, so the popup does not reappear.
            SetPlatformSize(_resizeInput.y, _resizeInput.x, false, true);

            if (GameMaker.Instance.activeGame != null)
            {
                GameMaker.Instance.activeGame.PlatformResized();
            }
        }
        else
        {
            platformWidthInput.value = GetPlatformWidth().ToString();
            platformHeightInput.value = GetPlatformHeight().ToString();
            platformWidthInput.label.text = GetPlatformWidth().ToString() + "mm";
            platformHeightInput.label.text = GetPlatformHeight().ToString() + "mm";
        }
    }

    /// <summary>
    /// Reads the platform's z scale back as millimetres. For example, 2.75 gives 80.
    /// </summary>
    public float GetPlatformHeight()
    {
        return ReferenceManagerEditor.Instance.platformObject.transform.localScale.z * 80 / 2.75f;
    }

    public float GetPlatformWidth()
    {
        return ReferenceManagerEditor.Instance.platformObject.transform.localScale.x * 80 / 2.75f;
    }
    
    /// <summary>
    /// For a negative factor each channel is multiplied by 1 plus the factor, so -0.2 darkens by
    /// 20%. Alpha is not carried over.
    /// </summary>
    public static Color ChangeColorBrightness(Color color, float correctionFactor)
    {
        float red = (float)color.r;
        float green = (float)color.g;
        float blue = (float)color.b;

        if (correctionFactor < 0)
        {
            correctionFactor = 1 + correctionFactor;
            red *= correctionFactor;
            green *= correctionFactor;
            blue *= correctionFactor;
        }
        else
        {
            red = (255 - red) * correctionFactor + red;
            green = (255 - green) * correctionFactor + green;
            blue = (255 - blue) * correctionFactor + blue;
        }

        return new Color(red, green, blue);
    }

    /// <summary>
    /// Leaves the editor. It closes open panels and modes first. If the design changed and is not
    /// empty it starts a save and returns, and savingDesignInLeaveEditor is set. An owner's empty
    /// design leads to a delete prompt or an immediate delete. Otherwise the editor is torn down
    /// and the user is sent back to the selected tab, a notification target, or the game or
    /// challenge flow.
    /// </summary>
    public void LeaveEditor(bool fromNotification = false, bool viewMoreChallengeDesigns = false, 
        bool forced = false, bool forcedNoChallenge = false, UIButtonSelectable fromTab = null, bool openSettings = false, bool fromCompleteButton = false, bool dontSave = false)
    {
        EnuDesignType currentDesignType = EnuDesignType.Normal;
        // Replays, AR, game play and tutorial games never save, whatever the caller asked.
        dontSave = dontSave || designLoadReason == DesignLoadReason.showReplay || designLoadReason == DesignLoadReason.doAR || designLoadReason == DesignLoadReason.playGame ||
            (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial);


        // Any replay ends first, so the canvas is not being driven while it is saved or cleared.
        if (ReplayManager.Instance != null)
        {
            ReplayManager.Instance.EndReplay();
        }

        if (ReferenceManagerSplash.Instance.cameraCubeController != null)
        {
            ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        }

        DesignInfo currentCanvas = ShapeManager.Instance.GetDesign();
        if (currentCanvas != null)
        {
            currentDesignType = currentCanvas.designType;
        }

        // Grouping mode is cancelled before saving, so its changes are not saved.
        if (ShapeManager.Instance.groupingActive)
        {
            CancelSpecialMode();
        }

        if (CurrentFinishPanel != null && CurrentFinishPanel.inUse)
        {
            CurrentFinishPanel.Close();
        }

        if (ChallengeManager.Instance.galleryRootObject.activeSelf)
        {
            ChallengeManager.Instance.CloseChallengeGallery();
        }

        if (ChallengeBrowser.Instance.editingTemplateDesign)
        {
            ChallengeBrowser.Instance.SetTemplateDesign(null);
        }

        if (HelpManager.Instance.helping || HelpManager.Instance.currentMoviePanel.activeSelf)
        {
            HelpManager.Instance.CloseMoviePanel();
        }

        if (ShapePanelManager.Instance && ShapePanelManager.Instance.categoryRootPanel.activeSelf)
        {
            ShapePanelManager.Instance.CloseCategoryPanel();
        }

        if (VoxelPanelManager.Instance && VoxelPanelManager.Instance.categoryRootPanel.activeSelf)
        {
            VoxelPanelManager.Instance.CloseCategoryPanel();
        }

        // While the shape editor is open, leaving only discards its drawing or shows its save
        // dialog, and nothing else is torn down.
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            if (ShapeEditor.Instance.drawShape)
            {
                ShapeEditor.Instance.DiscardChanges();
            }
            else
            {
                ShapeEditor.Instance.ShowSaveDialog();
            }
            return;
        }

        if (ReferenceManagerStart.Instance.shaperCustomColorPickerPanel != null && ReferenceManagerStart.Instance.shaperCustomColorPickerPanel.gameObject.activeSelf)
        {
            HideColourPicker();
        }
    
        // A running popup tutorial ends before the editor closes.
        if (PopupTutorials.Instance.PopupTutorialActive)
        {
            PopupTutorials.Instance.EndCurrentTutorial();
        }

        SetVisibleTab(ReferenceManagerStart.Instance.toolsTabButton);
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        
        if (!ShapeEditor.IsShapeEditorEnabled && ShapePanelManager.Instance != null && ShapePanelManager.Instance.drawButton.isSelected)
        {
            ShapePanelManager.Instance.drawButton.ChangeSelection(false);
            ShapePanelManager.Instance.OnDrawButtonClicked(false);
        }

        UpdateEditorShield(false);

        if (currentDesignType == EnuDesignType.Gears)
        {
            GearsManager.Instance.ToggleMachinePower(false, false, false);
            GearsManager.Instance.gearVariablesPanel.SetActive(false);
        }
        else if (currentDesignType == EnuDesignType.Avatar)
        {
            Controller.Instance.characterPoser.ClearBoneData();
        }

        MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(true);
        HideBuyDesignControls(true);

        if (ShapeCapture.Instance.rootPanel.activeInHierarchy)
        {
            ShapeCapture.Instance.Cancel();
        }

        // Saving is considered only when the design can be edited, meaning not browsing
        // competition entries or the entry is editable.
        if (currentCanvas != null)
        {
            if (!Competition.Instance.browsingCompetitionEntries || Competition.Instance.CanEditSelectedDesign())
            {
                // A save is needed if there are unsaved changes, the view rotated since a save, a
                // snapshot is pending, or a saved design lacks a thumbnail (except during login or
                // logout).
                if (currentCanvas.lastChange != ShapeManager.Instance.lastChangeSaveTime
                    || (ShapeManager.Instance.viewRotatedSinceSave && !currentCanvas.neverSaved)
                    || ShapeManager.Instance.needsASnapshot
                    || (!currentCanvas.neverSaved && currentCanvas.snapshotThumbnail == null && !SocialManager.Instance.m_bLoggingInOutInProgress))
                {
                    // Empty designs are never saved; they fall through to the empty-design
                    // handling below.
                    if (!DesignIsEmpty(currentCanvas) && !dontSave)
                    {
                        if (!LoginManager.Instance.EditingTempHero)
                        {
                            // The first saved non-Hero design is recorded locally and, when
                            // online, on the server.
                            if (!SocialManager.Instance.userHasCreatedFirstDesign
                                && currentCanvas.designType != EnuDesignType.Hero)
                            {
                                SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = true;
                                SocialManager.Instance.localUserInfo.Save();

                                if (SocialManager.Instance.m_bIsConnectedToInternet)
                                {
                                    SocialManager.Instance.UserCreatedFirstDesign();
                                }
                            }

                            // A design saved for the first time counts as newly created, which
                            // LeaveEditor and FinishGoingToEditor use for the new badge and
                            // analytics.
                            if (currentCanvas.neverSaved)
                            {
                                Instance.creatingNewDesign = true;
                            }

                            AnalyticsManager.Instance.designsSaved++;
                            AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(currentDesignType) + ":EditorActionCount", actions);
                        }

                        // The method stops after starting the save. Teardown runs on a later call,
                        // when the save no longer applies.
                        ShapeManager.Instance.SaveCanvas(true, fromNotification, fromTab, openSettings);
                        savingDesignInLeaveEditor = true;
                        return;
                    }
                }
            }
        }
        
        // Reaching here means no save was started on this call.
        savingDesignInLeaveEditor = false;

        // The load reason is kept locally before being reset, so later branches can still tell
        // game play from game editing.
        DesignLoadReason messageBetweenModules = designLoadReason;
        designLoadReason = DesignLoadReason.normal;

        // Empty designs by the current user, unless the leave is forced. A saved one asks whether
        // to delete. An unsaved one that is the last edited design is deleted at once. A
        // competition entry that points at it is cleared.
        if (currentCanvas != null && DesignIsEmpty(currentCanvas) && currentCanvas.authorID == SocialManager.Instance.m_nUserID && !forced && !forcedNoChallenge)
        {
            if (!currentCanvas.neverSaved)
            {
                var languageManager = LanguageManager.Instance;
                PopupManager.Instance.ShowYesNoPopup(languageManager.GetTextValue("DialogTitle7"), languageManager.GetTextValue("DialogContent9"), languageManager.GetTextValue("ButtonYes"), languageManager.GetTextValue("ButtonNo"),
                    this.gameObject, "ConfirmDeleteDesignFromPopup", PopupType.delete, 10);
                return;
            }
            else if (ShapeManager.Instance.lastEditedDesignId == currentCanvas.globalUID)
            {
                // DeleteDesignConfirmation clears the canvas and calls LeaveEditor again itself,
                // so this call returns.
                DeleteDesignConfirmation(true);
                return;
            }
            else if (Competition.Instance.currentCompetitionDetails != null
                && Competition.Instance.currentCompetitionDetails.userSubmission != null
                && currentCanvas.globalUID == Competition.Instance.currentCompetitionDetails.userSubmission.design_id)
            {
                // The empty design no longer counts as the user's competition entry.
                Competition.Instance.currentCompetitionDetails.userSubmission = null;
            }
        }

        if (Competition.Instance.creatingNewEntry)
        {
            Competition.Instance.creatingNewEntry = false;
        }

        // Teardown: competition panel off, editor mode and messages reset, canvas cleared, then
        // module-specific state.
        Competition.Instance.SetCompetitionDescriptionPanelState(false, EnuDesignType.Normal);
        ShapeManager.Instance.ResetMode();
        ShapeManager.Instance.HideMessageAtTop();
        ShapeManager.Instance.ClearCanvas();

        if (currentCanvas != null && currentDesignType == EnuDesignType.Doodler)
        {
            Singleton<DoodlerIO>.Instance.painter.ClearModel();
            Singleton<DoodlerIO>.Instance.painter.ClearCurves();
        }
        else if (currentCanvas != null && currentDesignType == EnuDesignType.Gears) // wait until after save to clear list
        {
            GearsManager.Instance.RemoveGearsFromList(null);
        }

        // The hero goes back to the Hero layer that FinishGoingToEditor changed.
        if (ReferenceManagerSplash.Instance.editorHero != null)
        {
            NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Hero"));
        }

        if (ReferenceManagerEditor.Instance.avatarObject) ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.doodlerObject) ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.voxelObject) ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
        if (ReferenceManagerEditor.Instance.directionalLighting) ReferenceManagerEditor.Instance.directionalLighting.SetActive(false);

        if (WarningManager.Instance != null)
        {
            WarningManager.Instance.ClearAllWarnings(true);
        }

        if (Singleton<DoodlerIO>.Instance != null)
        {
            Singleton<DoodlerIO>.Instance.doodlerIsActive = false;
        }

        if (Controller.Instance != null)
        {
            Controller.Instance.SetActive(false);
        }

        if (Singleton<World>.Instance != null)
        {
            Singleton<World>.Instance.isActive = false;
        }

        if (ReferenceManagerSplash.Instance.poweredBySprite != null)
        {
            ReferenceManagerSplash.Instance.poweredBySprite.SetActive(false);
        }
        
        // The dropper and background panel close and shape actions are reset before the editor is
        // disabled and its cameras turned off.
        ColorPicker.EnableOrDisableDropper(false);
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        CloseBackgroundColorPanel();
        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
        ShapeManager.Instance.selectedAttachmentPoint = null;
        ShapeManager.Instance.isEditorEnabled = false;
        EventManager.EnableEditorCameras(false);
        LoginManager.Instance.backButton.SetActive(false);
        ReferenceManagerStart.Instance.helpButton.SetActive(false);
        // During sign-up hero creation, the login screen takes over with its own background. A
        // finished hero continues to the username panel; otherwise the flow goes back to the
        // create panel.
        if (LoginManager.Instance.EditingTempHero)
        {
            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color(0, 173f / 255f, 168f / 255f);
            ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color(55f / 255f, 222f / 255f, 217f / 255f);
            ReferenceManagerSplash.Instance.editorHero.transform.rotation = Quaternion.Euler(0, 180, 0);

            if (HeroEditor.Instance.finishedHero)
            {
                AnalyticsManager.Instance.LogEvent("User:Create:FinishHero");
                AnalyticsManager.Instance.LogUnityAnalyticsEvent("finishedMakeHero");
                HeroEditor.Instance.finishedHero = false;
                LoginManager.Instance.OpenUsernamePanel();
            }
            else
            {
                AnalyticsManager.Instance.LogEvent("User:Create:BackFromHero");
                AnalyticsManager.Instance.LogUnityAnalyticsEvent("backFromMakeHero");
                LoginManager.Instance.letsCreatePanel.SetActive(true);
                LoginManager.Instance.usernamePanel.SetActive(false);
            }
            ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.SetActive(true);
            return;
        }
        else
        {
            HomeMenu.Instance.topBar.SetActive(true);

            // The home hero shows on the profile, or on My Designs when no item screen is open.
            if (ReferenceManagerSplash.Instance.editorHero != null)
            {
                ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(UserSettings.Instance.profileMasterPanel.activeSelf || (HomeMenu.Instance.myDesignsTab.isSelected && !Instance.selectedGalleryItemRoot.activeSelf));
            }

            // Where to go next is chosen in order: settings, the hero editor, more challenge
            // designs, a notification target, then the normal per-tab return.
            if (openSettings)
            {
                HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
                UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
                UserSettings.Instance.buttonSettings.OnClick();
            }
            else if (HeroEditor.Instance.goToEditHero)
            {
                // A pending hero edit opens the user's hero, or creates one when none exists.
                HeroEditor.Instance.goToEditHero = false;
                if (GetUserHero() != null)
                {
                    this.selectedDesign = GetUserHero();
                    StartGoToEditor("Edit", UserSettings.Instance.gameObject);
                }
                else
                {
                    StartGoToEditor("Create", UserSettings.Instance.gameObject);
                }

            }
            else if (viewMoreChallengeDesigns)
            {
                // More challenge designs opens the main gallery with its scope buttons.
                if (currentGallery != buttonGallery)
                {
                    currentGallery = buttonGallery;
                }

                buttonMyDesigns.ChangeSelection(false);
                EventManager.EnableHomeScreenCameras(true);
                SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, true);
                galleryRoot.SetActive(true);
            }
            else if (fromNotification)
            {
                // Shared games and challenges reached from an in-app notification are opened by
                // their target ID.
                if (NotificationsManager.Instance.currentlyDisplayedInAppNotification != null 
                    && (NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "game_share" || NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "challenge_share"))
                {
                    if (NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "game_share")
                    {
                        GameBrowser.Instance.OpenGameById(NotificationsManager.Instance.currentlyDisplayedInAppNotification.targetId);
                    }
                    else
                    {
                        ChallengeBrowser.Instance.OpenChallengeById(NotificationsManager.Instance.currentlyDisplayedInAppNotification.targetId);
                    }
                }
                else
                {
                    // Challenge and teacher notifications go to the curriculum challenges,
                    // competition ones to the competition zone, chatbot ones to the Me tab.
                    if (NotificationsManager.Instance.lastNotificationTypeClicked == "teacher_challenge" ||
                        NotificationsManager.Instance.lastNotificationTypeClicked.StartsWith("challenge"))
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                        HomeMenu.Instance.ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation.curriculumChallenges, true);
                        IsoWorld.Instance.ToggleVisibility(false);
                    }
                    else if (NotificationsManager.Instance.lastNotificationTypeClicked == "competition")
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.challengeTab);
                        Competition.Instance.DisplayCompetitionZone(true);
                    }
                    else if (NotificationsManager.Instance.lastNotificationClickedWasChatbot)
                    {
                        HomeMenu.Instance.OpenTab(HomeMenu.Instance.meTab);
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.meTab);
                        NotificationsManager.Instance.FillChatbotResponse();
                    }
                    else if (NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid != null)
                    {
                        HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
                        // A notification about a design opens it on the gallery tab. If it is not
                        // held locally, a loading indicator shows and a preview is requested,
                        // tagged as a comment load when the notification was a comment.
                        selectedDesign = GetDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid);
                        EventManager.EnableHomeScreenCameras(true);
                        bool hasReplayData = selectedDesign != null ? selectedDesign.hasReplayData : false;
                        ShowSelectedGalleryItem(false, hasReplayData);
                       
                        // With the design unknown the item screen is already open with no design;
                        // the preview request is meant to supply one.
                        if (selectedDesign == null)
                        {
                            SelectedGalleryItem.Instance.ShowFullScreenLoadingIndicator();
                            SelectedGalleryItem.Instance.loadReason = NotificationsManager.Instance.lastNotificationTypeClicked == "comment" ? SelectedGalleryItem.enuLoadReason.comment : SelectedGalleryItem.enuLoadReason.unknown;
                            StartCoroutine(SocialManager.Instance.PreviewDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid, HandleSocialEvents.Instance.gameObject));
                        }
                    }
                }
            }
            else
            {
                // A new or duplicated design that has been saved is marked new. The badge shows
                // unless a game is active.
                if (currentCanvas != null && (creatingNewDesign || duplicatedOthersDesign) && currentCanvas.designType != EnuDesignType.Hero && !currentCanvas.isDeleted && !currentCanvas.neverSaved)
                {
                    currentCanvas.isNew = true;
                    if (GameMaker.Instance.activeGame == null)
                    {
                        HomeMenu.Instance.newDesignsBadge.SetActive(true);
                    }
                }

                // Tutorial games: after step 2 the game browser opens on the first new-to-mazes
                // step, otherwise the browser goes back.
                if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial)
                {
                    // tutorialStep is compared with 2; the meaning of the steps lives in the game
                    // code.
                    if (GameMaker.Instance.activeGame.tutorialStep > 2)
                    {
                        GameMaker.Instance.OpenGameBrowser();
                        GameBrowser.Instance.newToMazesSteps[0].SetActive(true);
                        GameBrowser.Instance.newToMazesSteps[1].SetActive(false);
                        GameBrowser.Instance.newToMazesPanel.SetActive(true);
                        GameMaker.Instance.activeGame.LeftEditor();
                    }
                    else
                    {
                        GameMaker.Instance.activeGame.LeftEditor();
                        GameBrowser.Instance.BackButtonPressed();
                    }
                }
                else if (GameMaker.Instance.activeGame != null && messageBetweenModules != DesignLoadReason.playGame)
                {
                    // Editing a game's design makes it the game's template and returns to the game
                    // browser, as finished or as back, depending on whether the maze came from
                    // completing.
                    GameMaker.Instance.activeGame.SetTemplateDesign(currentCanvas);
                    GameMaker.Instance.gameBrowserPanel.SetActive(true);
                    MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
                    if (mm.fromComplete)
                    {
                        GameBrowser.Instance.FinishedNewGame();
                    }
                    else
                    {
                        GameBrowser.Instance.BackFromNewGame();
                    }
                   
                    GameMaker.Instance.activeGame.LeftEditor();
                }
                else if (GameMaker.Instance.activeGame != null && messageBetweenModules == DesignLoadReason.playGame)
                {
                    // Leaving a played game shows the game panel. After 5 or more runs without a
                    // rating shown this play, and with no rating from the user (-1), the rating
                    // panel opens.
                    GameMaker.Instance.gameBrowserPanel.SetActive(true);
                    GameBrowser.Instance.selectedGamePanel.SetActive(true);
                    GameMaker.Instance.activeGame.LeftEditor();

                    MazeMaker mm = GameMaker.Instance.activeGame as MazeMaker;
                    if (mm.runsThisPlay >= 5 && !mm.sawRatingThisPlay && GameBrowser.Instance.GetSelectedGame().myRating == -1)
                    {
                        GameMaker.Instance.ShowRateGamePanel();
                    }
                }
                else if (HomeMenu.Instance.challengeTab.isSelected)
                {
                    // On the challenge tab a competition goes back to its zone, a template edit to
                    // the challenge root, a gallery design to its item screen, and anything else
                    // to the challenge tab configuration.
                    if (currentModule == EnuDesignType.Competition)
                    {
                        Competition.Instance.DisplayCompetitionZone(true, false, true, true);
                    }
                    else if (ChallengeBrowser.Instance.editingTemplateDesign)
                    {
                        ChallengeManager.Instance.rootObject.SetActive(true);
                        ChallengeBrowser.Instance.editingTemplateDesign = false;
                    }
                    else if (selectedDesign != null && designFromGallery)
                    {
                        EventManager.EnableHomeScreenCameras(true);
                        bool hasReplayData = selectedDesign != null ? selectedDesign.hasReplayData : false;
                        ShowSelectedGalleryItem(false, hasReplayData);
                        designFromGallery = false;
                    }
                    else
                    {
                        // The rocket ship flag is true when the user's own design is linked to
                        // that challenge's ID. Newly completed non-daily challenges are centred
                        // on, while daily ones refresh the notice board.
                        bool newRocketShipChallenge = currentCanvas != null && currentCanvas.authorID == SocialManager.Instance.m_nUserID && currentCanvas.linkedId == ChallengeManager.Instance.GetRocketShipChallenge().id;
                        ChallengeManager.Instance.ConfigureChallengeTab(false, newRocketShipChallenge);
                        if (currentCanvas != null && ChallengeManager.Instance.activeChallenge != null)
                        {
                            if (ChallengeManager.Instance.activeChallenge.newlyCompleted &&
                                ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.daily)
                            {
                                    ChallengeManager.Instance.CenterOnChallengeObject(currentCanvas.linkedId);
                            }
                            else if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.daily)
                            {
                                IsoWorld.Instance.UpdateNoticeBoard();
                            }
                        }
                    }
                }
                else if (HomeMenu.Instance.meTab.isSelected)
                {
                    // On the Me tab the profile reopens, and a non-hero selection reopens its item
                    // screen from My Designs.
                    UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
                    if (selectedDesign != null && selectedDesign.designType != EnuDesignType.Hero)
                    {
                        UserSettings.Instance.OnHideProfileSettingsClicked();
                        UserSettings.Instance.buttonProfile.ChangeSelection(false);
                        UserSettings.Instance.OnShowMyDesignsClicked(false);
                        bool hasReplayData = selectedDesign != null ? selectedDesign.hasReplayData : false;
                        ShowSelectedGalleryItem(false, hasReplayData);
                    }
                }
                else if (HomeMenu.Instance.galleryTab.isSelected)
                {
                    // Gallery and My Designs tabs return to the selected design's item screen with
                    // the matching camera setup.
                    EventManager.EnableHomeScreenCameras(true, false, false, true);
                    bool hasReplayData = selectedDesign != null ? selectedDesign.hasReplayData : false;
                    ShowSelectedGalleryItem(false, hasReplayData);
                    designFromGallery = false;
                }
                else if (HomeMenu.Instance.designTab.isSelected)
                {
                    HomeMenu.Instance.OpenTab(HomeMenu.Instance.designTab);
                }
                else if (HomeMenu.Instance.myDesignsTab.isSelected)
                {
                    // The fourth camera flag depends on whether a grid cell is still selected.
                    EventManager.EnableHomeScreenCameras(true, true, false, selectedGalleryItem != null);
                    if (selectedDesign != null)
                    {
                        ShowSelectedGalleryItem(false, selectedDesign.hasReplayData);
                    }
                    designFromGallery = false;
                }
            }
        }

        // Reset after every full leave, so the next session starts as a fresh design.
        duplicatedOthersDesign = false;

        // Low-memory devices unload unused assets after the editor closes.
        if (PerfManager.Instance.IsLowMemoryDevice())
        {
            Resources.UnloadUnusedAssets();
        }

        // Leaving an unfinished challenge logs a quit event with its ID before the challenge is
        // cleared.
        if (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.Status != "complete")
        {
            AnalyticsManager.Instance.LogEvent("Challenge:Quit", (int)ChallengeManager.Instance.activeChallenge.id);
        }
        // The active challenge is cleared on every full leave, so the next design opens without
        // challenge UI.
        ChallengeManager.Instance.activeChallenge = null;
        UserSettings.Instance.LeftEditor();
        ShapeExplorer.Instance.Reset();

        // Outside the image maker, the font store is destroyed when no Chinese fonts were used or
        // on a low-memory device.
        if (TTFTextFontStore.Instance != null && !SocialManager.Instance.isImageMaker)
        {
            if (!TextPanelState.Instance.chineseFontsUsed || PerfManager.Instance.IsLowMemoryDevice() || PerfManager.Instance.IsLowMemoryDevice())
            {
                UnityEngine.Object.Destroy(TTFTextFontStore.Instance.gameObject);
            }
        }
    }

    /// <summary>
    /// Turns off the doodler, avatar controller, editor objects and directional lighting, without
    /// the rest of LeaveEditor's teardown.
    /// </summary>
    private void SoftEnableHomeScreenCameras()
    {
        if (Singleton<DoodlerIO>.Instance != null)
        {
            Singleton<DoodlerIO>.Instance.doodlerIsActive = false;
        }
        if (Controller.Instance != null)
        {
            Controller.Instance.SetActive(false);
        }
        if (ReferenceManagerEditor.Instance.avatarObject) ReferenceManagerEditor.Instance.avatarObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.doodlerObject) ReferenceManagerEditor.Instance.doodlerObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.voxelObject) ReferenceManagerEditor.Instance.voxelObject.SetActive(false);
        if (ReferenceManagerEditor.Instance.platformRoot) ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
        if (ReferenceManagerEditor.Instance.directionalLighting) ReferenceManagerEditor.Instance.directionalLighting.SetActive(false);
    }

    /// <summary>
    /// Shows one editor tab's panel and colours the tab buttons. It also closes open category
    /// panels, sets the voxel block-size panel (tools tab outside games), and shows the palette
    /// only on the tools tab for editable shape and voxel designs.
    /// </summary>
    public void SetVisibleTab(UIButton button)
    {
        EnuDesignType designType = ShapeManager.Instance.GetDesign() != null ? ShapeManager.Instance.GetDesign().designType : EnuDesignType.NoModule;

        if (designType == EnuDesignType.Shaper && ShapePanelManager.Instance != null && ShapePanelManager.Instance.categoryRootPanel.activeSelf)
        {
            ShapePanelManager.Instance.CloseCategoryPanel();
        }
        else if (designType == EnuDesignType.Voxel)
        {
            if (VoxelPanelManager.Instance != null && VoxelPanelManager.Instance.categoryRootPanel.activeSelf)
            {
                VoxelPanelManager.Instance.CloseCategoryPanel();
            }

            // The block-size panel is for voxel designs on the tools tab, outside games.
            ReferenceManagerStart.Instance.blockSizePanel.SetActive(button == ReferenceManagerStart.Instance.toolsTabButton && GameMaker.Instance.activeGame == null);
        }

        ReferenceManagerStart.Instance.workspacePanel.SetActive(button == ReferenceManagerStart.Instance.workspaceTabButton);
        invalidPlatformSizeError.SetActive(false);
        // The challenge panel never shows while playing a game.
        ReferenceManagerStart.Instance.challengePanel.SetActive(button == ReferenceManagerStart.Instance.challengeTabButton && !(designLoadReason == DesignLoadReason.playGame));
        ReferenceManagerStart.Instance.printerPanel.SetActive(button == ReferenceManagerStart.Instance.printerTabButton);

        if (ReferenceManagerStart.Instance.printerPanel.activeSelf)
        {
            PrinterManager.Instance.UpdateNowPrintingPanel();
        }

        // The palette follows the same rules as in FinishGoingToEditor, plus being on the tools
        // tab.
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(button == ReferenceManagerStart.Instance.toolsTabButton && (currentModule != EnuDesignType.Competition || Competition.Instance.CanEditSelectedDesign()) && designType != EnuDesignType.Avatar && designType != EnuDesignType.Hero && !(designType == EnuDesignType.Doodler));
        ReferenceManagerStart.Instance.challengeTabButton.gameObject.SetActive(ChallengeManager.Instance.activeChallenge != null);

        // RGB 242,242,244 marks the selected tab and 165,169,171 the others. The challenge tab
        // uses white when selected.
        Color selectedColor = new Color(242f / 255f, 242f / 255f, 244f / 255f);
        Color deselectedColor = new Color(165f / 255f, 169f / 255f, 171f / 255f);
        ReferenceManagerStart.Instance.printerTabButton.gameObject.SetActive(PrinterManager.Instance.showPrinterTab);
        ReferenceManagerStart.Instance.workspaceTabButton.GetComponent<UISprite>().color = (button == ReferenceManagerStart.Instance.workspaceTabButton) ? selectedColor : deselectedColor;
        ReferenceManagerStart.Instance.workspaceTabButton.GetComponent<UIButton>().defaultColor = (button == ReferenceManagerStart.Instance.workspaceTabButton) ? selectedColor : deselectedColor;
        ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UISprite>().color = (button == ReferenceManagerStart.Instance.toolsTabButton) ? selectedColor : deselectedColor;
        ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UIButton>().defaultColor = (button == ReferenceManagerStart.Instance.toolsTabButton) ? selectedColor : deselectedColor;
        ReferenceManagerStart.Instance.challengeTabButton.GetComponent<UISprite>().color = (button == ReferenceManagerStart.Instance.challengeTabButton) ? Color.white : deselectedColor;
        ReferenceManagerStart.Instance.challengeTabButton.GetComponent<UIButton>().defaultColor = (button == ReferenceManagerStart.Instance.challengeTabButton) ? Color.white : deselectedColor;
    }

    /// <summary>
    /// Highlights the background swatch closest to a hex colour. A null colour leaves everything
    /// unchanged. The first swatch within squared RGB distance 0.01 is marked and stored as
    /// selected; if none is that close, all marks are hidden and the selection cleared.
    /// </summary>
    public void UpdateSelectedBgColorButton(string hexColor)
    {
        if (hexColor == null)
        {
            return;
        }

        // get the selected color and evaluate which color button must be marked as selected
        Color col;
        string colorString = hexColor.StartsWith("#") ? hexColor : "#" + hexColor;
        ColorUtility.TryParseHtmlString(colorString, out col);
        int buttonToShow = -1;

        for (int i = 0; i < ReferenceManagerStart.Instance.bgColorButtons.Length; i++)
        {
            Color bgCol = ReferenceManagerStart.Instance.bgColorButtons[i].transform.Find("color").GetComponent<UISprite>().color;
            // Distance is on 0–1 channels. For example, a 0.05 difference in each channel gives
            // 0.0075, which counts as a match.
            Vector3 diff = new Vector3(col.r - bgCol.r, col.g - bgCol.g, col.b - bgCol.b);
            float sum = diff.sqrMagnitude;

            if (sum < 0.01f)
            {
                buttonToShow = i;
                break;
            }
        }

        // show/hide the indicators
        for (int i = 0; i < ReferenceManagerStart.Instance.bgColorButtons.Length; i++)
        {
            ReferenceManagerStart.Instance.bgColorButtons[i].transform.GetChild(0).gameObject.SetActive(i == buttonToShow);
        }

        if (buttonToShow == -1)
        {
            ReferenceManagerStart.Instance.selectedBgColorButton = null;
        }
        else
        {
            ReferenceManagerStart.Instance.selectedBgColorButton = ReferenceManagerStart.Instance.bgColorButtons[buttonToShow];
        }
    }

    /// <summary>
    /// A tap on the selected swatch while the background already has its colour (squared distance
    /// under 0.05) opens the custom picker for it. Otherwise the swatch becomes selected, its
    /// colour is applied, and only its mark shows.
    /// </summary>
    public void BackgroundColorButtonPressed(UIButton button)
    {
        Color currentBackgroundColor = ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop;
        Color buttonColor = button.transform.Find("color").GetComponent<UISprite>().color;
        Vector3 diff = new Vector3(currentBackgroundColor.r - buttonColor.r, currentBackgroundColor.g - buttonColor.g, currentBackgroundColor.b - buttonColor.b);
        float sum = diff.sqrMagnitude;
        // This tolerance is looser than the 0.01 in UpdateSelectedBgColorButton.
        bool colorInPaletteMatchesCurrentBackgroundColor = sum < 0.05f;

        // The picker remembers the swatch colour as origColor, so RevertBackgroundColor can undo
        // its changes.
        if (colorInPaletteMatchesCurrentBackgroundColor && button == ReferenceManagerStart.Instance.selectedBgColorButton)
        {
            if (ShapeManager.Instance.GetDesign() != null)
            {
                AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":OpenBackgroundColourPicker", -1f);
            }

            ReferenceManagerStart.Instance.origColor = buttonColor;
            ReferenceManagerStart.Instance.backgroundCustomColorPanel.SetActive(true);
            ReferenceManagerStart.Instance.backgroundCustomColorPicker.activeColor = buttonColor;
            ReferenceManagerStart.Instance.backgroundCustomColorPicker.RefreshCursor();
            ToggleShieldOnTabButtons(true);
        }
        else
        {
            if (ShapeManager.Instance.GetDesign() != null)
            {
                AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":Button:BackgroundColour", -1f);
            }

            ReferenceManagerStart.Instance.selectedBgColorButton = button;
            // SetBackgroundColor also stores the colour on the design while editing.
            SetBackgroundColor((Color32)buttonColor);
            foreach (UIButton thisButton in ReferenceManagerStart.Instance.bgColorButtons)
            {
                thisButton.transform.GetChild(0).gameObject.SetActive(thisButton == button);
            }
        }
    }

    /// <summary>
    /// Restores the colour the picker started from, then closes the panel.
    /// </summary>
    public void CancelBackgroundColorChange()
    {
        RevertBackgroundColor();
        CloseBackgroundColorPanel();
    }

    /// <summary>
    /// Applies origColor to the background, the selected swatch and the picker cursor. It needs a
    /// selected swatch.
    /// </summary>
    public void RevertBackgroundColor()
    {
        SetBackgroundColor((Color32)ReferenceManagerStart.Instance.origColor);
        ReferenceManagerStart.Instance.selectedBgColorButton.transform.Find("color").GetComponent<UISprite>().color = ReferenceManagerStart.Instance.origColor;
        ReferenceManagerStart.Instance.backgroundCustomColorPicker.activeColor = ReferenceManagerStart.Instance.origColor;
        ReferenceManagerStart.Instance.backgroundCustomColorPicker.RefreshCursor();
    }

    /// <summary>
    /// Closes the custom background panel and removes the tab shields. A cancel event is logged
    /// when the background ends up equal to the original colour during editing.
    /// </summary>
    public void CloseBackgroundColorPanel()
    {
        if (ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop == ReferenceManagerStart.Instance.origColor && ShapeManager.Instance.GetDesign() != null)
        {
            AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":CancelBackgroundColor", -1f);
        }

        ReferenceManagerStart.Instance.backgroundCustomColorPanel.SetActive(false);
        ToggleShieldOnTabButtons(false);
    }

    /// <summary>
    /// Tab shields block the editor tabs while a colour picker is open.
    /// </summary>
    public void ToggleShieldOnTabButtons(bool active)
    {
        foreach (GameObject shield in ReferenceManagerStart.Instance.tabShields)
        {
            shield.SetActive(active);
        }
    }

    /// <summary>
    /// Passes the apply action of grouping mode to ShapeManager.
    /// </summary>
    public void ApplyChangesFromSpecialMode()
    {
        ShapeManager.Instance.ApplyChangesFromSpecialMode();
    }

    public void CancelSpecialMode()
    {
        ShapeManager.Instance.CancelSpecialMode();
    }
    
    /// <summary>
    /// Selects every shape not yet selected. An undo step is recorded first unless grouping is
    /// active, and the selection change is announced only if something changed.
    /// </summary>
    public void GroupSelectAll()
    {
        bool selectionMade = false;

        // Outside grouping, the whole shape list is stored for undo before the selection changes.
        if (!ShapeManager.Instance.groupingActive)
        {
            ShapeManager.Instance.AddToUndo(ShapeManager.Instance.shapes, DataModel.UndoRedoType.Select, string.Empty);
        }

        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            if (!ShapeManager.Instance.selectedShapes.Contains(shape))
            {
                ShapeManager.Instance.SelectOrDeselectShape(shape, true);
                selectionMade = true;
            }
        }

        if (selectionMade)
        {
            ShapeManager.Instance.OnSelectionChanged();
        }
    }

    /// <summary>
    /// Deselects every selected shape except the group king, with the same undo and announcement
    /// rules as GroupSelectAll.
    /// </summary>
    public void GroupDeselectAll()
    {
        bool selectionMade = false;

        if (!ShapeManager.Instance.groupingActive)
        {
            ShapeManager.Instance.AddToUndo(ShapeManager.Instance.shapes, DataModel.UndoRedoType.Select, string.Empty);
        }

        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            // The group king stays selected, so a group always keeps its anchor shape.
            if (ShapeManager.Instance.selectedShapes.Contains(shape) && shape != ShapeManager.Instance.GetGroupKing())
            {
                ShapeManager.Instance.SelectOrDeselectShape(shape, true);
                selectionMade = true;
            }
        }

        if (selectionMade)
        {
            ShapeManager.Instance.OnSelectionChanged();
        }
    }

    /// <summary>
    /// A design is empty when null, when a shape-type design has no shapes in ShapeManager, when
    /// the voxel world reports empty, or when the doodle has no curves. Other types, such as Avatar
    /// and Hero, never count as empty.
    /// </summary>
    public bool DesignIsEmpty(DesignInfo editedDesign)
    {
        if (editedDesign == null)
        {
            return true;
        }

        // Shape types are judged by the live editor's shape list, not by the design's stored data.
        if (editedDesign.designType == EnuDesignType.Shaper || editedDesign.designType == EnuDesignType.NoModule || editedDesign.designType == EnuDesignType.ToyDesigner || editedDesign.designType == EnuDesignType.Gears)
        {
            if (ShapeManager.Instance.shapes.Count == 0)
            {
                return true;
            }
        }

        if (editedDesign.designType == EnuDesignType.Voxel)
        {
            if (World.Instance.IsDesignEmpty())
            {
                return true;
            }
        }

        if (editedDesign.designType == EnuDesignType.Doodler)
        {
            if (Singleton<DoodlerIO>.Instance.painter.Doodle.curves.Count == 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the layer on the object and every descendant, inactive ones included.
    /// </summary>
    public void SetLayerRecursively(GameObject go, int layerNumber)
    {
        foreach (Transform trans in go.GetComponentsInChildren<Transform>(true))
        {
            trans.gameObject.layer = layerNumber;
        }
    }

    /// <summary>
    /// Answer to the effort popup. No finishes anyway without the effort check; Yes keeps editing.
    /// </summary>
    public void DoSomeMoreDesign(bool response)
    {
        if (!response)
        {
            CompleteDesignButtonPressed(true);
        }
    }

    /// <summary>
    /// Finish button. An empty design only logs and stops. A curriculum challenge finished under
    /// five minutes after creation asks for more effort. Otherwise it completes or updates the
    /// challenge, closes templates and help, deselects shapes, hides the editor UI, and opens the
    /// competition or regular finish panel.
    /// </summary>
    public void CompleteDesignButtonPressed(bool ignoreEffortCheck = false)
    {
        EnuDesignType designType = ShapeManager.Instance.GetDesign().designType;
        Debug.Log("Complete design. Current time: " + DateTime.Now + " start time: " + ShapeManager.Instance.GetDesign().creationDate);
        Debug.Log("  Build time: " + (DateTime.Now - ShapeManager.Instance.GetDesign().creationDate));


        // An empty finish is logged with value 1; a real finish below logs value 0.
        if (DesignIsEmpty(ShapeManager.Instance.GetDesign()))
        {
            AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(designType) + ":Button:Finish", 1f);
            return;
        }

        // Example: a curriculum design created 3 minutes ago gets the popup, whose No answer
        // re-enters here with the check skipped.
        if (!ignoreEffortCheck && ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum
                                                                                   && DateTime.Now - ShapeManager.Instance.GetDesign().creationDate < minimumEffortTime)
        {
            Debug.Log("Too fast. Try again!");
            PopupManager.Instance.ShowYesNoPopup("Wait a minute!", "We think you can put some more thought into this design before you send it to your teacher.\n\nDo you want to improve your design?", "YES", "NO",
                this.gameObject, "DoSomeMoreDesign", PopupType.warning);
            return;
        }
        AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(designType) + ":Button:Finish", 0f);

        if (PopupTutorials.Instance.PopupTutorialActive)
        {
            PopupTutorials.Instance.NextPressed(false);
        }


        // Curriculum challenges, or any challenge while offline, are completed here. Custom
        // challenges online only update the user's challenge record.
        if (ChallengeManager.Instance.activeChallenge != null)
        {
            if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum
                || !SocialManager.Instance.m_bIsConnectedToInternet)
            {
                ChallengeManager.Instance.CompleteActiveChallenge();
            }
            else if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.custom)
            {
                MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge, SocialManager.Instance.m_nUserID, string.Empty, ChallengeManager.Instance.activeChallenge.Status);
            }
        }

        // A finished design stops being the template being edited for a challenge or a game being
        // edited.
        if (ChallengeBrowser.Instance.editingTemplateDesign)
        {
            ChallengeBrowser.Instance.SetTemplateDesign(null);
        }

        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.gameState == GameState.Editing)
        {
            GameMaker.Instance.activeGame.SetTemplateDesign(null);
        }

        if (ReferenceManagerStart.Instance.challengePanel.activeSelf)
        {
            ReferenceManagerStart.Instance.challengePanel.SetActive(false);
        }

        HelpManager.Instance.CloseMoviePanel();

        // Avatar designs hide their complete button and UI. A playing animation is paused, and the
        // fact that it was playing is recorded.
        if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.completeAvatarButton.SetActive(false);
            Controller.Instance.HideUIPanels();
            if (Controller.Instance.umaData.umaGenerator.animatorPlaying)
            {
                Controller.Instance.avatarAnimation.Pause();
                Controller.Instance.avatarAnimation.animationWasPlaying = true;
            }
        }

        ShapeManager.Instance.DeselectAllShapes();
        ReferenceManagerStart.Instance.tabButtonParent.SetActive(false);
        ShapeManager.Instance.ShowHideEditorSlidePanel(false);

        // The user's own competition entry opens the competition finish panel.
        if (Competition.Instance.currentCompetitionDetails != null && Competition.Instance.currentCompetitionDetails.userSubmission != null && Competition.Instance.currentCompetitionDetails.userSubmission.design_id == ShapeManager.Instance.GetDesign().globalUID)
        {
            competitionFinishPanel.OpenOnCurrentDesign();
        }
        else
        {
            regularFinishPanel.OpenOnCurrentDesign();
        }
    }

    /// <summary>
    /// Closes whichever finish panel is in use; does nothing when none is.
    /// </summary>
    public void CancelCompleteDesign(bool slideInPanel)
    {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.Close(slideInPanel);
        }
    }

    /// <summary>
    /// Passes on to the finish panel in use; does nothing when none is.
    /// </summary>
    public void EndCompleteDesignProcess(bool skipGallery = false, bool viewMoreChallengeDesigns = false)
    {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.EndCompleteDesignProcess(skipGallery, viewMoreChallengeDesigns);
        }
    }

    public void PauseCompleteRotation()
    {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.PauseCompleteRotation();
        }
    }

    public void ResumeCompletedRotation()
    {
        if (CurrentFinishPanel != null)
        {
            CurrentFinishPanel.ResumeCompletedRotation();
        }
    }

    /// <summary>
    /// Regular panel if in use, otherwise the competition panel if in use, otherwise null.
    /// </summary>
    public FinishPanel CurrentFinishPanel
    {
        get
        {
            if (regularFinishPanel.inUse)
            {
                return regularFinishPanel;
            }
            else if (competitionFinishPanel.inUse)
            {
                return competitionFinishPanel;
            }

            return null;
        }
    }

    public void SubmitSelectedGalleryItemDescription()
    {
        SubmitDesignDescription(false);
    }

    /// <summary>
    /// Saves a new description from the input being edited, or from the polaroid field when no
    /// input is current. It applies to the editor's design when finishing, otherwise to the
    /// selected design. Empty or unchanged text is ignored.
    /// </summary>
    public void SubmitDesignDescription(bool fromCompleteProcess = true)
    {
        string newDescription = string.Empty;

        // UIInput.current is the field that triggered the submit; it loses focus after being read.
        if (UIInput.current != null)
        {
            newDescription = UIInput.current.value;
            UIInput.current.RemoveFocus();
        }
        else
        {
            newDescription = ReferenceManagerStart.Instance.polaroidDescriptionInput.value;
        }

        DesignInfo designInfo = fromCompleteProcess ? ShapeManager.Instance.GetDesign() : selectedDesign;

        // Only a non-empty, changed description is saved and logged.
        if (newDescription != string.Empty && designInfo.description != newDescription)
        {
            AnalyticsManager.Instance.LogEvent(fromCompleteProcess ? "Finish" : "SGI:Design:DescriptionChanged", -1f);

            designInfo.description = newDescription;
            designInfo.modificationDate = DateTime.Now;
            // Syncing the save time to the design's lastChange means a description edit alone does
            // not make LeaveEditor save again.
            ShapeManager.Instance.lastChangeSaveTime = designInfo.lastChange;
            HandleSocialEvents.Instance.SaveChanges(designInfo, false);
        }

        // In the finish tutorial, entering a description advances a step once a title exists and
        // all shields are active.
        if (fromCompleteProcess)
        {
            if (CompleteStepsHandler.Instance.tutorial
                && ReferenceManagerStart.Instance.polaroidTitleInput.value != string.Empty
                && CompleteStepsHandler.Instance.AllShieldsActive())
            {
                CompleteStepsHandler.Instance.AdvanceCompleteStep();
            }
        }
    }

    /// <summary>
    /// Shares the current design on the activity feed for 2 tokens. Checks run in order, each
    /// showing a popped-in error and stopping: enough tokens, a non-empty message, accepted terms.
    /// On success all three errors are hidden, the share is sent, 2 tokens are used, and the finish
    /// panel returns.
    /// </summary>
    public void DoActivityShare()
    {
        // Fewer than 2 tokens stops the share before any other check.
        if (SocialManager.Instance.tokens < 2)
        {
            CompleteStepsHandler.Instance.broadcastErrorTokens.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.broadcastErrorTokens.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.broadcastErrorTokens);
            iTween.ScaleTo(CompleteStepsHandler.Instance.broadcastErrorTokens, iTween.Hash("scale", Vector3.one, "time", .5f, "easetype", "easeOutBack"));
            return;
        }
        
        if (CompleteStepsHandler.Instance.broadcastInput.value == string.Empty)
        {
            CompleteStepsHandler.Instance.descriptionError.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.descriptionError.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.descriptionError);
            iTween.ScaleTo(CompleteStepsHandler.Instance.descriptionError, iTween.Hash("scale", Vector3.one, "time", .5f, "easetype", "easeOutBack"));
            return;
        }
        
        if (!CompleteStepsHandler.Instance.broadcastTermsToggle.value)
        {
            CompleteStepsHandler.Instance.broadcastErrorTerms.transform.localScale = Vector3.zero;
            CompleteStepsHandler.Instance.broadcastErrorTerms.SetActive(true);
            iTween.Stop(CompleteStepsHandler.Instance.broadcastErrorTerms);
            iTween.ScaleTo(CompleteStepsHandler.Instance.broadcastErrorTerms, iTween.Hash("scale", Vector3.one, "time", .5f, "easetype", "easeOutBack"));
            return;
        }
        
        CompleteStepsHandler.Instance.broadcastErrorTerms.SetActive(false);
        CompleteStepsHandler.Instance.broadcastErrorTokens.SetActive(false);
        CompleteStepsHandler.Instance.descriptionError.SetActive(false);
        SocialManager.Instance.ShareOnActivityFeed(CompleteStepsHandler.Instance.broadcastInput.value, ShapeManager.Instance.GetDesign().globalUID, HandleSocialEvents.Instance.gameObject);
        PopupManager.Instance.ShowInfoPopup("Success!", "Your design will be reviewed and posted soon!", LanguageManager.Instance.GetTextValue("ButtonOk"));
        // Tokens are used after the share request is sent.
        SocialManager.Instance.UsedTokens(2);

        CompleteStepsHandler.Instance.broadcastPanel.SetActive(false);
        CurrentFinishPanel.rootPanel.SetActive(true);
        MaskedMakers.Instance.ShowMaskedMakersOnCompleteScreen();

        // If the fourth step shield is active the finish steps advance. Without a record button
        // this counts as the last step.
        if (CompleteStepsHandler.Instance.buttonShields[3].activeSelf)
        {
            if (!CompleteStepsHandler.Instance.recordButton.activeSelf)
            {
                CompleteStepsHandler.Instance.hasDoneLastStep = true;
            }

            CompleteStepsHandler.Instance.AdvanceCompleteStep();
        }
    }

    /// <summary>
    /// Each video action is passed to the finish panel in use, and ignored when none is.
    /// </summary>
    public void DeleteCapturedVideoConfirmation()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.DeleteCapturedVideoConfirmation();
        }
    }

    public void SaveCapturedVideoToDisk()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.SaveCapturedVideoToDisk();
        }
    }

    public void StartRecordingVideo()
    {
        if (CurrentFinishPanel)
        {
            CurrentFinishPanel.StartRecordingVideo();
        }
    }
}
