/*
 * Acts as the client-side hub for a networked design and shape app. It starts login, connection
 * and sync work through SocialManager. Its HandleReplies switch sends each server reply
 * dictionary, by its request_type, to a handler that updates DesignManager, MeshManager,
 * ChallengeManager and the UI. Shared state is its own cache of mesh-ID lists per drawer and per
 * category, plus flags for outstanding fetches, filled by OnLoggedIn online or by
 * FinishLoggingInWhenOffline polling offline. Several coroutine handlers wait for MakerAssets to
 * finish loading local designs or meshes before touching shared lists. Update drives the login
 * timeout popup and finishes mesh groups that ProcessMeshes marks ready.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using MHLab.PATCH.Debugging;
using System.Text.RegularExpressions;
using SmartLocalization;
using ArabicSupport;

/// <summary>
/// One instance is expected. Awake stores it in the static Instance, and requests made here pass
/// this component's gameObject to SocialManager, so replies carry it as their receiver.
/// </summary>
public class HandleSocialEvents : MonoBehaviour {

	[HideInInspector] public Dictionary<string,object>[] swatchData;
	public Dictionary<string,object>[] wheelPrices;
	public Dictionary<string,object>[] truckPrices;
	public Dictionary<string,object>[] deckPrices;
	public Dictionary<string,object>[] shipmentPrices;

	/// <summary>
	/// Queue of group IDs whose meshes ProcessMeshes has decoded. Update looks only at the head
	/// entry and removes it once every mesh of that group reports complete.
	/// </summary>
	private List<string> meshGroupsReadyToProcess = new List<string>();
	/// <summary>
	/// Meshes awaiting decoding, each tagged with a group ID. ProcessMeshes handles the first group
	/// it finds, and Update deletes a group's entries after finishing it.
	/// </summary>
	public List<ConvertableDataModelMesh> meshesToConvert = new List<ConvertableDataModelMesh>();
	/// <summary>
	/// Maps the GUID made for each GetMissingMeshes reply to that reply's receiver object. Entries
	/// are added in GetMissingMeshesReply and are not removed within this class.
	/// </summary>
	public Dictionary<string,GameObject> receiversByGroupId = new Dictionary<string, GameObject>();

	/// <summary>
	/// UIDs of meshes made public locally but not yet confirmed by the server.
	/// MakeShapeElementsPublic sends the whole list each time, and MakeMeshesPublicReply removes
	/// the IDs the server confirms.
	/// </summary>
	private List<string> meshesToShare = new List<string>();
	/// <summary>
	/// Set while an owned-designs fetch is outstanding. OnConnectionGained uses it to retry that
	/// fetch instead of syncing, and it drives the owned-designs and hero loading labels.
	/// </summary>
	public bool isWaitingForOwnedDesigns;
	private bool isWaitingForMeshes;
	public bool isWaitingForHeroMeshes;
	public bool isWaitingForChallenges;
	public bool isFetchingCompletedChallenges;
	public bool isFetchingShapePackSmallImages;
	public bool isFetchingInitialHeroMeshUids;
	[HideInInspector] public List<string> textureInDrawerIDs = new List<string>();
	[HideInInspector] public List<string> videoInDrawerIDs = new List<string>();
	/// <summary>
	/// Ordered mesh UID lists for the shaper and voxel drawers. Category and login mesh-info
	/// replies rebuild them, and SyncLocalToServerMesh appends local meshes not yet on the server.
	/// </summary>
	[HideInInspector] public List<string> meshInDrawerIDs = new List<string>();
	/// <summary>
	/// Category name mapped to ordered shaper mesh UIDs. Awake seeds _15, and category and login
	/// replies replace an entry wholesale instead of appending to it.
	/// </summary>
	public Dictionary<string, List<string>> meshInCategoriesIds = new Dictionary<string, List<string>>();
	/// <summary>
	/// Voxel counterpart of meshInCategoriesIds, seeded with _23 in Awake and rebuilt the same way.
	/// </summary>
	public Dictionary<string, List<string>> meshInVoxelCategoriesIds = new Dictionary<string, List<string>>();
	/// <summary>
	/// Hero category map, filled only by GetMeshInfoForHeroCategory replies from the hero mesh UIDs
	/// in that reply.
	/// </summary>
	public Dictionary<string, List<string>> meshInHeroCategoriesIds = new Dictionary<string, List<string>>();
	/// <summary>
	/// Filled from a fixed list in ClearLists. GetBasicMeshInfoReply and ProcessMeshes check it to
	/// set isInToyDesignerDrawer on meshes that arrive later.
	/// </summary>
	[HideInInspector] public List<string> meshInToyDesignerDrawerIDs = new List<string>();
	[HideInInspector] public List<string> meshInVoxelDrawerIDs = new List<string>();
	[HideInInspector] public List<string> meshInHeroDrawerIDs = new List<string>();
	[HideInInspector] public List<string> groupInDrawerIDs = new List<string>();
	[HideInInspector] public List<string> groupTemplateIDs = new List<string>();
	[HideInInspector] public List<string> swatchTextureIDs = new List<string>();
	[HideInInspector] public List<string> swatchVideoIDs = new List<string>();
	[HideInInspector] public List<string> designsViewed = new List<string>();
	[HideInInspector] public bool isLoggedIn;
	/// <summary>
	/// Seconds the login may wait for data before the slow-connection popup. It is copied into
	/// _timeoutTimer whenever counting restarts.
	/// </summary>
	public float timeoutLengthForLogin = 20f;
    /// <summary>
    /// Counts down by frame time in Update while countingForLoginTimeout is set. A negative value
    /// fires the popup once.
    /// </summary>
    private float _timeoutTimer;
	public bool countingForLoginTimeout;
	/// <summary>
	/// Set from whether the last successful GetMissingMeshes reply carried not_all.
	/// </summary>
	public bool moreMissingMeshes;

	/// <summary>
	/// Holds the last instance whose Awake ran. Other classes reach this handler through Instance.
	/// </summary>
	private static HandleSocialEvents instance;

	public static HandleSocialEvents Instance {
		get {
			return instance;
		}
	}

	/// <summary>
	/// Reports isWaitingForMeshes, which the login mesh-info reply clears.
	/// </summary>
	public bool IsWaitingForData
	{
		get { return isWaitingForMeshes; }
	}

	/// <summary>
	/// Stores the singleton and seeds the built-in _15 shaper and _23 voxel categories with fixed
	/// UID lists, so both entries exist before any server reply. FinishLoggingInWhenOffline later
	/// leaves meshes of these two categories out of its offline buckets.
	/// </summary>
	void Awake() {
		instance = this;

		string[] defaultDraw = new string[] {
			"1622e753-ca22-4f23-996f-de8cdd81f90a"
			, "c1b8daa8-56dc-4581-80cd-27f33a8335f1"
			, "79c126c8-563b-40a9-9cf2-92b3c58fe070"
			, "732a2bc3-3149-4809-a14b-42a2d3da8909"
			, "12cbe9aa-ace2-4f22-ad89-b99157b0cda1"
			, "04e310aa-3d9b-4c15-9e57-cbdcd2c77645"
			, "c84cbc60-ac42-485d-b400-33c8ef313ea4"
			, "f647354b-27fb-449f-843b-68fc4f385b82"
			, "e3f00d5b-4302-4d39-abd0-ad169e952388"
			, "f6cf5602-339b-41ca-aff4-a98c499dd77e"
			, "bc93b956-5159-413c-81fa-fed71bcb7798"
			, "eeb503f1-3d86-4b95-ad54-1b0d56a77fad"
			, "47ea6617-c34b-4bd5-b9e5-90ad1eba0a74"
			, "734ddd66-1563-4b92-b382-d36ab2b17473"
			, "0a671570-1276-4443-9e13-5da6322b43f9"
			, "00d4bada-a646-4ce7-bf01-dcb4386628a4"
			, "95c05cde-ee7c-4a89-a17e-5ee01d9c7fad"
			, "02ea759d-bc24-475b-a540-25578e7cb02f"
			, "5fd7bf5c-3fbd-479d-8027-c2fda7049d7d"
		};

		string[] defaultVoxel = new string[] { 
			"968cc7db-295f-432c-bfa4-2ec75f133c1c", "b047a87c-7e68-4de6-883c-e8ead334d107", "b9250957-9088-43ef-a9a1-d9e9cb207c32",
			"09a3d842-dcb7-4bdc-ad71-48b8c0dd041d", "417ed24c-f2ba-4e2a-a3c1-00827860521b", "a84c10ab-bad1-4fbd-93cd-7882f5e40d39",
			"14d72de5-4b9d-4af7-8b60-5482ca9f0c41", "1771bc7d-a547-4d06-b378-36514627aa92", "d7bbc7d0-91c8-484c-9700-fa9b59d8d1cc",
			"049080bc-0ddc-4e64-9d66-1f438974792a", "4b4a278e-927b-4e9d-ae41-fcf51c7e92e9", "30c0f0e2-035d-4ea4-82e8-0c1126cfb08a"
		};

		meshInCategoriesIds.Add("_15", IEnumerableExtension.ToList(defaultDraw));
		meshInVoxelCategoriesIds.Add("_23", IEnumerableExtension.ToList(defaultVoxel));
	}

	/// <summary>
	/// Language switches then call OnLanguageChanged for the life of this object. The handler is
	/// not unsubscribed within this class.
	/// </summary>
	void Start() {
		LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
	}

	private void OnLanguageChanged(LanguageManager thisLanguageManager) {
		// Nothing is requested while the language is being switched as part of login, or when no
		// user is logged in.
		if (SocialManager.Instance.switchingLanguageOnLogin || !SocialManager.IsLoggedIn)
		{
			return;
		}

		// Collects every mesh UID MeshManager holds and asks for basic info on all of them in one
		// request. A reply tagged GetBasicMeshInfo goes to GetBasicMeshInfoReply, which rewrites
		// localised names, descriptions and tags.
		List<string> allMeshIds = new List<string>();
		foreach (var kvp in MeshManager.Instance.Meshes) {
			allMeshIds.Add(kvp.Key);
		}
		SocialManager.Instance.GetBasicMeshInfo(allMeshIds, gameObject);
	}

	/// <summary>
	/// Resets per-user lists at login. The share queue, the shaper, voxel and toy designer drawer
	/// lists and the viewed designs are emptied, while the category maps keep their entries. The
	/// toy designer drawer is then refilled from a fixed list.
	/// </summary>
	public void ClearLists(){
		meshesToShare.Clear();
		meshInDrawerIDs.Clear();		
		meshInVoxelDrawerIDs.Clear();		
		meshInToyDesignerDrawerIDs.Clear();		
		designsViewed.Clear();

		// populate the toy designer drawer
		Debug.Log("Hack to set toy designer meshes");
		List<string> uids = new List<string> { 
			"99c41a02-1f7f-4d2f-a070-444811d8a279",
			"88120f5c-f8e4-4fb9-ac10-b3e28a1c8e2f",
			"0a671570-1276-4443-9e13-5da6322b43f9",
			"0f6cb31e-5b39-4adb-b070-80e8bf235d9a",
			"174432a7-c606-44b4-a995-7e7357d35b40",
			"e69fa981-efa9-4b2a-8e56-d0dcf320d932",
			"77e3080c-d183-4564-8fae-03e31b2e4a49",
			"9b1678dc-0633-4901-b0c2-de6d8591f317",
			"9f00a683-5d48-4b4f-9f66-7dbb7b02d3ba",
			"ba415917-73ee-4b7c-81ea-1a1aa7bc7a16",
			"e9ece05e-15bd-4c10-b1e9-d90441118940",
			"03e3d597-05ca-4514-a51b-95971c5cdad7",
			"8539e7b0-4c3c-46d5-ac48-c24fc96e0600",
			"a9c14d7f-4b76-4b0a-a9b4-d6e9e5475ea6",
			"ca6c3ba8-228a-4ace-9e30-3aa16526262c",
			"7591eed7-6092-443e-80fd-a0ca170bb22d",
			"fe57c399-7b90-45bd-b4b9-7aea2bb5da05",
			"03c9b861-9630-49cc-973e-6eb09159e37f",
			"015f03c2-3111-41b9-afd9-2420212997f8",

			"12cbe9aa-ace2-4f22-ad89-b99157b0cda1",
			"57bd8868-22fe-49de-b688-ab2d9c8638e3",
			"79c126c8-563b-40a9-9cf2-92b3c58fe070",
			"95c05cde-ee7c-4a89-a17e-5ee01d9c7fad",
			"64c9c85f-8bb5-456b-8265-e0d4a5b66804",
			"4d1bec4b-6db0-41b3-8160-c7b90f0049ab",
			"ac7d3f79-fd9e-4688-81bb-60bd033101ed",
			"a2bdc1dd-42ac-4434-b94f-df3b1eb7d85f",
			"2c248fbd-6fb9-4880-9ac9-3cee936997aa",
			"2020389b-fd70-40a2-b5c3-cd3f356a2f19",
			"ffbad59e-7ab3-479c-b701-1dc7c72cafd3",
			"f47d8c0a-e29d-4900-a5a3-b956a7b9961a",
			"f719692f-feb1-4869-b5ac-87774d4886a2",

			"5950e132-060b-4694-8bac-13ee737388d0",
			"ebe7b059-1201-4522-861c-1e0e9a111b69",
			"c0134f07-da26-4690-9643-b8b6567d66f9",
			"5490d1a4-10d5-44b4-ad00-23ea407d8bf6",
			"0e1244d3-db0f-4a53-9f64-cf6eb69fbfbb",
			"c5c2a325-4d86-4f57-93ad-da58d5e87fb2",
			"c7094584-da97-478a-a73f-c6e148e78134",
			"f5d7ef23-cdb5-4a8f-98f4-f7dda1ad97aa",
			"fc753907-5cfc-43f4-9164-ff28ca401ea3",
			"afe74341-3df8-48c9-a8da-abb96180cc34",
			"0fdf01ed-da14-420f-acd2-999e661ec1b3",
			"ca0275ff-9df0-4840-8ee0-417a4ad8d02d",
			"60de9e90-2efa-46ad-9665-84512f8fe928",
			"575af95a-c3fa-4059-bd62-aa963b80f6c0"
		};
		meshInToyDesignerDrawerIDs.AddRange(uids);
		// Only meshes already loaded are flagged here. Meshes that arrive later get the flag from
		// GetBasicMeshInfoReply or ProcessMeshes, which check meshInToyDesignerDrawerIDs.
		foreach (string uid in uids)
		{
			DataModelMesh meshData = MeshManager.Instance.GetMeshData(uid);
			if (meshData != null)
				meshData.isInToyDesignerDrawer = true;
		}
	}

	/// <summary>
	/// Runs when connectivity returns. It refreshes the profile button and checks the teacher PIN
	/// if not done. For a logged-in user with a positive ID it resumes the owned-designs fetch or
	/// pushes local changes, uploads unsynced meshes, prunes small cached categories, refills empty
	/// shape grids and refreshes the world view.
	/// </summary>
	public void OnConnectionGained(){
		// The profile button is shown and clickable only when the login camera is off, the start
		// scene references exist, the web view is hidden and no login or logout is in progress.
		bool bShowProfileButton = !ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf && ReferenceManagerStart.Instance != null && !ReferenceManagerStart.Instance.webView.visible && !SocialManager.Instance.m_bLoggingInOutInProgress;
		UserSettings.Instance.UpdateProfileButton(enableInteraction: bShowProfileButton, enableVisibility: bShowProfileButton, notificationVisible: false);
		
		// CheckTeacherPinReply sets teacherPinChecked whatever the result. Once any reply arrives,
		// later reconnections skip this request.
		if (!SocialManager.Instance.teacherPinChecked)
		{
			SocialManager.Instance.CheckTeacherPin(gameObject);
		}

		// Server sync needs both a session and a user ID above zero. Otherwise only the login
		// screens are adjusted.
		if (SocialManager.IsLoggedIn && SocialManager.Instance.m_nUserID > 0){
			// An owned-designs fetch that never completed is retried first. Its reply runs
			// SyncLocalToServerDesign itself when no sync popup is open.
			if (isWaitingForOwnedDesigns){
				StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
			}else{
				SyncLocalToServerDesign();
				RemoveDeletedDesigns();
			}

			CheckForUnsyncedMeshes();

			// Cached _drawn, _imported, _mine and _community lists holding fewer than 50 UIDs are
			// removed from the maps. A list of 49 is removed, one of 50 stays.
			if (meshInCategoriesIds.ContainsKey("_drawn") && meshInCategoriesIds["_drawn"].Count < 50) {
				meshInCategoriesIds.Remove("_drawn");
			}
			if (meshInCategoriesIds.ContainsKey("_imported") && meshInCategoriesIds["_imported"].Count < 50) {
				meshInCategoriesIds.Remove("_imported");
			}
			if (meshInVoxelCategoriesIds.ContainsKey("_mine") && meshInVoxelCategoriesIds["_mine"].Count < 50) {
				meshInVoxelCategoriesIds.Remove("_mine");
			}
			if (meshInVoxelCategoriesIds.ContainsKey("_community") && meshInVoxelCategoriesIds["_community"].Count < 50) {
				meshInVoxelCategoriesIds.Remove("_community");
			}

            // When the editor is open on a Shaper or Voxel design and the matching shape grid has
            // no children, the current category is reloaded with its refresh flag set.
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null) {
                if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Shaper
                    && ReferenceManagerStart.Instance.shape3DInShapePanelGrid.transform.childCount == 0
                    && ShapePanelManager.Instance != null) {
                    ShapePanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategory, true);
				} else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel 
					&& ReferenceManagerStart.Instance.shape3DInVoxelGrid.transform.childCount == 0 
					&& VoxelPanelManager.Instance != null) {
                    VoxelPanelManager.Instance.UserCategoryChanged(UserSettings.Instance.currentCategoryVoxel, true);
                }
			}

			// Building states are refreshed only while the world root is active. The notice board
			// is refreshed only while the daily challenge is being viewed.
			if (IsoWorld.Instance.isoWorldRoot.activeSelf) {
				ChallengeManager.Instance.UpdateBuildingEnabledStates();
				if (IsoWorld.Instance.lookingAtDailyChallenge)
					IsoWorld.Instance.UpdateNoticeBoard();
			}
		}else if (LoginManager.Instance.loginUserPanel.activeSelf){
			foreach (GameObject overlay in LoginManager.Instance.offlineOverlays) {
				overlay.SetActive(false);
			}
		}else if (LoginManager.Instance.usernamePanel.activeSelf){
			LoginManager.Instance.usernameRandomButton[LoginManager.Instance.visibleIdx].SetActive(true);
		}

		DesignManager.Instance.ConfigureGalleryOnlineState();
	}

	/// <summary>
	/// Completes login for both online and offline sessions. showMakersIntro is passed to
	/// HideLoginScreen, createAccount loads the hero instead of fetching owned designs, and
	/// syncedId goes to RecheckOwnedDesigns. isLoggedIn is set at the end of every path except the
	/// group-login early return.
	/// </summary>
	public void OnLoggedIn(bool showMakersIntro = false, bool createAccount = false, int syncedId = 0){
		// With group login active and no member chosen yet, the group screen is shown and the rest
		// of login does not run.
		if (SocialManager.Instance.m_bGroupLoginActive && !SocialManager.Instance.m_bGroupLoginChosen){
			LoginManager.Instance.ShowGroupLoginScreen();
			return;
		}
		MakerAssets.Instance.SetPaths(false);
		SocialManager.Instance.LoadUserList();
		// ClearLists runs before LoadLocalContent starts, so the toy designer flags it sets reach
		// only meshes already in MeshManager at this point.
		ClearLists();
		if (DesignManager.Instance != null)
		{
			DesignManager.Instance.RecheckOwnedDesigns(syncedId);
		}
		// Local content loads as a coroutine. Coroutines in this class poll
		// MakerAssets.isLoadingLocalDesigns and isLoadingLocalMeshes before using local data.
		StartCoroutine(MakerAssets.Instance.LoadLocalContent(false));

		// Prints the seconds elapsed since MakerAssets.ticksAtStart to two decimals. A tick is 100
		// nanoseconds, so 35,000,000 ticks prints 3.50.
		if (MakerAssets.showTimeStamps) {
			Debug.LogWarning("Timestamp: " + new System.TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2") + 
				" - HandleSocialEvents->OnLoggedIn after loading local content");
		}

		UserSettings.Instance.RefreshShowTips(true);

		if (DesignManager.Instance != null){
			DesignManager.Instance.isPreview = false;
			DesignManager.Instance.SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy, false);
			DesignManager.Instance.userEditingDesignCalledThisSession = false;
		}

		if (ShapePanelManager.Instance != null && ShapePanelManager.Instance.drawButton.isSelected){
			ShapePanelManager.Instance.drawButton.ChangeSelection(false);
			ShapePanelManager.Instance.OnDrawButtonClicked(false);
		}

		AnalyticsManager.Instance.LoggedIn();
		// The online branch needs a connection and must not be in image-maker mode. Everything
		// else takes the offline polling path below.
		if (SocialManager.IsConnectedToInternet && !SocialManager.Instance.isImageMaker){
			if (SocialManager.IsLoggedIn){
                Debugger.SendLogfile();
                // Starts the login timeout. Update shows the slow-connection popup if the timer
                // runs out before something clears countingForLoginTimeout.
                _timeoutTimer = timeoutLengthForLogin;
				countingForLoginTimeout = true;

				// Copies the session's progress flags and curriculum into localUserInfo and saves
				// it. FinishLoggingInWhenOffline reads them back on a later offline login.
				SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = SocialManager.Instance.userHasCreatedFirstDesign;
				SocialManager.Instance.localUserInfo.hasUsedFinishProcess = SocialManager.Instance.userHasUsedFinishProcess;
				SocialManager.Instance.localUserInfo.hasMadeMaze = GameBrowser.Instance.hasMadeMaze;
				SocialManager.Instance.localUserInfo.hasUnlockedWorld = SocialManager.Instance.worldAvailableForUser;
				SocialManager.Instance.localUserInfo.curriculum = SocialManager.Instance.curriculum;
				SocialManager.Instance.localUserInfo.Save();

				// A new account loads its hero directly. An existing account fetches owned designs
				// and shows loading labels until GetOwnedDesignsReply clears
				// isWaitingForOwnedDesigns.
				if (createAccount){
					StartCoroutine(UserSettings.Instance.LoadHero(true));
				}else{
					StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
					isWaitingForOwnedDesigns = true;
					if (DesignManager.Instance != null)
					{
    					DesignManager.Instance.ownedDesignsLoadingLabel.SetActive(isWaitingForOwnedDesigns);
					}
					UserSettings.Instance.heroLoadingLabel.SetActive(isWaitingForOwnedDesigns);
				}

				// Uploads local meshes once local loading finishes. Unsynced user challenge files
				// are pushed right away, challenges cleared, and pending design deletions sent.
				StartCoroutine(SyncLocalToServerMesh());
				SyncLocalToServerUserChallenges();

				if (ChallengeManager.Instance != null) {
					ChallengeManager.Instance.ClearChallenges();
				}
				
				RemoveDeletedDesigns();
				SocialManager.Instance.GetLockedStatusForHeroMeshes(gameObject);
				ChallengeManager.Instance.UpdateBuildingEnabledStates();

				// Each flag marks a fetch whose reply is still pending. Low-memory devices skip
				// the shape pack thumbnails, so isFetchingShapePackSmallImages stays false there.
				isWaitingForChallenges = true;
				isFetchingCompletedChallenges = true;
				isWaitingForHeroMeshes = true;
				if (!PerfManager.Instance.IsLowMemoryDevice())
				{
					ShapeExplorer.Instance.GetSmallShapePackImages();
					isFetchingShapePackSmallImages = true;
				}
			}

			if(NotificationsManager.Instance) {
				NotificationsManager.Instance.RegisterForNotifications();
			}

			NotificationsManager.Instance.SwitchPollingStatus(true, true);

			CheckForPreviousCrashReport();

			// The login screen is hidden unless a sync is running or the session started offline.
			// During a sync the login timeout is stopped instead.
			if (!SocialManager.Instance.syncInProgress && !SocialManager.Instance.offlineFromLogin){
				StartCoroutine(LoginManager.Instance.HideLoginScreen(showMakersIntro));
			}else if (SocialManager.Instance.syncInProgress){
				countingForLoginTimeout = false;
			}

			Debug.Log("HandleSocialEvents.. stl upload.. stlToLoadAfterLogin = " + LoginManager.Instance.stlToLoadAfterLogin);
			// A mesh file queued before login is uploaded now, and the queue is emptied so it is
			// not uploaded a second time.
			if (!string.IsNullOrEmpty(LoginManager.Instance.stlToLoadAfterLogin)) {
				StartCoroutine(MeshImporter.Instance.StartMeshUpload(LoginManager.Instance.stlToLoadAfterLogin));
				LoginManager.Instance.stlToLoadAfterLogin = string.Empty;
			}

			UserSettings.Instance.settingsPageButton.SetActive(false);
			SocialManager.Instance.offlineFromLogin = false;
			SocialManager.Instance.GetWifiName();
		}else{
			// Offline: the timeout is stopped, and FinishLoggingInWhenOffline is polled
			// immediately and then every half second until local loading is done, when it cancels
			// itself.
			countingForLoginTimeout = false;
			SocialManager.Instance.offlineFromLogin = true;

			InvokeRepeating("FinishLoggingInWhenOffline", 0, 0.5f);
		}

		isLoggedIn = true;
	}

	/// <summary>
	/// Each frame advances the login timeout and checks at most one completed mesh group.
	/// </summary>
	void Update(){
		if (countingForLoginTimeout){
			// With the default 20 seconds at 60 frames per second, the timer goes negative after
			// about 1,200 frames. Counting stops before the popup so it shows once, and only if
			// the login camera is still active.
			if (_timeoutTimer < 0){
				countingForLoginTimeout = false;

				if (ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf) {
					LanguageManager language = LanguageManager.Instance;
					PopupManager.Instance.ShowYesNoPopup(
						language.GetTextValue("DialogTitle17"),
						language.GetTextValue("DialogContent29"),
						language.GetTextValue("ButtonGoOffline"),
						language.GetTextValue("ButtonWait"),
						gameObject,
						"CancelDataRetrieval",
						PopupType.message,
						10,
						false,
						false
					);
					LoginManager.Instance.HideLoadingIndicator();
					// currentPopupData tags the open popup. The popup's buttons call
					// CancelDataRetrieval on this object, which clears the tag.
					PopupManager.Instance.currentPopupData = "SlowConnectionOnLogin";
				}
			}
			_timeoutTimer -= Time.deltaTime;
		}

		// Only the head of the ready queue is examined. A later group waits until the head group
		// finishes.
		if (meshGroupsReadyToProcess.Count > 0){
			string groupId = meshGroupsReadyToProcess[0];
			ConvertableDataModelMesh temporaryHeroMesh = null;
			bool done = true;

			// The group is done only when every entry with its ID is complete. The first complete
			// entry supplies the design ID compared with the design waiting for missing meshes.
			foreach (ConvertableDataModelMesh convertableMesh in meshesToConvert){
				if (convertableMesh.groupId == groupId){
					if (!convertableMesh.complete){
						done = false;
						break;
					}else{
						if (temporaryHeroMesh == null) {
							temporaryHeroMesh = convertableMesh;
						}
					}
				}
			}

			// If the editor's design is the one waiting, loading finishes through the product
			// creator in image-maker mode, or through the design manager when heading to the
			// editor. The missing-mesh state is then reset.
			if (done){
				if (ShapeManager.Instance != null &&
				    ShapeManager.Instance.bIsWaitingForMissingMeshes &&
				    ShapeManager.Instance.GetDesign() != null &&
				    ShapeManager.Instance.GetDesign().globalUID == temporaryHeroMesh.sDesignID){
					if (SocialManager.Instance.isImageMaker) {
						ProductCreator.Instance.FinishLoadingDesign();
					} else {
						if (ShapeManager.Instance.bWaitingToGoToEditor) {
							DesignManager.Instance.FinishLoadingDesign();
						}
					}
					ShapeManager.Instance.bIsWaitingForMissingMeshes = false;
					ShapeManager.Instance.missingMeshes.Clear();
				}

				// Removing from the back means RemoveAt does not shift entries that have not been
				// checked yet.
				for (int i = meshesToConvert.Count - 1; i >= 0; --i) {
					if (meshesToConvert[i].groupId == groupId) {
						meshesToConvert.RemoveAt(i);
					}
				}
				meshGroupsReadyToProcess.Remove(groupId);
			}
		}
	}

	public void GetInfoForNewAccount(){
		RemoveDeletedDesigns();
	}

	/// <summary>
	/// Reports crash logs found beside the app's data folder once each. Image-maker mode skips the
	/// whole scan.
	/// </summary>
	void CheckForPreviousCrashReport(){
		if (SocialManager.Instance.isImageMaker){
			return;
		}
		string podDataPath = Application.dataPath + "/../";
		DirectoryInfo directoryInfo = new DirectoryInfo(podDataPath);
		DirectoryInfo[] podDirectories = directoryInfo.GetDirectories();
		foreach (DirectoryInfo podDirectory in podDirectories){
			// A directory qualifies when its name is four digits, dash, two digits, dash, two
			// digits, underscore and one or more digits, such as 1234-56-78_9. A PlayerPrefs key
			// with the directory's name marks it as already reported.
			bool isCrashDataDir = Regex.IsMatch(podDirectory.Name, @"^\d{4}-\d{2}-\d{2}_\d+$");
			bool previouslySaved = PlayerPrefs.HasKey(podDirectory.Name);
			if (isCrashDataDir && !previouslySaved){
				FileInfo[] crashFiles = podDirectory.GetFiles();
				foreach (FileInfo crashFile in crashFiles){
					// Every file whose name contains output_log but not meta is reported together
					// with the device description.
					if (crashFile.Name.Contains("output_log") && !crashFile.Name.Contains("meta")){
						string crashMessage = "Device type: " + SystemInfo.deviceType + 
							" / name: " + SystemInfo.deviceName + 
							" / model: " + SystemInfo.deviceModel + 
							" / operating system: " + SystemInfo.operatingSystem + 
							" / Application.platform: " + Application.platform;
						// Files over 1,000,000 bytes send a short note instead of their content.
						// Smaller files are read whole and sent as base64, which grows the text by
						// a third: 900,000 bytes become 1,200,000 characters.
						if (crashFile.Length > 1000000){
							SocialManager.Instance.EmailCrashReport(crashMessage, "Log file was greater than 1 megabyte - skipping upload", false);
						}else{
							FileStream fs = crashFile.OpenRead();
							byte[] crashData = new byte[crashFile.Length];
							fs.Read(crashData, 0, crashData.Length);
							fs.Close();

							string base64 = Convert.ToBase64String(crashData);
							SocialManager.Instance.EmailCrashReport(crashMessage, base64, true);
						}
					}
				}
				// The directory is marked after its files are handled, so it is not scanned again
				// on later logins whatever the sends returned.
				PlayerPrefs.SetInt(podDirectory.Name, 1);
			}
		}
	}

	/// <summary>
	/// Handles the slow-connection popup. goOffline forces offline mode and returns to the login
	/// screen; otherwise the full timeout restarts and the loading indicator comes back.
	/// </summary>
	public void CancelDataRetrieval(bool goOffline){
		PopupManager.Instance.currentPopupData = string.Empty;
		if (goOffline){
			SocialManager.Instance.SetForcedOfflineMode(false);
			LoginManager.Instance.ShowLoginScreen(false);
		}else{
			_timeoutTimer = timeoutLengthForLogin;
			countingForLoginTimeout = true;
			LoginManager.Instance.ShowLoadingIndicator();
		}
	}

	/// <summary>
	/// Logs in with the given credentials without a server round trip. OnLoggedIn runs first, then
	/// the credentials are written to PlayerPrefs with auto-login on, the password stored under
	/// PasswordHash exactly as passed.
	/// </summary>
	public void LoginOffline(string username, string password, int userId){
		SocialManager.Instance.m_sUsername = username;
		SocialManager.Instance.m_sPassword = password;
		SocialManager.Instance.m_nUserID = userId;
		OnLoggedIn();

		PlayerPrefs.SetInt("AutoLogin", 1);
		PlayerPrefs.SetString("Username", username);
		PlayerPrefs.SetInt("UserID", userId);
		PlayerPrefs.SetString("PasswordHash", password);
	}

	/// <summary>
	/// Polled by InvokeRepeating from OnLoggedIn. Nothing happens until the start scene references
	/// exist and MakerAssets has finished loading local designs and meshes. It then restores
	/// progress from localUserInfo, rebuilds drawer categories from local meshes, picks fallback
	/// categories and cancels its own polling.
	/// </summary>
	public void FinishLoggingInWhenOffline() {
		if (ReferenceManagerStart.Instance != null
			&& MakerAssets.Instance != null && !MakerAssets.Instance.isLoadingLocalDesigns && !MakerAssets.Instance.isLoadingLocalMeshes) {
			if (SocialManager.Instance.localUserInfo != null) {
				SocialManager.Instance.userHasCreatedFirstDesign = SocialManager.Instance.localUserInfo.hasCreatedFirstDesign;
				SocialManager.Instance.userHasUsedFinishProcess = SocialManager.Instance.localUserInfo.hasUsedFinishProcess;
				GameBrowser.Instance.hasMadeMaze = SocialManager.Instance.localUserInfo.hasMadeMaze;
				SocialManager.Instance.worldAvailableForUser = SocialManager.Instance.localUserInfo.hasUnlockedWorld;
				ChallengeBrowser.Instance.seenUserChallenges = SocialManager.Instance.localUserInfo.seenUserChallenges;
				SocialManager.Instance.curriculum = SocialManager.Instance.localUserInfo.curriculum;
			}

			UserSettings.Instance.profileUsernameLabel.text = SocialManager.Instance.m_sUsername;
			// The hero is not loaded here while a user is being created.
			if (!LoginManager.Instance.creatingUser)
			{
    			StartCoroutine(UserSettings.Instance.LoadHero(true));
			}
			// Built-in internal categories are appended to the user's shaper and voxel category
			// lists.
			UserSettings.Instance.userCategories.AddRange(UserSettings.Instance.internalCategories);
			UserSettings.Instance.userCategoriesVoxel.AddRange(UserSettings.Instance.internalCategoriesVoxel);


			List<DataModelMesh> localDrawnMeshes = new List<DataModelMesh>();
			List<DataModelMesh> localImportedMeshes = new List<DataModelMesh>();
			List<DataModelMesh> localOtherMeshes = new List<DataModelMesh>();
			List<DataModelMesh> localMyVoxels = new List<DataModelMesh>();
			List<DataModelMesh> localCommunityVoxels = new List<DataModelMesh>();
			List<DataModelMesh> localOtherVoxels = new List<DataModelMesh>();
			// Sorts local meshes into buckets. Null or locked entries, meshes of the built-in _15
			// and _23 categories, and meshes whose base data cannot load are skipped. Text and
			// User meshes split into _drawn, _imported or other; Voxel meshes into the user's own,
			// _community or other.
			foreach (var item in MeshManager.Instance.Meshes.Values) {
				if (item == null || !item.unlocked) {
					continue;
				}
				if (item.category != null && (item.category == "_15" || item.category == "_23")) {
					continue;
				}
				if (!item.GetBaseData(false)) {
					continue;
				}
				if (item.meshType == global::DataModel.MeshType.Text || item.meshType == global::DataModel.MeshType.User) {
					if (item.category == "_drawn") {
						localDrawnMeshes.Add(item);
					} else if (item.category == "_imported") {
						localImportedMeshes.Add(item);
					} else {
						localOtherMeshes.Add(item);
					}
				} else if (item.meshType == global::DataModel.MeshType.Voxel) {
					if (item.ownerID == SocialManager.Instance.m_nUserID) {
						localMyVoxels.Add(item);
					} else if (item.category == "_community") {
						localCommunityVoxels.Add(item);
					} else {
						localOtherVoxels.Add(item);
					}
				}
			}

			// Each non-empty bucket replaces its category list with the ordered list from
			// GetLocalMeshListForCategory. An empty bucket leaves any existing list, and _drawn,
			// _imported, _mine and _community always end up with at least an empty entry.
			if (!meshInCategoriesIds.ContainsKey("_drawn")) {
				meshInCategoriesIds.Add("_drawn", new List<string>());
			}
			if (localDrawnMeshes.Count > 0) {
				// Don't use AddRange, we don't have the right order
				meshInCategoriesIds["_drawn"] = MakerAssets.Instance.GetLocalMeshListForCategory(localDrawnMeshes, false);
			}
			if (!meshInCategoriesIds.ContainsKey("_imported")) {
				meshInCategoriesIds.Add("_imported", new List<string>());
			}
			if (localImportedMeshes.Count > 0) {
				meshInCategoriesIds["_imported"] = MakerAssets.Instance.GetLocalMeshListForCategory(localImportedMeshes, false);
			}
			// Meshes that match no named category go to an _offline category, added to the user's
			// category list only once.
			if (localOtherMeshes.Count > 0) {
				if (!UserSettings.Instance.userCategories.Contains("_offline")) {
					UserSettings.Instance.userCategories.Add("_offline");
				}
				if (!meshInCategoriesIds.ContainsKey("_offline")) {
					meshInCategoriesIds.Add("_offline", new List<string>());
				}
				meshInCategoriesIds["_offline"] = MakerAssets.Instance.GetLocalMeshListForCategory(localOtherMeshes, false);
			}

			if (!meshInVoxelCategoriesIds.ContainsKey("_mine")) {
				meshInVoxelCategoriesIds.Add("_mine", new List<string>());
			}
			if (localMyVoxels.Count > 0) {
				meshInVoxelCategoriesIds["_mine"] = MakerAssets.Instance.GetLocalMeshListForCategory(localMyVoxels, false);
			}
			if (!meshInVoxelCategoriesIds.ContainsKey("_community")) {
				meshInVoxelCategoriesIds.Add("_community", new List<string>());
			}
			if (localCommunityVoxels.Count > 0) {
				meshInVoxelCategoriesIds["_community"] = MakerAssets.Instance.GetLocalMeshListForCategory(localCommunityVoxels, false);
			}
			if (localOtherVoxels.Count > 0) {
				if (!UserSettings.Instance.userCategoriesVoxel.Contains("_offline")) {
					UserSettings.Instance.userCategoriesVoxel.Add("_offline");
				}
				if (!meshInVoxelCategoriesIds.ContainsKey("_offline")) {
					meshInVoxelCategoriesIds.Add("_offline", new List<string>());
				}
				meshInVoxelCategoriesIds["_offline"] = MakerAssets.Instance.GetLocalMeshListForCategory(localOtherVoxels, false);
			}

			// A current shaper category other than _drawn, _imported or _15 falls back to _15.
			if (UserSettings.Instance.currentCategory != "_drawn" &&
				UserSettings.Instance.currentCategory != "_imported" &&
				UserSettings.Instance.currentCategory != "_15") {
				UserSettings.Instance.currentCategory = "_15";
			}
			if (UserSettings.Instance.currentCategory != "_mine" &&
			    UserSettings.Instance.currentCategory != "_community" &&
			    UserSettings.Instance.currentCategoryVoxel != "_23") {
				UserSettings.Instance.currentCategoryVoxel = "_23";
			}

            if (ChallengeManager.Instance != null)
            {
                ChallengeManager.Instance.SetOfflineChallengeData();
            }

			// The session is marked logged in without any server reply.
			SocialManager.Instance.m_bIsLoggedIn = true;
			StartCoroutine(LoginManager.Instance.HideLoginScreen(false));
			Texture2D texture = UserSettings.Instance.GetHeroPicForCurrentUser();
            if (texture) {
                UserSettings.Instance.heroTexture.mainTexture = texture;
            }
			// Stops the half-second polling started in OnLoggedIn. This is reached only after the
			// loading check above has passed.
			CancelInvoke("FinishLoggingInWhenOffline");
		}
	}

	/// <summary>
	/// Uploads one mesh with metadata, serialized data and PNG thumbnails. It is skipped when
	/// offline, logged out or for Gear meshes. Each upload raises _addMeshCallsInProgress, and
	/// AddMeshReply lowers it whatever the result.
	/// </summary>
	public void AddMesh(DataModelMesh meshData){
		if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet && meshData.meshType != DataModel.MeshType.Gear){
			List<string> tagStrings = new List<string>();
			// Tags are sent as one comma-joined string: red, car and tall become red,car,tall.
			foreach (DataModel.DataModelTag dmTag in meshData.tagDatas) {
				tagStrings.Add(dmTag.text);
			}

			// Missing textures are sent as null instead of PNG data.
			Texture2D smallTexture = meshData.GetTexture();
			Texture2D largeTexture = meshData.GetLargeTexture();
			_addMeshCallsInProgress++;
			SocialManager.Instance.AddMesh(
				meshData.uniqueID,
				meshData.meshName,
				meshData.localisedDescription != null ? meshData.localisedDescription : "",
				meshData.cost,
				meshData.isPublic,
				meshData.isInDrawer,
				meshData.isInToyDesignerDrawer,
				meshData.isInVoxelDrawer,
				meshData.meshType,
				string.Join(",", tagStrings.ToArray()),
				meshData.DoSerializeBase(),
				smallTexture != null ? smallTexture.EncodeToPNG() : null,
				largeTexture != null ? largeTexture.EncodeToPNG() : null,
				false,
				-1, // media id
				false, // forceUpdate
				false, // unlocked
				gameObject
			);
		}
	}

	/// <summary>
	/// With onlyMetadata the data argument is null, so only name and tags change. Description, cost
	/// and the other unused fields are sent as blanks or -1.
	/// </summary>
	public void EditMesh(DataModelMesh meshData, bool onlyMetadata) {
		if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet) {
			List<string> tagStrings = new List<string>();
			foreach (DataModel.DataModelTag dmTag in meshData.tagDatas) {
				tagStrings.Add(dmTag.text);
			}

			SocialManager.Instance.EditMesh(meshData.uniqueID, 
				meshData.meshName, string.Empty, -1, string.Join(",", tagStrings.ToArray()), string.Empty, 
				onlyMetadata ? null : meshData.DoSerializeBase(), false, gameObject);
		}
	}
	
	/// <summary>
	/// Sends the new tags as one comma-joined add request. Nothing is stored locally here.
	/// </summary>
	public void AddMeshTags(DataModelMesh meshData, string[] newTags)
    {
		if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet) {
			SocialManager.Instance.AddOrRemoveMeshTags(true /* adding */, meshData.uniqueID, string.Join(",", newTags), gameObject);
		}
	}

	/// <summary>
	/// Local metadata is saved first when the design's data is loaded, so the local copy changes
	/// even while offline.
	/// </summary>
	public void AddOrRemoveTags(bool adding, DesignInfo designInfo, string[] tagsToAlter)
    {
		if (designInfo.isDataLoaded) {
			designInfo.SaveMetadata(true);
		}

		if (SocialManager.IsLoggedIn && SocialManager.IsConnectedToInternet) {
			SocialManager.Instance.AddOrRemoveTags(adding, designInfo.globalUID, string.Join(",", tagsToAlter), designInfo.isShared, gameObject);
		}
	}

	/// <summary>
	/// Routes each reply dictionary to its handler by its request_type string. Replies that must
	/// wait for local loading run as coroutines, several request types share one handler, and
	/// unlisted types are ignored.
	/// </summary>
	private void HandleReplies(Dictionary<string, object> aData){
		// A reply without request_type has every key and value logged.
		if (!aData.ContainsKey("request_type")) {
			Debug.LogError("request_type not in aData - how did this happen? ");
			foreach (var kvp in aData) {
				Debug.Log(kvp.Key + " : " + kvp.Value);
			}
		}
		switch ((string)aData["request_type"]){
			case "GetUserInfo": GetUserInfoReply(aData); break;
			case "SetUserInfo": SetUserInfoReply(aData); break;
			case "SetEmail": SetEmailReply(aData); break;
			case "SetProfileSettings": SetProfileSettingsReply(aData); break;
			case "SetStudentInfo": SetStudentInfoReply(aData); break;
			case "SetNonStudentInfo": SetNonStudentInfoReply(aData); break;
			case "ChangePassword": ChangePasswordReply(aData); break;
			case "FollowUser": ChangeFollowUserReply(aData, true); break;
			case "UnfollowUser": ChangeFollowUserReply(aData, false); break;
			case "AddLevel": AddLevelReply(aData); break;
			case "SaveDesign": SaveDesignReply(aData); break;
			case "DeleteLevel": DeleteLevelReply(aData); break;
			case "PreviewDesign": PreviewDesignReply(aData); break;
			case "GetDesignData": GetDesignDataReply(aData); break;
			case "GetOwnedDesigns": StartCoroutine(GetOwnedDesignsReply(aData)); break;
			case "GetMatchingLevels": StartCoroutine(GetMatchingLevelsReply(aData, true)); break;
			case "SearchCustomChallenges": SearchCustomChallengesReply(aData, true); break;
			case "GetCustomChallenge": GetCustomChallengeReply(aData); break;
			case "GetClosestDesigns": StartCoroutine(GetMatchingLevelsReply(aData, true)); break;
			case "ShareDesign": ShareDesignReply(aData); break;
			case "FavoriteDesign": ChangeFavoritedLevelReply(aData, true); break;
			case "UnfavoriteDesign": ChangeFavoritedLevelReply(aData, false); break;
			case "AddComment": GetCommentsReply(aData, true); break;
			case "UpdateComment": UpdateCommentReply(aData); break;
			case "DeleteComment": DeleteCommentReply(aData); break;
			case "GetComments": GetCommentsReply(aData, false); break;
			case "RateComment": RateCommentReply(aData); break;
			case "AddMesh": AddMeshReply(aData); break;
			case "EditMesh": EditMeshReply(aData); break;
			case "DeleteMeshByName": DeleteMeshReply(aData); break;
			case "GetMeshData": GetMeshDataReply(aData); break;
			case "GetMissingMeshes": StartCoroutine(GetMissingMeshesReply(aData)); break;
			case "GetMeshInfoForCategory": GetBasicMeshInfoReply(aData); break;
			case "GetMeshInfoForVoxelCategory": GetBasicMeshInfoReply(aData); break;
			case "GetMeshInfoForHeroCategory": GetBasicMeshInfoReply(aData); break;
			case "GetMeshInfoOnLogin": StartCoroutine(GetMeshInfoOnLoginReply(aData)); break;
			case "GetLockedStatusForHeroMeshes": GetLockedStatusForHeroMeshesReply(aData); break;
			case "GetBasicMeshInfo": GetBasicMeshInfoReply(aData); break;
			case "GetMeshTopDesignsAndRelated": GetMeshTopDesignsAndRelatedReply(aData); break;
			case "GetShapePacks": GetBasicMeshInfoReply(aData); break;
			case "GetMeshForLuckyDip": GetBasicMeshInfoReply(aData); break;
			case "GetMeshTags": GetMeshTagsReply(aData); break;
			case "GetMatchingMeshes": GetMatchingMeshesReply(aData); break;
			case "MakeMeshesPublic": MakeMeshesPublicReply(aData); break;
			case "SendForgetPasswordLink": SendForgetPasswordLinkReply(aData); break;
			case "ReportAbuse": SendMessageReply(aData); break;
			case "SendQuestion": SendMessageReply(aData); break;
			case "GetUserName": GetUserNameReply(aData); break;
			case "ExportDesignToSTL": ExportDesignToSTLReply(aData); break;
			case "VerifyCode": VerifyCodeReply(aData); break;
			case "VerifyClassCode": VerifyCodeReply(aData); break;
			case "AddQrCodeAtCheckpoint": VerifyCodeReply(aData); break;
			case "SetCategory": SetCategoryReply(aData); break;
			case "AddDesignPhoto": AddDesignPhotoReply(aData); break;
			case "GetTestMeshId": GetTestMeshIdReply(aData); break;
			case "UploadMeshForValidation": UploadMeshForValidationReply(aData); break;
			case "GetFavouriteUsers": GetFavouriteUsersReply(aData); break;
			case "AddUserChallenge": AddUserChallengeReply(aData); break;
			case "GetUserChallenges": StartCoroutine(GetUserChallengesReply(aData)); break;
			case "GetDailyChallengesToSave": GetDailyChallengesToSaveReply(aData); break;
			case "GetUserChallengeInfo": GetUserChallengeInfoReply(aData); break;
			case "SyncUserChallenge": SyncUserChallengeReply(aData); break;
			case "PurchaseDesign": PurchaseDesignReply(aData); break;
			case "GetMeshesToSync": GetMeshesToSyncReply(aData); break;
			case "GetUserLevelTitle": GetUserLevelTitleReply(aData); break;
			case "GetInitialHeroMeshUids": GetInitialHeroMeshUidsReply(aData); break;
			case "AddTeacherEmail": AddTeacherEmailReply(aData); break;
			case "TestOfflineCredentials": TestOfflineCredentialsReply(aData); break;
			case "CheckTeacherPin": CheckTeacherPinReply(aData); break;
		}
	}

	/// <summary>
	/// Fills whichever view asked for user info: the user popup when its current ID matches
	/// UserUID, otherwise the profile panel if it is open. The reply is ignored without a session
	/// or a UserUID.
	/// </summary>
	private void GetUserInfoReply(Dictionary<string, object> aData){
		if (!SocialManager.Instance.m_bIsLoggedIn) 
			return;

		if (!aData.ContainsKey("UserUID")) 
			return;

		int id = int.Parse((string)aData["UserUID"]);
		if (UserPopup.Instance != null && UserPopup.Instance.currentUserId == id){
			if ((int)aData["result"] != 0){
				string sDescription = (string)aData["Description"];
				string sLocation = (string)aData["Location"];
				string sUserName = aData.ContainsKey("UserName") ? (string)aData["UserName"] : UserPopup.Instance.userNameLabel.text;
				string sDate = (string)aData["AccountCreationDate"];
				DateTime date = DateTime.Parse(sDate);
				string relativeDate = LanguageManager.Instance.GetTextValue("PopupUserJoined") + " " + DesignManager.Instance.GetRelativeTimespan(date);
				int nDesigns = (int)aData["Designs"];
				// Views and Likes are read only for users with designs. With zero designs both are
				// shown as zero.
				int nViews = (nDesigns > 0) ? (int)aData["Views"] : 0;
				int nLikes = (nDesigns > 0) ? (int)aData["Likes"] : 0;
				int nFollowers = int.Parse((string)aData["Followers"]);
				int nComments = aData.ContainsKey("Comments") ? (int)aData["Comments"] : 0;
				bool followed = ((string)aData["IsFollowedByMe"] != "0");
				string sLevelName = (string)aData["LevelName"];
				int nLevelNum = int.Parse((string)aData["LevelNum"]);
				int nTokens = int.Parse((string)aData["tokens"]);
				int nMentions = (int)aData["mentions"];
				string heroUid = (string)aData["heroUID"];
				int nWinTrophies = 0;
				int nPartTrophies = 0;
				// Medals with a status containing winner in any letter case count as wins, and all
				// others as participation. Statuses Winner, entered and WINNER give two wins and
				// one participation.
				if (aData.ContainsKey("Medals") && aData["Medals"] != null) {
					Dictionary<string, object>[] chaMedals = (Dictionary<string, object>[])aData["Medals"];
					foreach (Dictionary<string, object> chaMedal in chaMedals) {
						string status = (string)chaMedal["status"];
						if (status.ToLower().Contains("winner")) {
							nWinTrophies++;
						} else {
							nPartTrophies++;
						}
					}
				}
						
							
				UserPopup.Instance.FillUserData(heroUid, sUserName, sDescription, nComments, nDesigns, nViews, nLikes, nFollowers, followed, 
					nLevelNum, sLevelName, relativeDate, nTokens, nMentions, nWinTrophies, nPartTrophies);

            }else{
                LanguageManager language = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle17"), (string)aData["msg"], language.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
        }else if (UserSettings.Instance.profileMasterPanel.activeSelf){
			// The profile panel needs only the counters. Comments and Downloads default to zero
			// when absent.
			if ((int)aData["result"] != 0) {
				int nComments = aData.ContainsKey("Comments") ? (int)aData["Comments"] : 0;
				int nDownloads = aData.ContainsKey("Downloads") ? (int)aData["Downloads"] : 0;
				int nViews = (int)aData["Views"];
				int nLikes = (int)aData["Likes"];
				int nFollowers = int.Parse((string)aData["Followers"]);
				int nMentions = (int)aData["mentions"];
				UserSettings.Instance.FillUserData(nComments, nDownloads, nViews, nLikes, nFollowers, nMentions);
			} else if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle17"),
					(string)aData["msg"],
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("User Info Error", (string)aData["msg"], "OK", null, string.Empty, PopupType.message);
			}
		}
	}

	/// <summary>
	/// On success the Maker3D app goes back through the login manager, and other apps show a
	/// confirmation. On failure the server message or a generic text is shown. Both loading
	/// indicators are hidden on every path.
	/// </summary>
	private void SetUserInfoReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LoginManager.Instance.OnBackButtonClicked(null);
			} else if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle18"),
					language.GetTextValue("PopupContent10"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set User Info", "Your settings were updated", "OK", null, string.Empty, PopupType.message);
			}
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle19"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"), null, string.Empty);
			}else{
				PopupManager.Instance.ShowInfoPopup("Set User Info Error", 
                    aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred", "OK", null, string.Empty,
                    PopupType.message);
			}
		}

		DesignManager.Instance.HideLoadingIndicator();
		LoginManager.Instance.HideLoadingIndicator();
	}

	/// <summary>
	/// Follows SetUserInfoReply, with its own error title.
	/// </summary>
	private void SetEmailReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LoginManager.Instance.OnBackButtonClicked(null);
			} else if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle18"),
					language.GetTextValue("PopupContent10"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set User Info", "Your settings were updated", "OK", null, string.Empty, PopupType.message);
			}
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle20"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"), null, string.Empty);
			}else{
				PopupManager.Instance.ShowInfoPopup("Set Email Error",
                    aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred", "OK", null, string.Empty,
                    PopupType.message);
			}
		}

		DesignManager.Instance.HideLoadingIndicator();
		LoginManager.Instance.HideLoadingIndicator();
	}

	/// <summary>
	/// In Maker3D a successful profile save shows nothing. Other apps confirm, and failures show
	/// the server message or a generic text.
	/// </summary>
	private void SetProfileSettingsReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
            if (SocialManager.Instance.application == EnuApplication.Maker3D) {

            } else {
				PopupManager.Instance.ShowInfoPopup("Set User Info", "Your settings were updated", "OK", null, string.Empty, PopupType.message);
			}
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle19"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"), null, string.Empty);
			}else{
				PopupManager.Instance.ShowInfoPopup("Set User Info Error", 
					aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred", "OK", null, string.Empty,
					PopupType.message);
			}
		}

		DesignManager.Instance.HideLoadingIndicator();
		LoginManager.Instance.HideLoadingIndicator();
	}

	/// <summary>
	/// Success applies the class category, the sharing and viewing policies and any valid
	/// competition, then logs in with the MD5 hash of the typed password. Remember-me stores that
	/// hash; otherwise the stored hash is blanked.
	/// </summary>
	private void SetStudentInfoReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0){
			int categoryUID = int.Parse((string)aData["CategoryUID"]);
			UserSettings.Instance.UpdateUserCategorySettings(categoryUID);

			int nSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
			// A parsed value from zero up to the number of enum names is cast directly. Anything
			// else falls back to Class.
			if (nSharingPolicy >= 0 && nSharingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)nSharingPolicy;
            }else{
				SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class; //default
			}

			int nViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
			if (nViewingPolicy >= 0 && nViewingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)nViewingPolicy;
            }else{
				SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class; //default
			}

			if (Competition.Instance != null && aData.ContainsKey("ValidCompetition")) {
				Dictionary<string, object> competitionData = (Dictionary<string, object>)aData["ValidCompetition"];
				Competition.Instance.SetCompetitionFromArray(competitionData);
            }

			// OnLoggedIn(true) asks HideLoginScreen to show the makers intro. m_sPassword already
			// holds the new hash when it runs.
			SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(LoginManager.Instance.passwordInputText);
			Instance.OnLoggedIn(true);

			bool rememberMe = false;
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				rememberMe = LoginManager.Instance.UpdateAutoLoginFlag();
			}

			// Only Maker3D reads the auto-login flag. In other apps rememberMe stays false, so the
			// stored hash is always blanked.
			PlayerPrefs.SetString("PasswordHash", rememberMe ? SocialManager.Instance.m_sPassword : "");
			PlayerPrefs.Save();
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle19"),
					(string)aData["msg"], language.GetTextValue("ButtonOk"), null, string.Empty);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set User Info Error", (string)aData["msg"], "OK", null, string.Empty, PopupType.message);
			}

			// Indicators are hidden only on failure. Success continues through OnLoggedIn.
			DesignManager.Instance.HideLoadingIndicator();
			LoginManager.Instance.HideLoadingIndicator();
		}
	}

	/// <summary>
	/// Same login completion as SetStudentInfoReply, without category, policy or competition data.
	/// </summary>
	private void SetNonStudentInfoReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(LoginManager.Instance.passwordInputText);
			Instance.OnLoggedIn(true);

			bool rememberMe = false;
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				rememberMe = LoginManager.Instance.UpdateAutoLoginFlag();
			}

			PlayerPrefs.SetString("PasswordHash", rememberMe ? SocialManager.Instance.m_sPassword : "");
			PlayerPrefs.Save();
		} else {
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle19"),
					(string)aData["msg"], language.GetTextValue("ButtonOk"), null, string.Empty);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set User Info Error", (string)aData["msg"], "OK", null, string.Empty, PopupType.message);
			}

			DesignManager.Instance.HideLoadingIndicator();
			LoginManager.Instance.HideLoadingIndicator();
		}
	}

	private void SetARUserAdditionalInfoReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			OnLoggedIn();
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle19"),
					(string)aData["msg"],
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set User Info Error", (string)aData["msg"], "OK", null, string.Empty, PopupType.message);
			}
		}

		DesignManager.Instance.HideLoadingIndicator();
		LoginManager.Instance.HideLoadingIndicator();
	}

	/// <summary>
	/// At a challenge checkpoint the result goes straight to ChallengeManager. Otherwise the
	/// password popup is reset, its indicator hidden, the add or change label updated, the popup
	/// closed and local user info saved.
	/// </summary>
	private void ChangePasswordReply(Dictionary<string, object> aData){
		if (ChallengeManager.Instance.checkpointRoot.activeSelf){
			ChallengeManager.Instance.AddPasswordResponse(true);
		}else{
			if (UserSettings.Instance.popupPassword.popupType != PopupUserPassword.PopupType.NEW && UserSettings.Instance.popupPassword.currentPasswordInput != null) {
				UserSettings.Instance.popupPassword.currentPasswordInput.value = "";
			}

			DesignManager.Instance.HideLoadingIndicator();
			UserSettings.Instance.isWaitingForServerResponse = false;
			UserSettings.Instance.popupPassword.HidePasswordInputLoadingIndicator((int)aData["result"] != 0);

			if (UserSettings.Instance.popupPassword.popupType == PopupUserPassword.PopupType.NEW){
				SL_NGUILabel addChngPasswordLabel = UserSettings.Instance.addChangePasswordButton.GetComponent<SL_NGUILabel>();

				// If the current password still matches either stored default, the button label
				// offers to add a password; otherwise it offers to change it.
				if (SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultHumanPassword")) || SocialManager.Instance.ComparePassword(PlayerPrefs.GetString("DefaultUserPassword"))){
					addChngPasswordLabel.localizedKey = "SettingsPasswordAdd";
					string sSettingsPasswordAdd = LanguageManager.Instance.GetTextValue("SettingsPasswordAdd").ToUpper();
					addChngPasswordLabel.GetComponent<UILabel>().text = sSettingsPasswordAdd;
				}else{
					addChngPasswordLabel.localizedKey = "SettingsPasswordChange";
					string sSettingsPasswordChange = LanguageManager.Instance.GetTextValue("SettingsPasswordChange").ToUpper();
					addChngPasswordLabel.GetComponent<UILabel>().text = sSettingsPasswordChange;
				}
			}

			StartCoroutine(UserSettings.Instance.popupPassword.DestroyPopup());
			// Local user info is saved right away, while the popup closes over later frames.
			MakerAssets.Instance.SetLocalUserInfo(false);
		}
	}

	private void ChangeFollowUserReply(Dictionary<string, object> aData, bool bIsFollowed){
		if (!aData.ContainsKey("UserUID")) 
			return;
	}
	
	/// <summary>
	/// Builds a fresh DesignInfo from a full preview reply. The payload bytes are decoded by design
	/// type, the metadata is copied, and the design is handed to whichever consumer is waiting.
	/// </summary>
	private void PreviewDesignReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			string data = (string)aData["Data"];
			// The Data field is base64. Its bytes go to the decoder matching Type, with the
			// shape-list decoder as the default.
			byte[] byteData = System.Convert.FromBase64String(data);

			DesignInfo designInfo = new DesignInfo();
			designInfo.designType = (EnuDesignType)int.Parse((string)aData["Type"]);

			if (designInfo.designType == EnuDesignType.Doodler) {
				designInfo.DoodleFromByteArray(byteData);
			} else if (designInfo.designType == EnuDesignType.Avatar) {
				designInfo.BoneInfoFromByteArray(byteData);
			} else if (designInfo.designType == EnuDesignType.Hero) {
				designInfo.HeroDataFromByteArray(byteData);
			} else if (designInfo.designType == EnuDesignType.Voxel) {
				designInfo.ItemsFromGameData(byteData);
			} else {
				DesignInfo.ShapesFromByteArray(byteData, designInfo.shapeList, designInfo.undoList);
			}
			designInfo.isDataLoaded = true;

			designInfo.otherData = (string)aData["OtherData"];
			designInfo.globalUID = (string)aData["DesignUID"];

			if ((string)aData["ParentUID"] != string.Empty) {
				designInfo.parentUID = (string)aData["ParentUID"];

				if (designInfo.parentUID != "00000000-0000-0000-0000-000000000000") {
					designInfo.parentTitle = (string)aData["ParentDisplayName"];
					designInfo.parentAuthorID = int.Parse((string)aData["ParentOwnerUID"]);
					designInfo.parentAuthorName = (string)aData["ParentOwnerName"];
					designInfo.parentLanguageCode = (string)aData["ParentLanguageCode"];
				}
			}

			designInfo.title = (string)aData["DisplayName"];
			designInfo.languageCode = (string)aData["language_code"];
			designInfo.snapshotUrl = (string)aData["PictureUrl"];
			designInfo.thumbnailUrl = (string)aData["ThumbnailUrl"];
			// Image URLs are stored with .jpg in place of .png, so pic.png becomes pic.jpg.
			designInfo.snapshotUrl = designInfo.snapshotUrl.Replace(".png", ".jpg");
			designInfo.thumbnailUrl = designInfo.thumbnailUrl.Replace(".png", ".jpg");
			
			if (aData.ContainsKey("CameraData")) {
				designInfo.SetCameraData(System.Convert.FromBase64String((string)aData["CameraData"]));
			}

			if (aData.ContainsKey("HasReplayData")) {
				// Booleans arrive as strings. Here only t means true, while the liked and
				// favourite flags below treat anything but 0 as true.
				designInfo.hasReplayData = ((string)aData["HasReplayData"] == "t");
			} else {
				designInfo.hasReplayData = false;
			}

			designInfo.appVersion = aData.ContainsKey("AppVersion") ? (string)aData["AppVersion"] : string.Empty;
			designInfo.bgColor = (string)aData["bg_color"];

			
			// Image-maker mode needs only the modification date and passes the design to the
			// product creator. Author, counters and flags are read only in the normal path.
			if (SocialManager.Instance.isImageMaker) {
				DateTime modificationDate = DateTime.Parse((string)aData["ModificationDate"]);
				// Server dates are parsed, labelled as UTC, then converted to local time.
				designInfo.modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();
				DesignManager.Instance.ConfigureEditor(designInfo.designType);
				ProductCreator.Instance.LoadDesign(designInfo.GetAnimationLength(), designInfo);
			}else{
				designInfo.authorID = int.Parse((string)aData["OwnerUID"]);
				designInfo.authorName = (string)aData["OwnerName"];
				designInfo.likes = int.Parse((string)aData["Likes"]);
				designInfo.views = int.Parse((string)aData["ViewCount"]);
				designInfo.comments = int.Parse((string)aData["Comments"]);
				designInfo.description = (string)aData["Description"];
				DateTime creationDateDateTime = DateTime.Parse((string)aData["CreationDate"]);
				designInfo.creationDate = DateTime.SpecifyKind(creationDateDateTime, DateTimeKind.Utc).ToLocalTime();
				DateTime modificationDate = DateTime.Parse((string)aData["ModificationDate"]);
				designInfo.modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();
				designInfo.isLikedByMe = ((string)aData["IsLikedByMe"] != "0");
				designInfo.isFavorited = ((string)aData["IsFavorited"] != "0");
				designInfo.isShared = ((string)aData["IsShared"] == "t");
				
				if (aData.ContainsKey("cost")) {
					designInfo.cost = int.Parse((string)aData["cost"]);
				}

				designInfo.isCustomisable = ((string)aData["IsCustomisable"] == "t");
				designInfo.isSynced = true;
				if (aData.ContainsKey("DesignTags") && aData["DesignTags"] != null) {
					Dictionary<string, object>[] designTags = (Dictionary<string, object>[])aData["DesignTags"];
					ExtractDesignTags(designInfo, designTags);
				}

				designInfo.Save(false, true);

				// Routing order: a competition waiting for this UID, then hero designs, then a
				// pending deep link or open gallery item, otherwise the design is only cached if
				// new.
				if (Competition.Instance != null && Competition.Instance.IsWaitingForDesign(designInfo.globalUID)) {
					Competition.Instance.PreviewDesignReply(designInfo);
				} else if (designInfo.designType == EnuDesignType.Hero) {
					// A hero loaded for the user popup is applied only if the popup still shows
					// that author, then removed from the pending set.
					if (PopupManager.Instance.loadingHeroesForUserPopup.Contains(designInfo.globalUID)) {
						if (PopupManager.Instance.currentUserPopup != null && PopupManager.Instance.currentUserPopup.currentUserId == designInfo.authorID) {
							HeroEditor.Instance.LoadHeroDataOnHero(PopupManager.Instance.currentUserPopup.hero, designInfo.heroData);
						}
						if (PopupManager.Instance.currentUserPopup != null) {
							PopupManager.Instance.currentUserPopup.HeroLoaded();
						}
						PopupManager.Instance.loadingHeroesForUserPopup.Remove(designInfo.globalUID);
					} else if (isLoggedIn) {
						DesignInfo currentDesign = DesignManager.Instance.GetDesign(designInfo.globalUID);
						if (currentDesign != null) {
							currentDesign.heroData = designInfo.heroData;
						} else {
							DesignManager.Instance.AddPreviewedDesign(designInfo, true);
						}
					}
				} else if (LoginManager.Instance.designToLoadAfterLogin != string.Empty || DesignManager.Instance.selectedGalleryItemRoot.activeInHierarchy) {
					// Reached when a design was asked for at login or a gallery item is open. The
					// full-screen indicator is hidden and the design is opened as its parent or as
					// a notification target.
					SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();

					// An existing DesignInfo with this UID is used in place of the fresh one.
					DesignInfo currentDesign = DesignManager.Instance.GetDesign(designInfo.globalUID);
					if (currentDesign != null) {
						designInfo = currentDesign;
					} else {
						DesignManager.Instance.AddPreviewedDesign(designInfo, true);
					}

					if (SelectedGalleryItem.Instance.loadReason == SelectedGalleryItem.enuLoadReason.Parent) {
						SelectedGalleryItem.Instance.OnParentTitleClicked(null);
					} else {
						NotificationsManager.Instance.OpenTargetDesign(designInfo);
					}

					LoginManager.Instance.designToLoadAfterLogin = string.Empty;
				} else {
					DesignInfo currentDesign = DesignManager.Instance.GetDesign(designInfo.globalUID);
					if (currentDesign == null) {
						DesignManager.Instance.AddPreviewedDesign(designInfo, true);
					}
				}
			}
		}else{
			// Failure hides every loading indicator and clears a pending deep link. Image-maker
			// mode skips the design instead of showing a popup.
			SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();

			if (ShapeManager.Instance != null) {
				ShapeManager.Instance.HideLoadingIndicator();
			}

			if (LoginManager.Instance.designToLoadAfterLogin != string.Empty){
				LoginManager.Instance.designToLoadAfterLogin = string.Empty;
			}
			
			if (!SocialManager.Instance.isImageMaker){
				if (SocialManager.Instance.application == EnuApplication.Maker3D) {
					LanguageManager language = LanguageManager.Instance;
					if (aData.ContainsKey("msg") && aData["msg"]!=null) {
						PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle22"),
						(string)aData["msg"],
						language.GetTextValue("ButtonOk"),
						null,
						string.Empty
						);
					}
				} else {
					PopupManager.Instance.ShowInfoPopup("Loading Error", (string)aData["msg"], "OK", null, string.Empty, PopupType.message);
				}
			}else{
				ProductCreator.Instance.SkipCurrentDesign("PreviewDesign", aData.ContainsKey("msg") ? (string)aData["msg"] : "unknown");
			}
		}
	}

	/// <summary>
	/// Parses each entry in order through ChallengeManager, so the result has one item per input.
	/// </summary>
	private List<Challenge> ParseChallenges(Dictionary<string, object>[] challenges) {
		List<Challenge> aChallenges = new List<Challenge>();
		foreach (var challenge in challenges) {
			Challenge parsedChallenge = ChallengeManager.Instance.ParseChallenge(challenge);
			aChallenges.Add(parsedChallenge);
		}
		return aChallenges;
	}

	/// <summary>
	/// Merges a server design list into DesignManager's cache. Known designs are reused and
	/// updated, unknown ones created, and locally deleted ones skipped. Every returned design has
	/// its metadata saved, and the list keeps server order minus the skipped entries.
	/// </summary>
	private List<DesignInfo> ParseDesigns(Dictionary<string, object>[] aDesigns) {
		List<DesignInfo> aDesignInfo = new List<DesignInfo>();
		foreach (Dictionary<string, object> design in aDesigns) {
			string globalUID = (string)design["DesignUID"];
			bool isNewDesignInfo = false;
			DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);

			if (designInfo != null) {
				if (designInfo.isDeleted) {
					continue;
				}

				// A loaded design is unloaded when it holds no local content or when the server
				// copy is at least 30 seconds newer. Local 12:00:00 against server 12:00:45
				// unloads; server 12:00:20 keeps it.
				if (designInfo.isDataLoaded) {
					DateTime modificationDateNew = DateTime.Parse((string)design["ModificationDate"]);
					modificationDateNew = DateTime.SpecifyKind(modificationDateNew, DateTimeKind.Utc).ToLocalTime();
					//if the design has been edited on the server, and the user hasn't edited it (shapeList will be 0), unload the design data so that we can load the new version when needed
					if (((designInfo.shapeList.Count == 0 && designInfo.doodleData == null && designInfo.otherData == string.Empty && designInfo.heroData == null) || designInfo.modificationDate.AddSeconds(30) <= modificationDateNew)) {
						designInfo.isDataLoaded = false;
						designInfo.shapeList.Clear();
						designInfo.doodleData = null;
						designInfo.otherData = string.Empty;
						designInfo.heroData = null;
					}
				}
			} else {
				isNewDesignInfo = true;
				designInfo = new DesignInfo();
				designInfo.isDataLoaded = false;
				designInfo.globalUID = globalUID;
				designInfo.authorID = int.Parse((string)design["OwnerUID"]);
				designInfo.authorName = (string)design["OwnerName"];
				if (design.ContainsKey("OwnerPictureUrl")) {
					designInfo.authorPictureUrl = (string)design["OwnerPictureUrl"];
				}
				// Authors other than the current user are recorded in SocialManager's user list.
				if (designInfo.authorID != SocialManager.Instance.m_nUserID) {
					SocialManager.Instance.AddUserToList(designInfo.authorID, designInfo.authorName, designInfo.authorPictureUrl);
				}

				designInfo.designType = (EnuDesignType)int.Parse((string)design["Type"]);
				DateTime c = DateTime.Parse((string)design["CreationDate"]);
				designInfo.creationDate = DateTime.SpecifyKind(c, DateTimeKind.Utc).ToLocalTime();
				DateTime m = DateTime.Parse((string)design["ModificationDate"]);
				designInfo.modificationDate = DateTime.SpecifyKind(m, DateTimeKind.Utc).ToLocalTime();

				if ((string)design["ParentUID"] != string.Empty) {
					designInfo.parentUID = (string)design["ParentUID"];

					//sometimes the server sends us null even if they claim a type, otherwise is string.empty
					if (designInfo.parentUID == null)
						designInfo.parentUID = string.Empty;

					if (designInfo.parentUID != "00000000-0000-0000-0000-000000000000") {                    
						if (design.ContainsKey("ParentDisplayName")) {
							designInfo.parentTitle = (string)design["ParentDisplayName"];
							designInfo.parentAuthorID = int.Parse((string)design["ParentOwnerUID"]);
							designInfo.parentAuthorName = (string)design["ParentOwnerName"];
							designInfo.parentLanguageCode = (string)design["ParentLanguageCode"];
						}
					}
				} else {
					designInfo.parentUID = string.Empty;
				}

				// these can be null, but should be populated on first get - from server or from saved local metadata
				if (design.ContainsKey("challenge_id") && design["challenge_id"] != null &&
					int.Parse((string)design["challenge_id"]) > 0 &&
					design.ContainsKey("challenge_type") && (string)design["challenge_type"] != null) {
					
					// Challenge links are set only for new designs whose challenge_id is positive
					// and whose challenge_type is present.
					designInfo.challengeType = int.Parse((string)design["challenge_type"]);
					designInfo.linkedId = int.Parse((string)design["challenge_id"]);
					designInfo.linkedTitle = (string)design["challenge_title"];
				}
			}

			// authorID 0 counts as owned. The server title is taken for other users' designs, for
			// new entries, and for owned designs whose data isn't loaded and whose title already
			// matches; other owned designs keep their local title and sync flag.
			bool designInfoIsOwnedByCurrentUser = (designInfo.authorID == 0 || designInfo.authorID == SocialManager.Instance.m_nUserID);
			if (!designInfoIsOwnedByCurrentUser || isNewDesignInfo || (!designInfo.isDataLoaded && designInfo.title == (string)design["DisplayName"])) {
				designInfo.isSynced = true;
				designInfo.title = (string)design["DisplayName"];
			}

			// Image URLs are filled only when empty, with .png swapped for .jpg.
			if (designInfo.snapshotUrl == string.Empty) {
				designInfo.snapshotUrl = (string)design["PictureUrl"];
				designInfo.snapshotUrl = designInfo.snapshotUrl.Replace(".png", ".jpg");
			}
			if (designInfo.thumbnailUrl == string.Empty) {
				designInfo.thumbnailUrl = (string)design["ThumbnailUrl"];
				designInfo.thumbnailUrl = designInfo.thumbnailUrl.Replace(".png", ".jpg");
			}

			designInfo.likes = int.Parse((string)design["Likes"]);
			designInfo.views = int.Parse((string)design["ViewCount"]);
			designInfo.comments = int.Parse((string)design["Comments"]);
			designInfo.description = (string)design["Description"];
			designInfo.languageCode = (string)design["language_code"];
			designInfo.cost = int.Parse((string)design["cost"]);
			if (design.ContainsKey("HasReplayData")) {
				designInfo.hasReplayData = ((string)design["HasReplayData"] == "t");
			} else {
				designInfo.hasReplayData = false;
			}
			designInfo.bgColor = (string)design["bg_color"];

			if (design.ContainsKey("HasReplayData")) {
				designInfo.hasReplayData = ((string)design["HasReplayData"] == "t");
			} else {
				designInfo.hasReplayData = false;
			}

			if (design.ContainsKey("IsLikedByMe")) {
				designInfo.isLikedByMe = ((string)design["IsLikedByMe"] != "0");
			}

			if (design.ContainsKey("IsFavorited")) {
				designInfo.isFavorited = ((string)design["IsFavorited"] != "0");
			}
			
			// Without IsShared a design is treated as shared.
			if (design.ContainsKey("IsShared")) {
				designInfo.isShared = ((string)design["IsShared"] == "t");
			}
			else {
				designInfo.isShared = true;
			}

			if (design.ContainsKey("IsCustomisable")) {
				designInfo.isCustomisable = ((string)design["IsCustomisable"] == "t");
			}


			// winner_status takes precedence. challenge_status is used only when no status has
			// been set.
			if (design.ContainsKey("winner_status")) {
				designInfo.linkedStatus = (string)design["winner_status"];
			}
			if (designInfo.linkedStatus == string.Empty && design.ContainsKey("challenge_status") && design["challenge_status"] != null) {
				designInfo.linkedStatus = (string)design["challenge_status"];
			}


			if (design.ContainsKey("hot_score")) {
				designInfo.hotScore = DateTime.Parse((string)design["hot_score"]);
			}

			// The five colour fields are read only for this one application type, each unpacked
			// from an int by ColorPicker.IntToColor.
			if (SocialManager.Instance.application == EnuApplication.Pictodeck && design.ContainsKey("ColorWheels")) {
				designInfo.colorWheels = ColorPicker.IntToColor((int)design["ColorWheels"]);
				designInfo.colorBearings = ColorPicker.IntToColor((int)design["ColorBearings"]);
				designInfo.colorTrucks = ColorPicker.IntToColor((int)design["ColorTrucks"]);
				designInfo.colorBushings = ColorPicker.IntToColor((int)design["ColorBushings"]);
				designInfo.colorBase = ColorPicker.IntToColor((int)design["ColorBase"]);

			}

			//backwards compatibility
			if (design.ContainsKey("competition_id")) {
				designInfo.challengeType = -1;
				designInfo.linkedId = int.Parse((string)design["competition_id"]);
				designInfo.linkedTitle = (string)design["competition_title"];
			}

			// Locked comes from competition_locked when present, as the string t or a bool.
			// Otherwise a pass or fail status locks the design and anything else unlocks it.
			if (design.ContainsKey("competition_locked") && design["competition_locked"] != null) {
				//weird, for one portion of the code this is a string
				//and a bool for another
				if (design["competition_locked"] is string) {
					designInfo.locked = ((string)design["competition_locked"] == "t");
				} else if (design["competition_locked"] is bool) {
					designInfo.locked = (bool)design["competition_locked"];
				}
			} else if (designInfo.linkedStatus == Challenge.Status.fail || designInfo.linkedStatus == Challenge.Status.pass) {
				designInfo.locked = true;
			} else {
				designInfo.locked = false;
			}


			if (design.ContainsKey("DesignTags") && design["DesignTags"] != null) {
				Dictionary<string, object>[] designTags = (Dictionary<string, object>[])design["DesignTags"];
				ExtractDesignTags(designInfo, designTags);
			}

			designInfo.SaveMetadata(true);
			aDesignInfo.Add(designInfo);

		}
		return aDesignInfo;
	}

	/// <summary>
	/// Waits until local designs are loaded so server entries merge with them. A failed result
	/// carrying no_designs still counts as retrieved. Any other failure re-requests at once, and
	/// this repeats while replies keep failing.
	/// </summary>
	IEnumerator GetOwnedDesignsReply(Dictionary<string, object> aData){
		while (MakerAssets.Instance.isLoadingLocalDesigns) {
			yield return null;
		}

		bool ownedDesignsRetrieved = false;
		if ((int)aData["result"] != 0) {
			Dictionary<string, object>[] ownedDesigns = (Dictionary<string, object>[])aData["designs"];
			List<DesignInfo> myDesignsList = ParseDesigns(ownedDesigns);

			DesignManager.Instance.AddOwnedDesigns(myDesignsList);
			ownedDesignsRetrieved = true;
		} else if (aData.ContainsKey("no_designs")){
			ownedDesignsRetrieved = true;
		} else {
			StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
		}

		// During a sync the sync popup gets the outcome. Otherwise local designs are pushed and
		// the hero is loaded.
		if (PopupManager.Instance.currentSyncUserPopup != null && SocialManager.Instance.syncInProgress){
			PopupManager.Instance.currentSyncUserPopup.GotOwnedDesignsAfterSync(ownedDesignsRetrieved);
		}else{
			SyncLocalToServerDesign();
			StartCoroutine(UserSettings.Instance.LoadHero(ownedDesignsRetrieved));
		}

		// The loading labels stay visible while fetches keep failing.
		isWaitingForOwnedDesigns = !ownedDesignsRetrieved;
		if (DesignManager.Instance != null)
		{
    		DesignManager.Instance.ownedDesignsLoadingLabel.SetActive(isWaitingForOwnedDesigns);
		}
		UserSettings.Instance.heroLoadingLabel.SetActive(isWaitingForOwnedDesigns);

		// The My Designs gallery is refreshed when it is showing and no single item is open.
		if (!isWaitingForOwnedDesigns && ReferenceManagerStart.Instance != null && ReferenceManagerStart.Instance.isoMyDesigns.activeSelf && !DesignManager.Instance.selectedGalleryItemRoot.activeSelf) {
			DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns, true, false);
		}        
	}

	/// <summary>
	/// Opens a challenge asked for from a notification, using only the first entry. Maze challenges
	/// also parse the same entries as designs and select the first game; other types go to the
	/// challenge browser.
	/// </summary>
	private void GetCustomChallengeReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			Dictionary<string, object>[] challengeData = (Dictionary<string, object>[])aData["challenge"];
			Challenge aChallenge = ChallengeManager.Instance.ParseChallenge(challengeData[0]);
			if (aChallenge.challengeType == Challenge.ChallengeType.maze) {
				List<DesignInfo> aDesignInfo = ParseDesigns(challengeData);
				if (aDesignInfo.Count > 0) {
					DesignManager.Instance.designFromNotification = aDesignInfo[0];
				}

				GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
				GameBrowser.Instance.SelectGameIfWaiting(aChallenge);
			} else {
				ChallengeBrowser.Instance.SelectChallengeIfWaiting(aChallenge);
			}
			
			
		} else {
			Debug.Log("couldn't get user challenge on notification...");
		}
	}
	
	/// <summary>
	/// Results apply only while a browser is open and clientData equals its current search options,
	/// so late replies for an older search are dropped. isSearchRequestRunning is cleared on every
	/// path.
	/// </summary>
	private void SearchCustomChallengesReply(Dictionary<string, object> aData, bool isSearchResult) {
		bool isMaze = aData.ContainsKey("challengeType") && (int.Parse((string) aData["challengeType"])==(int)Challenge.ChallengeType.maze);

		if (aData.ContainsKey("clientData")) {
			string requestInfo = (string)aData["clientData"];
			if (ChallengeBrowser.Instance.browserPanel.activeSelf || GameBrowser.Instance.browserPanel.activeSelf) {
				List<Challenge> aMatchingChallenges = new List<Challenge>();

				if (!aData.ContainsKey("connectionError")) {
					Dictionary<string, object>[] challenges = null;
					if ((int)aData["result"] != 0) {
						challenges = (Dictionary<string, object>[])aData["challenges"];
						aMatchingChallenges = ParseChallenges(challenges);
					}

					string currentSearchOptions = isMaze ? GameBrowser.Instance.GetCurrentSearchOptions() : ChallengeBrowser.Instance.GetCurrentSearchOptions();
					if (requestInfo == currentSearchOptions &&
					    aData.ContainsKey("offset")) {
						int offset;
						// offset may arrive either as an int or as a numeric string.
						if (aData["offset"].GetType() == typeof(int)) {
							offset = (int)aData["offset"];
						} else {
							offset = int.Parse((string)aData["offset"]);
						}

						if (isMaze){
							if ((int)aData["result"] != 0){
								List<DesignInfo> aDesignInfo = ParseDesigns(challenges);
								DesignManager.Instance.AddSearchResults(aDesignInfo, offset, false);
							}
							GameBrowser.Instance.AddSearchResults(aMatchingChallenges, offset);                          
						}else{
							ChallengeBrowser.Instance.AddSearchResults(aMatchingChallenges, offset);
						}
					}
				} else {
					Debug.Log("Connection error");
				}
			}
		}
		if (isMaze) {
			GameBrowser.Instance.isSearchRequestRunning = false;
		}else{
			ChallengeBrowser.Instance.isSearchRequestRunning = false;
		}
	}

	/// <summary>
	/// Handles gallery, challenge, template and search design lists. It waits for local designs,
	/// merges owned matches of the search text, then fills the view that clientData names.
	/// </summary>
	IEnumerator GetMatchingLevelsReply(Dictionary<string, object> aData, bool isSearchResult){
		string currentGalleryName = (DesignManager.Instance.currentGallery != null) ? DesignManager.Instance.currentGallery.name : string.Empty;

		if (aData.ContainsKey("clientData")) {
			string requestInfo = (string)aData["clientData"];
			// Accepted when clientData names the current gallery, starts with challenge while a
			// challenge view is open, starts with template while the template browser is open, or
			// starts with maze_template.
			if ((DesignManager.Instance.currentGallery != null && requestInfo.Contains(DesignManager.Instance.currentGallery.name)) ||
				(requestInfo.StartsWith("challenge") && (ChallengeManager.Instance.galleryRootObject.activeSelf || ChallengeBrowser.Instance.selectedChallengePanel.activeSelf)) ||
				(requestInfo.StartsWith("template") && TemplateBrowser.Instance.browserPanel.activeSelf) ||
				requestInfo.StartsWith("maze_template")) {
				List<DesignInfo> aMatchingDesigns = new List<DesignInfo>();
					
				if (!aData.ContainsKey("connectionError")){
					while (MakerAssets.Instance.isLoadingLocalDesigns) {
						yield return null;
					}

					List<DesignInfo> ownedMatchingDesigns = new List<DesignInfo>();
					// Owned designs matching the last search text are merged in even when the
					// server result leaves them out.
					if (isSearchResult && Search.Instance.sPreviousInputText.Trim() != string.Empty) {
						ownedMatchingDesigns = DesignManager.Instance.GetOwnedDesignsMatchingSearch(Search.Instance.sPreviousInputText);
					}

					if ((int)aData["result"] != 0) {
						Dictionary<string, object>[] designs = (Dictionary<string, object>[])aData["designs"];
						aMatchingDesigns = ParseDesigns(designs);

						// Each owned match not already present is inserted at the front, so owned
						// A then B end up as B, A ahead of the server results.
						foreach (DesignInfo ownedDesign in ownedMatchingDesigns) {
							if (!aMatchingDesigns.Contains(ownedDesign) && !DesignManager.Instance.searchedDesigns.Contains(ownedDesign)) {
								aMatchingDesigns.Insert(0, ownedDesign);
							}
						}
					} else if (ownedMatchingDesigns.Count > 0) {
						// When the server reply failed, only the owned matches are shown.
						aMatchingDesigns.AddRange(ownedMatchingDesigns);
					}
						
					if (requestInfo.StartsWith("challenge")) {
						if (requestInfo.EndsWith("top5")) {
							ChallengeBrowser.Instance.FillTopDesigns(aMatchingDesigns);
						} else {
							ChallengeManager.Instance.FillChallengeGallery(aMatchingDesigns);
						}
					} else if (requestInfo.StartsWith("template")) {
						if (aData.ContainsKey("offset")){
							int offset;
							if (aData["offset"].GetType() == typeof(int)) {
								offset = (int)aData["offset"];
							}else{
								offset = int.Parse((string)aData["offset"]);
							}
							TemplateBrowser.Instance.AddSearchResults(aMatchingDesigns, offset);    
						}
					} else {
						string expectedRequestInfoEnd = Search.Instance.GetCurrentSearchOptions(DesignManager.Instance.currentModule == EnuDesignType.Competition && Competition.Instance.inHallOfFame);
						// A gallery reply must equal the gallery name, a space and the current
						// search options exactly.
						if (requestInfo == currentGalleryName + " " + expectedRequestInfoEnd
						    && aData.ContainsKey("offset")) {
							int offset;
							if (aData["offset"].GetType() == typeof(int)) {
								offset = (int)aData["offset"];
							} else {
								offset = int.Parse((string)aData["offset"]);
							}

							DesignManager.Instance.AddSearchResults(aMatchingDesigns, offset, true);
							if (aData.ContainsKey("Date")) {
								Search.Instance.sCurrentSearchDate = DateTime.Parse((string)aData["Date"]);
							}
						}
					}
				} else {
					Debug.Log("Connection error");
				}
			}
		}
		// Cleared on every path, including ignored replies.
		Search.Instance.isSearchRequestRunning = false;        
	}

	/// <summary>
	/// Fills the payload of a design already known to DesignManager, saves it, and retries the load
	/// when a receiver was given and no mesh fetch is running. Failure shows an error, leaves the
	/// editor and clears the indicators.
	/// </summary>
	private void GetDesignDataReply(Dictionary<string, object> aData){
		DesignManager.Instance.HideLoadingIndicator();
		if ((int)aData["result"] != 0)
		{
			string globalUID = (string)aData["DesignUID"];
			DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);
			if (designInfo != null)
			{
				string data = (string)aData["encode"];
				byte[] byteData = System.Convert.FromBase64String(data);

				if (designInfo.designType == EnuDesignType.Doodler)
				{
					designInfo.DoodleFromByteArray(byteData);
				}
				else if (designInfo.designType == EnuDesignType.Avatar)
				{
					designInfo.BoneInfoFromByteArray(byteData);
				}
				else if (designInfo.designType == EnuDesignType.Hero)
				{
					designInfo.HeroDataFromByteArray(byteData);
				}
				else if (designInfo.designType == EnuDesignType.Voxel)
				{
					designInfo.ItemsFromGameData(byteData);
				}
				else
				{
					DesignInfo.ShapesFromByteArray(byteData, designInfo.shapeList, designInfo.undoList);
				}

				designInfo.isDataLoaded = true;
				designInfo.otherData = (string)aData["OtherData"];
				
				if (aData.ContainsKey("CameraData") && aData["CameraData"] != null)
				{
					designInfo.SetCameraData(System.Convert.FromBase64String((string)aData["CameraData"]));
				}

				designInfo.appVersion = aData.ContainsKey("AppVersion") ? (string)aData["AppVersion"] : string.Empty;

				designInfo.Save(true, false);

				GameObject receiver = aData["receiver"] as GameObject;
				if (receiver && !DesignManager.Instance.gettingMeshesForDesign){
					DesignManager.Instance.RetryLoadingDesign(receiver, designInfo);
				}
			}
		}else{
			LanguageManager language = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(
				language.GetTextValue("PopupTitle25"),
				aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
				language.GetTextValue("ButtonOk"),
				null,
				string.Empty,
				PopupType.message
				);

			DesignManager.Instance.LeaveEditor(false, false, true, false, null, false, false, false);
			SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
			DesignManager.Instance.HideLoadingIndicator();
		}
	}

	/// <summary>
	/// The local copy is deleted unless the server failed with a connectionError. A plain failure
	/// reply still deletes it.
	/// </summary>
	private void DeleteLevelReply(Dictionary<string, object> aData){
		if (aData.ContainsKey("LevelUID")){
			string globalUID = (string)aData["LevelUID"];
			DesignInfo designInfo = DesignManager.Instance.GetDesignInfoFromList(DesignManager.Instance.ownedDesigns, globalUID);

			if ((int)aData["result"] != 0 || !aData.ContainsKey("connectionError")){
				DesignManager.Instance.DeleteDesign(designInfo);
			}
		}
	}

	/// <summary>
	/// A blocked design is deleted locally. Otherwise an owned copy is marked synced and its
	/// metadata saved.
	/// </summary>
	private void AddLevelReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0){
			string uid = (string) aData["DesignUID"];

			if (aData.ContainsKey("blocked")){
				DesignManager.Instance.DeleteDesign(DesignManager.Instance.GetDesignInfoFromList(DesignManager.Instance.ownedDesigns, uid));
			}else{
				if (DesignManager.Instance.ListContainsDesign(DesignManager.Instance.ownedDesigns, uid)){
					DesignInfo designInfo = DesignManager.Instance.GetDesignInfoFromList(DesignManager.Instance.ownedDesigns, uid);
					designInfo.isSynced = true;
					designInfo.SaveMetadata(true);
				}
			}

			if (ShapeManager.Instance != null){
				ShapeManager.Instance.ShowSaveIcon();
			}
		}else{
			if (!aData.ContainsKey("connectionError")){
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(
					language.GetTextValue("PopupTitle26"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty,
					PopupType.message
					);
			}            
		}
	}

	/// <summary>
	/// Number of AddMesh calls awaiting a reply. CheckForUnsyncedMeshes does nothing while it is
	/// above zero.
	/// </summary>
	private int _addMeshCallsInProgress = 0;
	/// <summary>
	/// Track consecutive autosaves of one design for the points award in SaveChanges.
	/// </summary>
	private string _lastSavedDesignId = string.Empty;
	private int _numSavesOnThisDesign = 0;

	/// <summary>
	/// Marks a saved design as synced, records the effort score and picture URL, may show a
	/// set-password reminder, then retries any meshes not yet on the server.
	/// </summary>
	private void SaveDesignReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0){
			if (!aData.ContainsKey("DesignUID")){
				return;
			}
			string globalUID = (string)aData["DesignUID"];

			int effortScore = 0;
			if (aData.ContainsKey ("effortScore") && aData ["effortScore"] != null) {
				effortScore = (int)aData ["effortScore"];
				AnalyticsManager.Instance.LogEvent("User:Design:EffortScore", effortScore);
			}            

			DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);
			if (designInfo == null){
				return;
			}

			// The server's picture URL is kept only if none is set yet, and copied into the group
			// login list when group login is active.
			if (aData.ContainsKey("userPictureUrl")) {
				if (SocialManager.Instance.m_sUserPictureUrl == null || SocialManager.Instance.m_sUserPictureUrl == string.Empty) {
					string pictureUrl = (string)aData["userPictureUrl"];
					SocialManager.Instance.m_sUserPictureUrl = pictureUrl;
					if (SocialManager.Instance.m_bGroupLoginActive) {
						LoginManager.Instance.SetStudentInfoPictureUrl(SocialManager.Instance.m_nUserID, pictureUrl);
					}
				}
			}

			// The reminder needs a non-hero save, no password set and an effortScore of 10 or
			// more, at most once per 30 minutes. Duration makes the gap count whichever way the
			// clock moved.
			if (designInfo.designType != DataModel.EnuDesignType.Hero &&
                !SocialManager.Instance.WasPasswordSet() && effortScore >= 10) {
                bool canShowSetPasswordNotification = (DateTime.Now.Subtract(NotificationsManager.Instance.lastSetPasswordNotification).Duration() >= TimeSpan.FromMinutes(30));
                if (canShowSetPasswordNotification) {
                    string message = LanguageManager.Instance.GetTextValue("NotificationSetPassword");
                    // For fa-IR the text is reshaped with ArabicFixer before display.
                    if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR") {
                        message = ArabicFixer.Fix(message, false, false);
                    }
                    NotificationsManager.Instance.AddInAppNotification(-99, "set_password", string.Empty, message);
                    NotificationsManager.Instance.lastSetPasswordNotification = DateTime.Now;
                }
			}

			designInfo.isSynced = true;
			designInfo.SaveMetadata(true);

			if (ShapeManager.Instance != null){
				ShapeManager.Instance.ShowSaveIcon();
			}

			// Re-checks for meshes still not on the server after each successful save.
			CheckForUnsyncedMeshes();
		}else if (SocialManager.Instance.application == EnuApplication.Maker3D && !aData.ContainsKey("connectionError")){
			LanguageManager language = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(
				language.GetTextValue("PopupTitle27"), 
				aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"), 
				language.GetTextValue("ButtonOk"),
				null,
				string.Empty,
				PopupType.message
				);
		}
	}

	/// <summary>
	/// Uploads every mesh not on the server except Gear and text meshes. It runs only when no
	/// AddMesh call is outstanding, so a mesh whose first upload is still pending is not sent
	/// twice.
	/// </summary>
	private void CheckForUnsyncedMeshes(){
		//check if any shape in the local drawer hasn't been synced
		if (_addMeshCallsInProgress == 0) {
			foreach (KeyValuePair<string, DataModelMesh> kv in MeshManager.Instance.Meshes) {
				if (!kv.Value.isOnServer && kv.Value.meshType != DataModel.MeshType.Gear && !kv.Value.isText) {
					Debug.Log("Adding unsynced mesh " + kv.Value.uniqueID);
					AddMesh(kv.Value);
				}
			}
		}
	}



	/// <summary>
	/// The target is the selected design if any, otherwise the design named by DesignUID.
	/// </summary>
	private void AddDesignPhotoReply(Dictionary<string, object> aData){
		DesignInfo designInfo = null;
		if (DesignManager.Instance.selectedDesign != null){
			designInfo = DesignManager.Instance.selectedDesign;
		}else if (aData.ContainsKey("DesignUID")) {
			string globalUID = (string)aData["DesignUID"];
			designInfo = DesignManager.Instance.GetDesign(globalUID);
		}

		if ((int)aData["result"] != 0){
			if (designInfo != null) {
				int photoUid = int.Parse((string) aData["DesignPhotoUID"]);
				int userUid = int.Parse((string) aData["UserUID"]);
				string photoUrl = (string) aData["PhotoUrl"];
				string thumbnailUrl = (string) aData["ThumbnailUrl"];
				PhotoInfo photoInfo = new PhotoInfo(photoUid, userUid, photoUrl, thumbnailUrl, false);
				designInfo.photoList.Add(photoInfo);

				// For the selected design, the captured texture becomes the photo's full image and
				// a 128-pixel thumbnail is made from it; the design's own reference is then
				// cleared.
				if (DesignManager.Instance.selectedDesign == designInfo && designInfo.currentPhotoTexture != null){
					designInfo.CreateThumbnail(ref designInfo.currentPhotoTexture, ref photoInfo.photoThumbnail, 128, false);
					photoInfo.photoHiRes = designInfo.currentPhotoTexture;
					designInfo.currentPhotoTexture = null;
				}

				if (SocialManager.Instance.application == EnuApplication.Maker3D) {
					LanguageManager language = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle28"),
						language.GetTextValue("PopupContent15"),
						language.GetTextValue("ButtonOk"),
						null,
						string.Empty
						);
				} else {
					PopupManager.Instance.ShowInfoPopup("Photo Submit", 
					"Thanks for submitting a photo. You'll be able to see it on this design once it's been approved.", "OK", null, string.Empty, PopupType.message);
				}
			}
		}else{
			if (designInfo != null) {
				designInfo.currentPhotoTexture = null;
			}

			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle29"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"), null, string.Empty);
			} else {
				PopupManager.Instance.ShowInfoPopup("Add Design Photo Error", 
				aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred.", "OK", null, string.Empty, PopupType.message);
			}
		}
	}
	
	/// <summary>
	/// A failure whose msg contains ask your teacher opens the teacher password panel. Other
	/// failures show msgKey's text, then msg, then a generic text. The reset state and indicator
	/// are cleared on every path.
	/// </summary>
	private void SendForgetPasswordLinkReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			LanguageManager language = LanguageManager.Instance;
			MaskedMakers.Instance.SaySomething("boy", language.GetTextValue("PopupContent16"), true);
		}else{
			if ((int)aData["result"] == 0 && aData.ContainsKey("msg") && ((string)aData["msg"]).Contains("ask your teacher")) {
				LoginManager.Instance.ShowTeacherPasswordPanel("ForgotPasswordOnline");
			} else {
				LanguageManager language = LanguageManager.Instance;
				MaskedMakers.Instance.SaySomething("boy", 
					aData.ContainsKey("msgKey")
					? language.GetTextValue((string)aData["msgKey"])
					: aData.ContainsKey("msg")
						? (string) aData["msg"]
						: language.GetTextValue("PopupContent11"), true);
			}
		}
		LoginManager.Instance.PasswordResetDone();
		DesignManager.Instance.HideLoadingIndicator();
	}

	private void SendMessageReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle35"),
					language.GetTextValue("PopupContent17"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Send Message Confirmation", "Your message has been sent.", "OK", null, string.Empty, PopupType.message);
			}
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle36"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"), null, string.Empty);
			} else {
				PopupManager.Instance.ShowInfoPopup("Send Message Error", 
				aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred.", "OK", null, string.Empty, PopupType.message);
			}
		}
	}

	/// <summary>
	/// Only item type 0 is handled, applying the name to the mesh when its owner ID matches. A
	/// UserUID of -1 carries no name.
	/// </summary>
	private void GetUserNameReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string itemUid = (string)aData["ItemUID"];
			int itemType = int.Parse((string)aData["ItemType"]);
			int userUid = int.Parse((string)aData["UserUID"]);
			string userName = userUid != -1 ?  (string)aData["UserName"] : string.Empty;

			switch(itemType) {
				case 0:
				{
					DataModelMesh mesh = MeshManager.Instance.GetMeshData(itemUid);
					if (mesh != null && mesh.ownerID == userUid && userName != string.Empty) {
						mesh.SetOwnerName(userName);
					}
				}
				break;
			}
		}else{
			
		}
	}
	
	/// <summary>
	/// Only failures are reported. Message priority is msgKey's text, then msg, then a default.
	/// </summary>
	private void ExportDesignToSTLReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
  
		}else{
			LanguageManager language = LanguageManager.Instance;
			string message = aData.ContainsKey("msgKey") ? language.GetTextValue((string)aData["msgKey"])
					: aData.ContainsKey("msg") ? (string) aData["msg"]
					: language.GetTextValue("PopupContent19");
			PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle16"),
				message,
				language.GetTextValue("ButtonOk"),
				null,
				string.Empty
				);
		}
	}

	/// <summary>
	/// A valid code enables every export flag and applies categories, policies and any STL limit.
	/// It then answers whichever screen asked: checkpoint, class choice or licence popup.
	/// </summary>
	private void VerifyCodeReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			SocialManager.Instance.m_bCanExportKeychain = true;
			SocialManager.Instance.m_bCanExportAvatar = true;
			SocialManager.Instance.m_bCanExportDoodler = true;
			SocialManager.Instance.m_bCanExportBlocker = true;
			SocialManager.Instance.m_bCanExportToyDesigner = true;
			SocialManager.Instance.m_bCanExportGears = true;

			int codeUid = int.Parse((string)aData["CodeUID"]);
			string codeDescription = (string)aData["CodeDescription"];
			int categoryUid = int.Parse((string)aData["CategoryUID"]);
			Dictionary<int, string> categoryList = new Dictionary<int, string>();
			if (aData.ContainsKey("Categories")) {
				Dictionary<string, object>[] fetchedCategories = (Dictionary<string, object>[])aData["Categories"];
				foreach (Dictionary<string, object> fetchedCategory in fetchedCategories) {
					int categoryUID = int.Parse((string)fetchedCategory["CategoryUID"]);
					string categoryName = (string)fetchedCategory["CategoryName"];
					categoryList.Add(categoryUID, categoryName);
				}
			}

			int nSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
			if (nSharingPolicy >= 0 && nSharingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)nSharingPolicy;
            }else{
				SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class; //default
			}

			int nViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
			if (nViewingPolicy >= 0 && nViewingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)nViewingPolicy;
            }else{
				SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class; //default
			}

			if (aData.ContainsKey("stl_limit")) {
				// A new limit resets the download count to zero.
				SocialManager.Instance.stlLimit = int.Parse((string)aData["stl_limit"]);
				SocialManager.Instance.stlDownloads = 0;
			}

			// trial_user counts by presence alone; its value is ignored.
			SocialManager.Instance.trialUser = aData.ContainsKey("trial_user");

			UserSettings.Instance.UpdateCategoryList(ref categoryList);
			UserSettings.Instance.UpdateUserCategorySettings(codeUid, codeDescription, categoryUid);
			
			DesignManager.Instance.SetVisibleGalleryScopeButtons(SocialManager.Instance.m_eViewingPolicy);

			if (ChallengeManager.Instance.checkpointRoot.activeSelf){
				// A QR-code login at the checkpoint also supplies the password.
				if (aData.ContainsKey("UsingQrCode")){
					string password = (string)aData["password"];
					SocialManager.Instance.m_sPassword = password;
					ChallengeManager.Instance.checkpointClassCode.SetActive(true);
				}

				string realName = string.Empty;
				if (aData.ContainsKey("RealName")){
					realName = (string)aData["RealName"];
				}

				ChallengeManager.Instance.ClassCodeResponse(true, realName);
			}else if (LoginManager.Instance.classChoicePanel.activeSelf){
				LoginManager.Instance.ChooseClassResponse(true);
			} else if (PopupManager.Instance.currentTextPopup != null && PopupManager.Instance.currentTextPopup.licenseInput != null) {
				PopupManager.Instance.currentTextPopup.UpdateLicenceSection();
			}
		}else{
			if (ChallengeManager.Instance.checkpointRoot.activeSelf){
				// A failed QR attempt at the checkpoint shows the class code entry again.
				if ((string)aData["request_type"] == "AddQrCodeAtCheckpoint") {
					ChallengeManager.Instance.checkpointClassCode.SetActive(true);
				}

				ChallengeManager.Instance.ClassCodeResponse(false, string.Empty);
			}else if (LoginManager.Instance.classChoicePanel.activeSelf){
				LoginManager.Instance.ChooseClassResponse(false);
			} else if (PopupManager.Instance.currentTextPopup != null && PopupManager.Instance.currentTextPopup.licenseInput != null) {
				PopupManager.Instance.currentTextPopup.HideLicenceInputLoadingIndicator(false);
			}
		}
	}

	/// <summary>
	/// Applies the category and policies on success. On failure shows the server message or a
	/// category-specific default. The indicator is hidden either way.
	/// </summary>
	private void SetCategoryReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			int categoryUid = int.Parse((string)aData["CategoryUID"]);

			int nSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
			if (nSharingPolicy >= 0 && nSharingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)nSharingPolicy;
            }else{
				SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class; //default
			}

			int nViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
			if (nViewingPolicy >= 0 && nViewingPolicy <= Enum.GetNames(typeof(EnuPolicyScope)).Length){
				SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)nViewingPolicy;
            }else{
				SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class; //default
			}

			UserSettings.Instance.UpdateUserCategorySettings(categoryUid);
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle39"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent22"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Set Category Error", 
				aData.ContainsKey("msg") ? (string)aData["msg"] : "An error occurred while trying to change current category.", "OK", null, string.Empty, PopupType.message);
			}
		}

		DesignManager.Instance.HideLoadingIndicator();
	}

	private void ShareDesignReply(Dictionary<string, object> aData){
	}

	/// <summary>
	/// The favourite flag changes only on success, while the request-running flag clears on every
	/// path and the open item's buttons refresh.
	/// </summary>
	private void ChangeFavoritedLevelReply(Dictionary<string, object> aData, bool bIsFavorited){
		string globalUID = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : string.Empty;
		DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);

		if (designInfo == null){
			return;
		}

		if ((int)aData["result"] != 0){
			designInfo.isFavorited = bIsFavorited;
		}

		designInfo.isFavoritedRequestRunning = false;

		if (DesignManager.Instance.selectedGalleryItemRoot.activeSelf && designInfo == DesignManager.Instance.selectedDesign){
			SelectedGalleryItem.Instance.RefreshSelectableButtons();
		}
	}

	/// <summary>
	/// On success the count drops by one only if the comment still exists locally, so a repeated
	/// reply does not decrement twice.
	/// </summary>
	private void DeleteCommentReply(Dictionary<string, object> aData){
		if ((int)aData["result"] == 0) {
			string comment_id = aData.ContainsKey("comment_id") ? (string)aData["comment_id"] : "unknown";
			Debug.Log("There was an error deleting comment '" + comment_id + "' from the server");
		} else {
			Debug.Log("comment successfully deleted... subtracting from local design comment count");
			string globalUID = (string)aData["design_uid"];
			string comment_id = (string)aData["comment_id"];

			DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);
			if (designInfo != null) {
				var comments = designInfo.commentList
					.Where(s => s.id == int.Parse(comment_id));

				var comment = comments.SingleOrDefault();
				if (comment != null) {
					designInfo.comments--;
					designInfo.RemoveComment(int.Parse(comment_id));
					SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].UpdateCountLabel();
				}
			}
		}
	}

	/// <summary>
	/// Every local comment with this ID gets the new text, and the design is saved once per match.
	/// </summary>
	private void UpdateCommentReply(Dictionary<string, object> aData) {
		string commentUid = (string)aData["comment_id"];
		if ((int)aData["result"] == 0) {            
			Debug.Log("There was an error updating comment '" + commentUid + "' on the server");
		} else {
			int comment_id = int.Parse((string)aData["comment_id"]);
			string updated_text = (string)aData["updated_text"];
			string design_id = (string)aData["design_id"];

			DesignInfo designInfo = DesignManager.Instance.GetDesign(design_id);
			foreach (Comment.CommentData c in designInfo.commentList) {
				if (c.id == comment_id) {
					c.text = updated_text;
					designInfo.Save(); //save out local update to comment 
				}
			}
			Debug.Log("comment " + comment_id + " has been updated to " + updated_text);
		}
	}
		
	/// <summary>
	/// Merges server comments into the design's list. With bAddingNew, the user's locally posted
	/// placeholder is updated in place; otherwise new comments are sorted by likes and the view
	/// refreshed.
	/// </summary>
	private void GetCommentsReply(Dictionary<string, object> aData, bool bAddingNew){
		if ((int)aData["result"] != 0){
			string globalUID = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : string.Empty;
			DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);
			if (designInfo == null){
				return;
			}

			Dictionary<string, object>[] comments = (Dictionary<string, object>[])aData["comments"];
			List<Comment.CommentData> list = new List<Comment.CommentData>();

			bool bSortByLikes = true;
			if (designInfo != null){
				foreach (Dictionary<string, object> comment in comments){
					int nCommentID = int.Parse((string)comment["CommentUID"]);
					int nUserID = int.Parse((string)comment["UserUID"]);
					string sUserName = (string)comment["UserName"];
					string sPictureUrl = (string)comment["PictureUrl"];
					string sText = (string)comment["Text"];
					DateTime date = DateTime.Parse((string)comment["Date"]);
					int nLikes = int.Parse((string)comment["Likes"]);
					int nDislikes = int.Parse((string)comment["Dislikes"]);
					short nMyRate = short.Parse((string)comment["MyRate"]);
					string sCommentLanguageCode = comment.ContainsKey("language_code") ? (string)comment["language_code"] : string.Empty;
					int nParentId = comment.ContainsKey("parent_id") ?  int.Parse((string)comment["parent_id"]) : -1;

					// A locally added comment has an ID of zero or less until the server answers.
					// The one from the same user with the same text takes the server's ID and
					// fields, and sorting is turned off.
					if (bAddingNew){
						Comment.CommentData replacingComment = designInfo.commentList
							.Where(s => s.id <= 0 && s.userId == nUserID && s.text == sText)
							.SingleOrDefault();

						if (replacingComment != null) {
							replacingComment.id = nCommentID;
							replacingComment.userId = nUserID;
							replacingComment.userName = sUserName;
							replacingComment.userPictureUrl = sPictureUrl;
							replacingComment.date = date;
							replacingComment.likes = nLikes;
							replacingComment.dislikes = nDislikes;
							replacingComment.myRate = nMyRate;
							replacingComment.languageCode = sCommentLanguageCode;
							replacingComment.parentId = nParentId;
							bSortByLikes = false;
						}
					}

					// A replaced placeholder now carries the server ID, so this check sees it as
					// existing and it is not added twice.
					bool exists = false;
					Comment.CommentData shouldExist = designInfo.commentList.Where(s => s.id == nCommentID).SingleOrDefault();
					if (shouldExist != null) {
						exists = true;
					}

					if (!exists){
						Comment.CommentData newComment = new Comment.CommentData(nCommentID, sText, nUserID, sUserName, sPictureUrl, date, nLikes, nDislikes, nMyRate, sCommentLanguageCode);
						if (nParentId > 0) {
							newComment.parentId = nParentId;
						}
						list.Add(newComment);
					}

				}

				// New comments are sorted by likes, highest first, before being appended: likes 3,
				// 9, 1 become 9, 3, 1.
				if (bSortByLikes){
					list.Sort((a, b) => b.likes.CompareTo(a.likes));
				}

				designInfo.commentList.AddRange(list);
			}

			// The comment view is refreshed only when sorting ran, scrolling to lookingForId if
			// sent, else to -1.
			if (bSortByLikes){
				int startLook = -1;
				if (aData.ContainsKey("lookingForId")) {
					startLook = int.Parse((string)aData["lookingForId"]);
				}
				SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].UpdateComments(startLook);
			}
		}else{
			// Failure stops the loading indicators and, when the list is empty, shows the
			// no-comments text with the author's name in place of <arg>, unless the add-comment
			// panel is open.
			if (SelectedGalleryItem.Instance && SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx] && DesignManager.Instance.selectedDesign != null){
				SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].HideLoadingIndicator();
				SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].endLoadingIndicatorAnchor.gameObject.SetActive(false);
				if (SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].transform.childCount == 0){                
					SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].noCommentsLabel.text = LanguageManager.Instance.GetTextValue("GalleryNoComments").Replace("<arg>", DesignManager.Instance.selectedDesign.authorName);
					if (!SelectedGalleryItem.Instance.addCommentExtendedPanel[SelectedGalleryItem.Instance.visibleIdx].activeSelf){
						SelectedGalleryItem.Instance.commentList[SelectedGalleryItem.Instance.visibleIdx].noCommentsLabel.gameObject.SetActive(true);
					}
				}
			}

			if (bAddingNew){
				if (SocialManager.Instance.application == EnuApplication.Maker3D) {
					LanguageManager language = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle41"), 
						language.GetTextValue("ConnectionErrorTryAgain"),
						language.GetTextValue("ButtonOk"), 
						null,
						string.Empty);
				} else {
					PopupManager.Instance.ShowInfoPopup("Add Comment Error", 
					"Please check your internet connection and try again.", "OK", null, string.Empty, PopupType.message);
				}
			}
		}
	}

	private void RateCommentReply(Dictionary<string, object> aData){
		string globalUID = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : string.Empty;
		DesignInfo designInfo = DesignManager.Instance.GetDesign(globalUID);
		if (designInfo == null){
			return;
		}

		int nCommentID = int.Parse((string)aData["CommentUID"]);
		Comment.CommentData odData = designInfo.commentList.Find(m => m.id == nCommentID);
		
		if (odData == null){
			return;
		}
	}

	/// <summary>
	/// A successful purchase re-fetches owned designs to pick up the new copy.
	/// </summary>
	private void PurchaseDesignReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string newUID = (string)aData["newUID"];
			string originalUID = (string)aData["originalUID"];
			StartCoroutine(SocialManager.Instance.GetOwnedDesigns(gameObject));
		}else{
		}
	}

	/// <summary>
	/// The list goes to the game browser when a game is active, otherwise to the challenge browser.
	/// </summary>
	private void GetFavouriteUsersReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0){

			List<FavouriteUser> favUsers = new List<FavouriteUser>();
			Dictionary<string, object>[] users = (Dictionary<string, object>[])aData["users"];
			foreach (var user in users) {
				FavouriteUser favUser = new FavouriteUser();

				favUser.id = int.Parse((string)user["id"]);
				favUser.username = (string)user["username"];
				favUser.pictureUrl = (string)user["picture_url"];

				favUsers.Add(favUser);
			}

			if (GameMaker.Instance.activeGame != null) {
				GameBrowser.Instance.AddFavouriteUsers(favUsers);
			} else {
				ChallengeBrowser.Instance.AddFavouriteUsers(favUsers);
			}
		}else{
		}
	}

	/// <summary>
	/// challengeType 3 goes to the challenge browser. Any other type links the template design to
	/// the new ID, clears the active game's template and notifies the game browser.
	/// </summary>
	private void AddUserChallengeReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			int challengeId = int.Parse((string)aData["challengeId"]);
			int challengeType = int.Parse((string)aData["challengeType"]);
			string templateUid = (string)aData["templateUid"];
			if (challengeType == 3) {
				ChallengeBrowser.Instance.createChallengeLoading.SetActive(false);
				ChallengeBrowser.Instance.AddedChallenge(challengeId);
			} else {
				DesignInfo templateDesign = DesignManager.Instance.GetDesign(templateUid);
				templateDesign.linkedId = challengeId;
				templateDesign.SaveMetadata(true);
				if (GameMaker.Instance.activeGame != null) {
					GameMaker.Instance.activeGame.templateDesign = null;
				}
				GameBrowser.Instance.createGameLoading.SetActive(false);
				GameBrowser.Instance.AddedGame(challengeId);
			}
		} else {
		}
	}

	/// <summary>
	/// Looks for the record among loaded challenges first, then in local storage, and marks
	/// whichever is found as synced.
	/// </summary>
	private void SyncUserChallengeReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			int challengeId = int.Parse((string)aData["challengeId"]);
			string designUid = aData["designUid"] != null ? (string)aData["designUid"] : string.Empty;

			UserChallenge userChallenge = ChallengeManager.Instance.GetUserChallengeFromChallenges(SocialManager.Instance.m_nUserID, challengeId, designUid);
			if (userChallenge == null) {
				userChallenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challengeId, designUid);
			}

			if (userChallenge != null) {
				userChallenge.isSynced = true;
				userChallenge.Save();
				Debug.Log("user challenge sync successful");
			}
		}
	}

	/// <summary>
	/// Merges the server's per-user challenge records into local storage, then reloads and redraws
	/// challenges for the requested type. On failure only the indicators are hidden.
	/// </summary>
	private void GetUserChallengeInfoReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			int challengeType = aData.ContainsKey("challengeType") ?
				int.Parse((string)aData["challengeType"]) :
				-1; // Means it searched all

			if (aData.ContainsKey("userChallenges")) {
				Dictionary<string, object>[] userChallenges = (Dictionary<string, object>[])aData["userChallenges"];
				foreach (Dictionary<string, object> ownedChallenge in userChallenges) {
					int challenges_id = int.Parse((string)ownedChallenge["challenges_id"]);

					string design_uid = ownedChallenge.ContainsKey("design_uid") && ownedChallenge["design_uid"] != null ? (string)ownedChallenge["design_uid"] : string.Empty;
					// For type 0 the design UID is blanked, so lookups and new records use an
					// empty design UID.
					if (challengeType == 0) {
						design_uid = string.Empty;
					}
					string status = (string)ownedChallenge["status"];
					DateTime created_at = DateTime.Parse((string)ownedChallenge["created_at"]);
					created_at = DateTime.SpecifyKind(created_at, DateTimeKind.Utc).ToLocalTime();
					DateTime updated_at = DateTime.Parse((string)ownedChallenge["updated_at"]);
					updated_at = DateTime.SpecifyKind(updated_at, DateTimeKind.Utc).ToLocalTime();

					UserChallenge userChallenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenges_id, design_uid);
					if (userChallenge != null) {
						// Local records change only when the server's updated_at is more than 5
						// seconds later: local 10:00:00 against server 10:00:06 updates, 10:00:04
						// does not.
						if (updated_at > userChallenge.updatedAt.AddSeconds(5)) {
							userChallenge.isSynced = true;
							userChallenge.updatedAt = updated_at;
							userChallenge.status = status;
							userChallenge.Save();
						}
					} else {
						Debug.Log("New UserChallenge saved to disk: " + challenges_id + "/" + design_uid);
						userChallenge = new UserChallenge();
						userChallenge.userId = SocialManager.Instance.m_nUserID;
						userChallenge.challengeId = challenges_id;
						userChallenge.designUID = design_uid;
						userChallenge.status = status;
						userChallenge.isSynced = true;
						userChallenge.createdAt = created_at;
						userChallenge.updatedAt = updated_at;
						userChallenge.Save();
					}
				}
			}

			// A challengeType of -1, meaning all were searched, is also used as a key here.
			ChallengeManager.Instance.locationsFetchedThisSession[challengeType] = true;
			// Challenges are reloaded from local storage for this type and the user's curriculum.
			ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(challengeType, SocialManager.Instance.localUserInfo.curriculum);
			ChallengeManager.Instance.FillChallenges(-1, string.Empty);

		} else {
			ChallengeManager.Instance.HideChallengeLoadingIndicators();
		}

		// Cleared whatever the result.
		ChallengeManager.Instance.fetchingChallengeInfo = false;
	}

	/// <summary>
	/// Saves each fetched challenge with idx set to its position in the reply, starting at 0.
	/// </summary>
	private void GetDailyChallengesToSaveReply(Dictionary<string, object> aData) {
		if (aData.ContainsKey("challenges")) {
			Dictionary<string, object>[] fetchedChallenges = (Dictionary<string, object>[])aData["challenges"];
			int pageStart = 0;
			foreach (Dictionary<string, object> fetchedChallenge in fetchedChallenges) {
				Challenge parsedChallenge = ChallengeManager.Instance.ParseChallenge(fetchedChallenge);
				parsedChallenge.idx = pageStart;
				parsedChallenge.Save();
				pageStart++;
			}
		}
	}

	/// <summary>
	/// Slots one page of fetched challenges into ChallengeManager's cache at their absolute
	/// indexes, then redraws that page.
	/// </summary>
	private IEnumerator GetUserChallengesReply(Dictionary<string, object> aData) {
		while (ReferenceManagerStart.Instance == null) {
			// The only way we can get here is if this was from a notification (main thread blocking call) and we're offline
			yield return null;
		}

		isWaitingForChallenges = false;
		int challengeType = aData.ContainsKey("challenge_type") ?
			int.Parse((string)aData["challenge_type"]) :
			-1; // Means it searched all

        ChallengeManager.Instance.fetchingChallengeInfo = false;
        if ((int)aData["result"] != 0){
            if (aData.ContainsKey("challenges")){
				// Pages for a location other than the one now shown are dropped.
				if (aData.ContainsKey("challenge_type") && (int)ChallengeManager.Instance.currentLocation != int.Parse((string)aData["challenge_type"])) {
					Debug.Log("Ignoring GetUserChallengesReply as challenge type doesn't match");
					yield break;
				}

				int page = (int)aData["page"];
				ChallengeManager.Instance.fetchingPages.Remove(page);

				int numCompleted = -1;
				if (aData.ContainsKey("numCompleted")){
					numCompleted = (int)aData["numCompleted"];
					ChallengeManager.Instance.numCompleted = numCompleted;
				}

				Dictionary<string, object>[] fetchedChallenges = (Dictionary<string, object>[])aData["challenges"];
				int runningPerPageCounter = 0;
                
				foreach (Dictionary<string, object> fetchedChallenge in fetchedChallenges){
					Challenge parsedChallenge = ChallengeManager.Instance.ParseChallenge(fetchedChallenge);

					if (challengeType >= 0 && challengeType <= 2) {
						// A server retrieved single challenge
						// Don't try and fit it into our cache - just open it up
						continue;
					}

					// We need to add it in the correct order regardless of the order it was returned
					int fetchedIndex = ChallengeManager.PerPage * (page - 1) + runningPerPageCounter;
					// The third challenge (counter 2) on page 3 gets index 2 × PerPage + 2,
					// whatever order the server sent.
					parsedChallenge.idx = fetchedIndex;
					ChallengeManager.Instance.AddChallenge(fetchedIndex, parsedChallenge);
					runningPerPageCounter++;
				}

				if (challengeType != -1)
        			ChallengeManager.Instance.locationsFetchedThisSession[int.Parse((string)aData["challenge_type"])] = true;

				if (LoginManager.Instance.creatingUser){
					ChallengeManager.Instance.CompleteHeroChallenge();
				}

				if (aData.ContainsKey("setPage")) {
					ChallengeManager.Instance.openPage = page;
				}

				string designUID = aData.ContainsKey("designUID") ? (string)aData["designUID"] : string.Empty;
				ChallengeManager.Instance.FillChallenges(page, designUID);
			}
		} else {
			// On failure the named page is removed from fetchingPages, or all pages when none is
			// named.
			if (aData.ContainsKey("page")){
				int page = (int)aData["page"];
				ChallengeManager.Instance.fetchingPages.Remove(page);
			} else {
				ChallengeManager.Instance.fetchingPages.Clear();
			}
			if (ChallengeManager.Instance.rootObject.activeInHierarchy) {
				ChallengeManager.Instance.FillChallenges(-1, string.Empty);
			}
		}
	}

	/// <summary>
	/// Marks the mesh as on the server on success. The in-progress count drops on every reply.
	/// </summary>
	private void AddMeshReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string uid = (string) aData["MeshUID"];
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);
			mesh.isOnServer = true;
			mesh.SaveMetadata(/*updateModificationDate: */false);
		}
		_addMeshCallsInProgress--;
	}

	private void EditMeshReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string uid = (string) aData["MeshUID"];
			MeshImporter.Instance.MeshEdited(uid);
		}
	}

	/// <summary>
	/// Removes the mesh's data, metadata, small image and large image files from the mesh folder,
	/// skipping any that are missing.
	/// </summary>
	private void DeleteMeshReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string sName = (string)aData["MeshUID"];

			FileInfo gameDataFile = new FileInfo(MakerAssets.PATH_MESHES + sName + ".msh");
			if (gameDataFile.Exists) {
				gameDataFile.Delete();
			}

			gameDataFile = new FileInfo(MakerAssets.PATH_MESHES + sName + ".mshmeta");
			if (gameDataFile.Exists) {
				gameDataFile.Delete();
			}

			gameDataFile = new FileInfo(MakerAssets.PATH_MESHES + sName + ".png");
			if (gameDataFile.Exists) {
				gameDataFile.Delete();
			}

			gameDataFile = new FileInfo(MakerAssets.PATH_MESHES + sName + "_lrg.png");
			if (gameDataFile.Exists) {
				gameDataFile.Delete();
			}
		}
	}

	/// <summary>
	/// Decodes a mesh's data, saves it and notifies listeners, then adds it to the open design if
	/// it was queued there. The receiver, if active, always gets OnMeshDataReceived.
	/// </summary>
	private void GetMeshDataReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string uid = (string) aData["MeshUID"];
			DataModelMesh meshDataModel = MeshManager.Instance.GetMeshData(uid);

			// When the importer waits on this mesh, an unknown mesh is built from the reply and a
			// known one becomes the importer's current mesh.
			if (MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.IsWaitingOnMesh(uid)) {
				if (meshDataModel == null) {
					meshDataModel = MeshImporter.Instance.DataModelMeshFromData(uid, aData);
				} else {
					MeshImporter.Instance.CurrentMesh = meshDataModel;
				}
			}

			if (meshDataModel != null) {
				string rawData = (string)aData["encode"];
				byte[] encodedRawData = Convert.FromBase64String(rawData);
				meshDataModel.DoDeserializeBase(encodedRawData);

				DateTime serverModificationDate = DateTime.Parse((string)aData["ModificationDate"]);
				meshDataModel.modificationDate = DateTime.SpecifyKind(serverModificationDate, DateTimeKind.Utc).ToLocalTime();
				meshDataModel.Save(true, true, forceAddToServer: false);
				meshDataModel.OnMeshChanged();

				// A mesh queued for the open design is added by design type: as a capture for
				// Voxel, as a replacement at the selected attachment point for ToyDesigner when a
				// shape sits there, otherwise placed at the origin and selected.
				if (ShapeManager.Instance.shapeToAdd == uid && ShapeManager.Instance.GetDesign() != null) {
					if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel) {
						StartCoroutine(World.Instance.AddCapture(meshDataModel));
					} else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner && 
						ShapeManager.Instance.selectedAttachmentPoint != null && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null) {
						ShapeManager.Instance.ReplaceShape(uid);
					} else {
						ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uid, true, ShapeManager.Instance.shouldStackOnOtherShapes, false);
					}
					ShapeManager.Instance.shapeToAdd = string.Empty;
				}
			}
		}else{
			if (SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager language = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle50"),
					aData.ContainsKey("msg") ? (string)aData["msg"] : language.GetTextValue("PopupContent11"),
					language.GetTextValue("ButtonOk"),
					null,
					string.Empty
					);
			} else {
				PopupManager.Instance.ShowInfoPopup("Get Shape Data Error", 
				aData.ContainsKey("msg") ? (string)aData["msg"] : "Unknown error has occurred.", "OK", null, string.Empty, PopupType.message);
			}
		}

		// The receiver is told on both paths, but only while active.
		GameObject receiver = aData["receiver"] as GameObject;
		if (receiver && receiver.activeSelf){
			receiver.SendMessage("OnMeshDataReceived", SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Adds tags not already present, matching on text and user ID. A null user_id becomes -1, and
	/// new tags take the current UI language.
	/// </summary>
	public void ExtractDesignTags(DesignInfo designInfo, Dictionary<string, object>[] aTags){
		foreach (Dictionary<string, object> tag in aTags){
			int userID = -1;
			if (tag["user_id"] != null){
				userID = int.Parse((string)tag["user_id"]);
			}

			string sName = (string)tag["TagText"];
			bool exists = false;
			foreach (global::DataModel.DataModelTag existingTag in designInfo.tagDatas ){
				if (existingTag.text == sName && userID == existingTag.userID){
					exists = true;
					break;
				}                
			}
			if (!exists){
				global::DataModel.DataModelTag newTag = new global::DataModel.DataModelTag();
				newTag.text = sName;
				newTag.userID = userID;
				newTag.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
				designInfo.tagDatas.Add(newTag);
			}
		}
	}

	/// <summary>
	/// Like ExtractDesignTags, but the language comes from the tag itself, defaulting to en-GB, and
	/// existing matches have their language updated.
	/// </summary>
	public void ExtractMeshTags(DataModelMesh dataModelMesh, Dictionary<string, object>[] aTags) {
		foreach (Dictionary<string, object> tag in aTags) {
			int userID = -1;
			if (tag.ContainsKey("user_id") && tag["user_id"]!=null) {
				userID = int.Parse((string)tag["user_id"]);
			}
			string languageCode = "en-GB";
			if (tag.ContainsKey("language_code") && tag["language_code"] != null)
			{
				languageCode = (string)tag["language_code"];
			}

			string sName = (string)tag["TagText"];
			bool exists = false;
			foreach (global::DataModel.DataModelTag existingTag in dataModelMesh.tagDatas) {
				if (existingTag.text == sName && userID == existingTag.userID) {
					exists = true;
					existingTag.languageCode = languageCode;
					break;
				}
			}
			if (!exists) {
				global::DataModel.DataModelTag newTag = new global::DataModel.DataModelTag();
				newTag.text = sName;
				newTag.userID = userID;
				newTag.languageCode = languageCode;
				dataModelMesh.tagDatas.Add(newTag);
			}
		}
	}

	/// <summary>
	/// Decodes the meshes of the first group in meshesToConvert, sets drawer flags from the drawer
	/// lists, saves and registers each one, marks it complete and queues the group for Update to
	/// finish. Entries of other groups wait for a later call.
	/// </summary>
	private void ProcessMeshes() {
		string groupId = null;
		foreach (ConvertableDataModelMesh convertableMesh in meshesToConvert) {
			if (groupId == null) {
				groupId = convertableMesh.groupId;
			}
			if (convertableMesh.groupId != groupId) {
				continue;
			}
			byte[] encodedRawData = Convert.FromBase64String(convertableMesh.bufferString);
			convertableMesh.dataModelMesh.DoDeserializeBase(encodedRawData);
			if (convertableMesh.bMissingMeshesInDrawer) {
				if (meshInDrawerIDs.Contains(convertableMesh.dataModelMesh.uniqueID)) {
					convertableMesh.dataModelMesh.isInDrawer = true;
				}
				if (meshInToyDesignerDrawerIDs.Contains(convertableMesh.dataModelMesh.uniqueID)) {
					convertableMesh.dataModelMesh.isInToyDesignerDrawer = true;
				}
				if (meshInVoxelDrawerIDs.Contains(convertableMesh.dataModelMesh.uniqueID)) {
					convertableMesh.dataModelMesh.isInVoxelDrawer = true;
				}
			}
			convertableMesh.dataModelMesh.Save(true, true, forceAddToServer: false);
			// On low-memory devices, user meshes fetched for the drawer drop their base data after
			// saving.
			if (convertableMesh.dataModelMesh.meshType == DataModel.MeshType.User && convertableMesh.bMissingMeshesInDrawer && PerfManager.Instance.IsLowMemoryDevice()) {
				convertableMesh.dataModelMesh.ClearBaseData();
			}
			MeshManager.Instance.AddMeshData(convertableMesh.dataModelMesh);
			convertableMesh.complete = true;
		}
		meshGroupsReadyToProcess.Add(groupId);
	}


	/// <summary>
	/// Fills the shape explorer's top-design slots and related meshes for the selected mesh, pack
	/// or internal category.
	/// </summary>
	private void GetMeshTopDesignsAndRelatedReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {

			bool bIsForPack = false;
			// Replies targeting a mesh, pack or internal category that is no longer selected are
			// dropped.
			if (aData.ContainsKey("targetMeshId")) {
				string targetMeshId = (string)aData["targetMeshId"];
				if (targetMeshId != ShapeExplorer.Instance.SelectedMeshId) {
					return;
				}
			} else if (aData.ContainsKey("targetPackId")) {
				bIsForPack = true;
				int targetPackId = int.Parse((string)aData["targetPackId"]);
				if (targetPackId != ShapeExplorer.Instance.SelectedPackId) {
					return;
				}
			} else if (aData.ContainsKey("targetInternalCategory")){
				bIsForPack = true;
				string targetInternalCategory = (string)aData["targetInternalCategory"];
				if (targetInternalCategory != ShapeExplorer.Instance.SelectedPackCategory){
					return;
				}
			}


			int resultIndex = 0;
			if (aData.ContainsKey("topDesigns")) {
				Dictionary<string, object>[] topDesigns = (Dictionary<string, object>[])aData["topDesigns"];
				List<DesignInfo> designList = ParseDesigns(topDesigns);
				foreach (DesignInfo designInfo in designList) {
					ShapeExplorer.Instance.SetTopDesign(resultIndex, designInfo, bIsForPack);					
					resultIndex ++;
				}
			}
			// Slots past the results are cleared with null: three results and five slots clear
			// slots 3 and 4.
			if (resultIndex < ShapeExplorer.Instance.shapeInfoTopDesigns.Length){
				for (int i = resultIndex; i < ShapeExplorer.Instance.shapeInfoTopDesigns.Length; ++i){
					ShapeExplorer.Instance.SetTopDesign(i, null, bIsForPack);
				}
			}

			if (aData.ContainsKey("relatedMeshes")) {
				GetBasicMeshInfoReply(aData);
			} else {
				for (int i = 0; i < ShapeExplorer.Instance.onDragShapeRelatedMeshes.Length; ++i) {
					ShapeExplorer.Instance.onDragShapeRelatedMeshes[i].noResultObject.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Waits for local meshes to finish loading before merging the login mesh info.
	/// </summary>
	private IEnumerator GetMeshInfoOnLoginReply(Dictionary<string, object> aData) {
		while (MakerAssets.Instance.isLoadingLocalMeshes) {
			yield return null;
		}

		GetBasicMeshInfoReply(aData);
	}

	/// <summary>
	/// Each hero mesh is unlocked only if it appears in unlockedHeroMeshes. unlockedOn takes
	/// created_at, or the current UTC time when that is null. Metadata is saved only when the
	/// unlocked state changes.
	/// </summary>
	IEnumerator SetLockedStatusOfHeroMeshesCoroutine(Dictionary<string, object> aData) {
		while (MakerAssets.Instance.isLoadingLocalMeshes) {
			yield return null;
		}

		isWaitingForHeroMeshes = false;
		if (!isLoggedIn)
		{
			// The only was we can come here without a separate coroutine is if this was from a notification (main thread blocking call) and we're offline
			yield break;
		}

		Dictionary<string, object>[] ownedMeshes = (Dictionary<string, object>[])aData["unlockedHeroMeshes"];
		foreach (var item in MeshManager.Instance.Meshes.Values) {
			if ((int)item.meshType >= 100) { // Hero meshes are always >= 100
				bool unlocked = false;
				foreach (Dictionary<string, object> ownedMesh in ownedMeshes) {
					if ((string)ownedMesh["mesh_uid"] == item.uniqueID) {
						unlocked = true;
						item.unlockedOn = ownedMesh["created_at"] != null ? DateTime.Parse((string)ownedMesh["created_at"]) : DateTime.UtcNow;
						break;
					}
				}
				if (item.unlocked != unlocked) {
					item.unlocked = unlocked;
					item.SaveMetadata(false);
				}
			}
		}
		if (HeroEditor.Instance) {
			HeroEditor.Instance.ReselectSelectedSlot();
		}
	}

	/// <summary>
	/// Only successful replies start the coroutine, so isWaitingForHeroMeshes stays set after a
	/// failure.
	/// </summary>
	public void GetLockedStatusForHeroMeshesReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			StartCoroutine(SetLockedStatusOfHeroMeshesCoroutine(aData));
		}
	}

	/// <summary>
	/// Shared handler for mesh-info replies. It picks the mesh array by request type, merges each
	/// mesh into MeshManager and the drawer lists, then runs that request type's follow-up. On
	/// failure only the two category requests recover.
	/// </summary>
	private void GetBasicMeshInfoReply(Dictionary<string, object> aData) {
		string requestType = (string)aData["request_type"];
		if (requestType == "GetShapePacks") {
			ShapeExplorer.Instance.packsLoading = false;
		}
		if ((int)aData["result"] != 0) {
			Dictionary<string, object>[] meshes = null;
			Dictionary<string, object>[] shapePacks = null;

			List<string> heroMeshUids = new List<string>();

			// Category requests clear the matching drawer list, which is rebuilt from this reply.
			if (requestType == "GetMeshInfoForCategory") {
				Dictionary<string, object> meshList = (Dictionary<string, object>)aData["meshesFound"];
				meshes = (Dictionary<string, object>[])meshList["meshes"];
				meshInDrawerIDs.Clear();
            } else if (requestType == "GetMeshInfoForVoxelCategory") {
                Dictionary<string, object> meshList = (Dictionary<string, object>)aData["meshesFound"];
                meshes = (Dictionary<string, object>[])meshList["meshes"];
                meshInVoxelDrawerIDs.Clear();
			} else if (requestType == "GetMeshInfoForHeroCategory") {
                Dictionary<string, object> meshList = (Dictionary<string, object>)aData["meshesFound"];
                meshes = (Dictionary<string, object>[])meshList["meshes"];
            } else if (requestType == "GetShapePacks")
            {
                // Shape pack replies flatten every pack's meshes into one array.
                shapePacks = (Dictionary<string, object>[])aData["shapePacks"];
                List<Dictionary<string, object>> meshList = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> shapePack in shapePacks)
                {
                    Dictionary<string, object> mList = (Dictionary<string, object>)shapePack["meshes"];
                    var mshs = (Dictionary<string, object>[])mList["meshes"];
                    foreach (var mesh in mshs)
                    {
                        meshList.Add(mesh);
                    }
                }
                meshes = meshList.ToArray();
			} else if (requestType == "GetMeshTopDesignsAndRelated") {
				Dictionary<string, object> relatedMeshes = (Dictionary<string, object>)aData["relatedMeshes"];

				if (relatedMeshes.ContainsKey("meshes")) {
					meshes = (Dictionary<string, object>[])relatedMeshes["meshes"];
				} else {
					meshes = new Dictionary<string, object>[0];
				}
			} else if (requestType == "GetMeshInfoOnLogin") {
				// Login replies record the update time and rebuild both drawer lists.
				PlayerPrefs.SetString("LastMeshInfoUpdateForCurrentUser", DateTime.Now.ToString());
				meshInDrawerIDs.Clear();
				meshInVoxelDrawerIDs.Clear();
				if (aData.ContainsKey("meshes")) {
					meshes = (Dictionary<string, object>[])aData["meshes"];
				}
			} else if (aData.ContainsKey("meshes")) {
				meshes = (Dictionary<string, object>[])aData["meshes"];
			}

			if (meshes != null) {
				foreach (Dictionary<string, object> mesh in meshes) {
					string uniqueID = (string)mesh["MeshUID"];
					DateTime modificationDate = DateTime.Parse((string)mesh["ModificationDate"]);
					modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();

					// Unknown meshes are created and registered before their fields are filled, so
					// every mesh in the reply ends up in MeshManager.
					DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(uniqueID);
					if (dataModelMesh == null) {

						dataModelMesh = new DataModelMesh();
						dataModelMesh.uniqueID = uniqueID;
						MeshManager.Instance.AddMeshData(dataModelMesh);
					}
					dataModelMesh.meshName = (string)mesh["DisplayName"];
					if (mesh.ContainsKey("localised_name")) {
						dataModelMesh.localisedName = (string)mesh["localised_name"];
					} else {
						// Without a localised name, underscores become spaces: big_red_box becomes
						// big red box.
						dataModelMesh.localisedName = dataModelMesh.meshName.Replace('_', ' ');
					}
					if (mesh.ContainsKey("localised_description")) {
						dataModelMesh.localisedDescription = (string)mesh["localised_description"];
					} else {
						dataModelMesh.localisedDescription = (string)mesh["description"];
					}
					dataModelMesh.meshType = (DataModel.MeshType)(mesh.ContainsKey("type") ? int.Parse((string)mesh["type"]) : 0);
					dataModelMesh.pictureUrl = mesh.ContainsKey("picture_url") ? (string)mesh["picture_url"] : string.Empty;
					dataModelMesh.largePictureUrl = mesh.ContainsKey("large_picture_url") ? (string)mesh["large_picture_url"] : string.Empty;
					dataModelMesh.languageCode = mesh.ContainsKey("language_code") ? (string)mesh["language_code"] : string.Empty;
					dataModelMesh.ownerID = int.Parse((string)mesh["OwnerUID"]);
					dataModelMesh.isOnServer = true;
					dataModelMesh.isPublic = ((string)mesh["IsPublic"] == "t");
					dataModelMesh.useCount = int.Parse((string)mesh["UseCount"]);
					dataModelMesh.modificationDate = modificationDate;
					dataModelMesh.source_link = (string)mesh["source_link"];
					dataModelMesh.unlocked = mesh.ContainsKey("unlocked") && ((string)mesh["unlocked"] == "t");
					if (mesh.ContainsKey("unlocked_on") && mesh["unlocked_on"] != null) {
						dataModelMesh.unlockedOn = DateTime.Parse((string)mesh["unlocked_on"]);
					}	
					dataModelMesh.cost = int.Parse((string)mesh["cost"]);
					if (mesh.ContainsKey("category")) {
						dataModelMesh.category = (string)mesh["category"];
					}
					if (requestType == "GetMeshForLuckyDip") {
						if (aData.ContainsKey("rarity")) {
							dataModelMesh.rarity = (string) aData["rarity"];
						}
					} else {
						if (mesh.ContainsKey("rarity")) {
							dataModelMesh.rarity = (string) mesh["rarity"];
						}
					}

					// Tags are rebuilt from scratch: popular tags first, then the user's own
					// merged in.
					dataModelMesh.tagDatas.Clear();
					if (mesh.ContainsKey("PopularTags")) {
						Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["PopularTags"];
						ExtractMeshTags(dataModelMesh, aTags);
					}
					if (mesh.ContainsKey("MyTags")) {
						Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["MyTags"];
						ExtractMeshTags(dataModelMesh, aTags);
					}


					dataModelMesh.ownerName = dataModelMesh.ownerID == -1 || !mesh.ContainsKey("OwnerName") ? string.Empty : (string)mesh["OwnerName"];
					if (dataModelMesh.ownerName == null) {
						dataModelMesh.ownerName = string.Empty;
					}

					// Voxel meshes join the voxel drawer, and User or Text meshes the shaper
					// drawer; on login only those in the current category qualify. Hero meshes get
					// only their drawer ID and join heroMeshUids. A blank or missing drawer ID
					// becomes 0.
					if ((requestType != "GetMeshInfoOnLogin" || dataModelMesh.category == UserSettings.Instance.currentCategoryVoxel)
						&& dataModelMesh.meshType == global::DataModel.MeshType.Voxel) {
						if (!meshInVoxelDrawerIDs.Contains(uniqueID)) {
							meshInVoxelDrawerIDs.Add(uniqueID);
						}
						dataModelMesh.isInVoxelDrawer = true;
						string drawerID = mesh.ContainsKey("vmd_id") ? (string)mesh["vmd_id"] : string.Empty;
						if (drawerID != null && drawerID != string.Empty) {
							dataModelMesh.drawerID = int.Parse((string)mesh["vmd_id"]);
						} else {
							dataModelMesh.drawerID = 0;
						}
					} else if ((requestType != "GetMeshInfoOnLogin" || dataModelMesh.category == UserSettings.Instance.currentCategory)
						&& (dataModelMesh.meshType == global::DataModel.MeshType.User || dataModelMesh.meshType == global::DataModel.MeshType.Text)) {
						dataModelMesh.isInDrawer = true;
						string drawerID = mesh.ContainsKey("md_id") ? (string)mesh["md_id"] : string.Empty;
						if (drawerID != null && drawerID != string.Empty) {
							dataModelMesh.drawerID = int.Parse((string)mesh["md_id"]);
						} else {
							dataModelMesh.drawerID = 0;
						}
						if (!meshInDrawerIDs.Contains(uniqueID)) {
							meshInDrawerIDs.Add(uniqueID);
						}
					} else if (dataModelMesh.meshType.ToString().Contains("Hero")) {
						string drawerID = mesh.ContainsKey("hmd_id") ? (string)mesh["hmd_id"] : string.Empty;
						if (drawerID != null && drawerID != string.Empty) {
							dataModelMesh.drawerID = int.Parse((string)mesh["hmd_id"]);
						} else {
							dataModelMesh.drawerID = 0;
						}
						if (!heroMeshUids.Contains(uniqueID)) {
							heroMeshUids.Add(uniqueID);
						}
					}

					if (meshInToyDesignerDrawerIDs.Contains(uniqueID))
					{
						dataModelMesh.isInToyDesignerDrawer = true;
					}


					dataModelMesh.SaveMetadata(false);

					// Lucky dip meshes are unlocked locally, then shown as a challenge reward if
					// one is awaited and its panel is open, otherwise awarded in the shape
					// explorer. noUnlocksLeft sets the out-of-unlocks flag for the mesh's type.
					if (requestType == "GetMeshForLuckyDip") {
						if (!dataModelMesh.unlocked) {
							dataModelMesh.unlocked = true;
							DateTime modificationDate2 = DateTime.UtcNow;
							dataModelMesh.modificationDate = DateTime.SpecifyKind(modificationDate2, DateTimeKind.Utc).ToLocalTime();
							dataModelMesh.SaveMetadata(false);
						}
						if (ChallengeManager.Instance.awaitingMeshReward) {
							if (CompleteStepsHandler.Instance.standardRewardPanel.activeSelf) {
								ChallengeManager.Instance.RewardResponseReceived();
								ChallengeManager.Instance.ShowMeshReward(dataModelMesh);
							}
						} else {
							ShapeExplorer.Instance.AwardLuckyDip(dataModelMesh);
						}
						if (aData.ContainsKey("noUnlocksLeft")) {
							ShapeExplorer.Instance.outOfOrderSign.SetActive(true);
							if (ShapeExplorer.Instance.VisibleRightPanel == "luckyDip") {
								ShapeExplorer.Instance.SwingSign();
							}
							if (dataModelMesh.meshType == global::DataModel.MeshType.Voxel) {
								ShapeExplorer.Instance.userHasNoBlockerUnlocksLeft = true;
							} else if (dataModelMesh.meshType.ToString().Contains("Hero")) {
								ShapeExplorer.Instance.userHasNoHeroUnlocksLeft = true;
							} else {
								ShapeExplorer.Instance.userHasNoShaperUnlocksLeft = true;
							}
						}
					} else if (MeshImporter.Instance.IsWaitingOnMesh(uniqueID)) {
						MeshImporter.Instance.CurrentMesh = dataModelMesh;
						MeshImporter.Instance.ShowMeshMetaData();
					}
				}
			}

			// On login the drawer lists are ordered by ComparerMeshOrder, the current shaper and
			// voxel categories are rebuilt from local meshes in them, and the explorer and drawers
			// are refreshed.
			if (requestType == "GetMeshInfoOnLogin") {
				if (!isLoggedIn)
				{
					// The only was we can come here without a separate coroutine is if this was from a notification (main thread blocking call) and we're offline
					return;
				}

				ComparerMeshOrder comparer = new ComparerMeshOrder();
				meshInDrawerIDs.Sort(comparer);
				meshInVoxelDrawerIDs.Sort(comparer);

				string categoryName = UserSettings.Instance.currentCategory;
				if (meshInCategoriesIds.ContainsKey(categoryName)) {
					meshInCategoriesIds.Remove(categoryName);
				}
				meshInCategoriesIds.Add(categoryName, new List<string>());

				string categoryNameVoxel = UserSettings.Instance.currentCategoryVoxel;
				if (meshInVoxelCategoriesIds.ContainsKey(categoryNameVoxel)) {
					meshInVoxelCategoriesIds.Remove(categoryNameVoxel);
				}
				meshInVoxelCategoriesIds.Add(categoryNameVoxel, new List<string>());

				List<DataModelMesh> allMeshesInCurrentCategory = new List<DataModelMesh>();
				List<DataModelMesh> allVoxelsInCurrentCategory = new List<DataModelMesh>();
				foreach (var item in MeshManager.Instance.Meshes) {
					DataModelMesh dataModelMesh = item.Value;
					if (dataModelMesh.category == categoryName && 
						(dataModelMesh.meshType == DataModel.MeshType.User || dataModelMesh.meshType == global::DataModel.MeshType.Text)) {
						if (allMeshesInCurrentCategory.Contains(dataModelMesh) == false) {
							allMeshesInCurrentCategory.Add(dataModelMesh);
						}
					} else if (dataModelMesh.category == categoryNameVoxel && dataModelMesh.meshType == global::DataModel.MeshType.Voxel) {
						if (allVoxelsInCurrentCategory.Contains(dataModelMesh) == false) {
							allVoxelsInCurrentCategory.Add(dataModelMesh);
						}
					}
				}

				meshInCategoriesIds[categoryName].AddRange(MakerAssets.Instance.GetLocalMeshListForCategory(allMeshesInCurrentCategory, true));
				meshInVoxelCategoriesIds[categoryNameVoxel].AddRange(MakerAssets.Instance.GetLocalMeshListForCategory(allVoxelsInCurrentCategory, true));
				
				ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Shaper, categoryName);
				ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, categoryNameVoxel);

				if (isWaitingForMeshes) {
					isWaitingForMeshes = false;
				}
				if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && !PopulateAssets.Instance.hasPopulatedDrawers) {
					StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, refreshScrollbar: true));
				}

				// The server's hash of owned meshes goes to MeshManager, which decides whether a
				// sync is needed.
				if (aData.ContainsKey("OwnedMeshesHash")) {
					string serverSideMeshHash = (string) aData["OwnedMeshesHash"];
					MeshManager.Instance.CheckMeshSyncRequired(serverSideMeshHash);
				}
			} else if (requestType == "GetMeshInfoForCategory") {
				string sCategory = (string)aData["category"];

				if (meshInCategoriesIds.ContainsKey(sCategory)) {
					meshInCategoriesIds.Remove(sCategory);
				}

				// The category stores a copy, so later clears of meshInDrawerIDs leave it intact.
				meshInCategoriesIds.Add(sCategory, new List<string>(meshInDrawerIDs));
				ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Shaper, sCategory);

				bool isShapeExplorer = aData.ContainsKey("shapeExplorer");
				if (UserSettings.Instance.currentCategory == sCategory) {
					StartCoroutine(PopulateAssets.Instance.PopulateShapes(isShapeExplorer, EnuDesignType.Shaper, refreshScrollbar: true));
				}
			} else if (requestType == "GetMeshInfoForVoxelCategory") {
				string categoryNameVoxel = (string)aData["category"];

				if (meshInVoxelCategoriesIds.ContainsKey(categoryNameVoxel)) {
					meshInVoxelCategoriesIds.Remove(categoryNameVoxel);
				}

				meshInVoxelCategoriesIds.Add(categoryNameVoxel, new List<string>(meshInVoxelDrawerIDs));
				ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, categoryNameVoxel);

				bool isShapeExplorer = aData.ContainsKey("shapeExplorer");
				if (UserSettings.Instance.currentCategoryVoxel == categoryNameVoxel) {
					StartCoroutine(PopulateAssets.Instance.PopulateShapes(isShapeExplorer, EnuDesignType.Voxel, refreshScrollbar: true));
				}
			} else if (requestType == "GetMeshInfoForHeroCategory") {
                string sCategory = (string)aData["category"];

                if (meshInHeroCategoriesIds.ContainsKey(sCategory))
                {
                    meshInHeroCategoriesIds.Remove(sCategory);
                }

                meshInHeroCategoriesIds.Add(sCategory, new List<string>(heroMeshUids));
                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Hero, sCategory);
            } else if (requestType == "GetShapePacks") {
				ShapeExplorer.Instance.GenerateShapePacks(ShapeExplorer.Instance._selectedSortButton);
			} else if (requestType == "GetMeshTopDesignsAndRelated") {
				// Related mesh slots are filled in order, and slots past the results show their
				// no-result object.
				for (int i = 0; i < ShapeExplorer.Instance.onDragShapeRelatedMeshes.Length; ++i) {
					OnDragShape relatedMesh = ShapeExplorer.Instance.onDragShapeRelatedMeshes[i];
					if (i < meshes.Length) {
						string uid = (string)meshes[i]["MeshUID"];
						DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);

						UITexture texture = relatedMesh.iconTexture;
						if (mesh.meshType == DataModel.MeshType.Gear) {
							if (mesh.meshName.Contains("involute")) {
								texture.mainTexture = PopulateAssets.Instance.involuteGearIcon;
							} else if (mesh.meshName.Contains("custom")) {
								texture.mainTexture = PopulateAssets.Instance.customGearIcon;
							}
						} else {
							mesh.onTextureChangedE += new DataModelMesh.TextureChangeHandler(relatedMesh.OnTextureChanged);
							texture.mainTexture = mesh.GetTexture();

							// A missing icon is fetched once. URLs not ending in .jpg have it
							// appended, so img becomes img.jpg.
							if (texture.mainTexture == null && !string.IsNullOrEmpty(mesh.pictureUrl) && !mesh.isTextureRequestRunning) {
								mesh.isTextureRequestRunning = true;
								if (!mesh.pictureUrl.EndsWith(".jpg")){ // Older stored results
									mesh.pictureUrl += ".jpg";
								}
								StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(mesh.pictureUrl, mesh.uniqueID, texture));
							}
						}

						relatedMesh.inShapeExplorer = true;
						relatedMesh.SetMeshInfo(MeshManager.Instance.GetMeshData(uid));
						relatedMesh.noResultObject.SetActive(false);
					} else {
						relatedMesh.noResultObject.SetActive(true);
					}
				}
			}
		} else if (requestType == "GetMeshInfoForCategory") {
			string sCategory = UserSettings.Instance.currentCategory;
			if (aData.ContainsKey("category")) {
				sCategory = (string)aData["category"];
			}

			if (sCategory == UserSettings.Instance.currentCategory){
				if (SocialManager.Instance.m_bIsConnectedToInternet) {
					SocialManager.Instance.GetMeshInfoForCategory(sCategory, false, Instance.gameObject);
					PopulateAssets.Instance.ClearShapes();
					ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(true);
				} else {
					PopulateAssets.Instance.ClearShapes();
					ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(false);
					StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, refreshScrollbar: true));
				}
			}
		} else if (requestType == "GetMeshInfoForVoxelCategory") {
			string categoryNameVoxel = UserSettings.Instance.currentCategoryVoxel;
			if (aData.ContainsKey("category")) {
				categoryNameVoxel = (string)aData["category"];
			}

			// A failed _mine request keeps an empty list and shows no results instead of
			// re-requesting.
			if (categoryNameVoxel == "_mine") {
				if (!meshInVoxelCategoriesIds.ContainsKey(categoryNameVoxel)) {
					meshInVoxelCategoriesIds.Add(categoryNameVoxel, new List<string>());
				}
				if (aData.ContainsKey("shapeExplorer")) {
					ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, categoryNameVoxel);
				} else if (UserSettings.Instance.currentCategoryVoxel == categoryNameVoxel && VoxelPanelManager.Instance != null) {
					VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
					VoxelPanelManager.Instance.noResultsObject.SetActive(true);
				}
			} else if (categoryNameVoxel == UserSettings.Instance.currentCategoryVoxel) {
				if (SocialManager.Instance.m_bIsConnectedToInternet) {
					SocialManager.Instance.GetMeshInfoForCategory(categoryNameVoxel, false, Instance.gameObject);
					PopulateAssets.Instance.ClearShapes(false, true);
					VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(true);
				} else {
					PopulateAssets.Instance.ClearShapes();
					VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
					StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, refreshScrollbar: true));
				}
			}
		}

	}

	/// <summary>
	/// The title is applied only if the UI is still in the requested language.
	/// </summary>
	private void GetUserLevelTitleReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			string languageCode = (string)aData["languageCode"];
			if (languageCode == LanguageManager.Instance.CurrentlyLoadedCulture.languageCode) {
				UserSettings.Instance.profileSettingsLevelNameLabel.text = (string)aData["title"];                
            }
        }
	}
		
	/// <summary>
	/// Replaces the initial hero mesh list on success. The temp hero is reset and the flag cleared
	/// even after a failure.
	/// </summary>
	private void GetInitialHeroMeshUidsReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			MeshManager.Instance.initialHeroMeshUids.Clear();
			Dictionary<string, object>[] uidsData = (Dictionary<string, object>[])aData["uids"];
			foreach (var uidData in uidsData) {
				MeshManager.Instance.initialHeroMeshUids.Add((string)uidData["uid"]);
			}
		}
		if (LoginManager.Instance.EditingTempHero) {
			HeroEditor.Instance.ResetUnlockedShapesToInitial();
		}
		isFetchingInitialHeroMeshUids = false;
	}
		
	private void AddTeacherEmailReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			if (ChallengeManager.Instance.checkpointTeacherEmail.activeSelf) {
				ChallengeManager.Instance.TeacherEmailReceived(aData.ContainsKey("teacherExists"));
			}
		}
	}
		
	/// <summary>
	/// startSync is true only for the string 1. A failure that names a suggested teacher username
	/// takes the teacher path instead.
	/// </summary>
	private void TestOfflineCredentialsReply(Dictionary<string, object> aData) {
		bool startSync = aData.ContainsKey("startSync") && int.Parse((string)aData["startSync"]) == 1;
		if ((int)aData["result"] != 0) {
			PopupManager.Instance.currentSyncUserPopup.TestOfflineCredentialsReply(true, startSync);			
		} else if (aData.ContainsKey("suggested_teacher_username")) {
			string suggestedTeacherUsername = (string)aData["suggested_teacher_username"];
			string teacherEmail = (string)aData["teacherEmail"];
			PopupManager.Instance.currentSyncUserPopup.TeacherWithNoUserAccount(suggestedTeacherUsername, teacherEmail);			
		} else {
			PopupManager.Instance.currentSyncUserPopup.TestOfflineCredentialsReply(false, startSync);			
		}
	}

	/// <summary>
	/// Marked as checked before the result test, so a failed reply also ends further checks from
	/// OnConnectionGained.
	/// </summary>
	private void CheckTeacherPinReply(Dictionary<string, object> aData) {
		SocialManager.Instance.teacherPinChecked = true;

		if ((int)aData["result"] != 0) {
			SocialManager.Instance.UpdateTeacherPinIfNewer((string) aData["teacher_pin"], (string) aData["teacher_pin_set_at"]);			
		}
	}

	/// <summary>
	/// Meshes the server lacks are loaded from disk if needed and saved again with
	/// forceAddToServer; meshes whose data still won't load are skipped.
	/// </summary>
	private void GetMeshesToSyncReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			if (aData.ContainsKey("MissingMeshesOnServer")) {
				string[] missingMeshesOnServer = (string[])aData["MissingMeshesOnServer"];
				foreach (string meshUID in missingMeshesOnServer) {
					DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUID);
					if (!mesh.isBaseDataLoaded) {
						mesh.GetBaseData(true);
					}
					if (mesh.isBaseDataLoaded) {
						mesh.Save(false, false, false, forceAddToServer: true);
					}
				}
			}
        }
	}

	/// <summary>
	/// In Maker3D waits for the start scene references. On success stores metadata for each missing
	/// mesh, registers the receiver under a new group ID, and requests the mesh files or finishes
	/// the pending design load. On failure the image maker skips the design; otherwise it loads
	/// with local meshes.
	/// </summary>
	IEnumerator GetMissingMeshesReply(Dictionary<string, object> aData){
		while (SocialManager.Instance.application == EnuApplication.Maker3D && ReferenceManagerStart.Instance == null)
		{
			// The only path here that we're not guaranteed ReferenceManagerStart is notifications
			yield return null;
		}
		
		if ((int)aData["result"] != 0) {
			string globalUID = (string)aData["DesignUID"];
			bool bIsGlobalTool = (globalUID == string.Empty);
			bool bTemporaryHero = false;
			moreMissingMeshes = aData.ContainsKey("not_all");

			string groupId = SocialManager.Instance.GenerateGUID(); //make sure we group together receivers after getting missing mesh count in global drawer

			GameObject receiver = aData["receiver"] as GameObject;
			receiversByGroupId.Add(groupId, receiver);

			Dictionary<string, object>[] meshes;
			if (aData.ContainsKey("meshes")) {
				meshes = (Dictionary<string, object>[])aData["meshes"];
			} else {
				meshes = new Dictionary<string, object>[0];
			}

			// Metadata for each missing mesh is stored and registered now; its data is fetched
			// below with GetFile.
			foreach (Dictionary<string, object> mesh in meshes) {
				string uniqueId = (string)mesh["MeshUID"];
				string url = (string)mesh["data_url"];
				DateTime modificationDate = DateTime.Parse((string)mesh["ModificationDate"]);
				modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();

				DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(uniqueId);
				if (dataModelMesh == null) {
					dataModelMesh = new DataModelMesh();
				}
				dataModelMesh.uniqueID = uniqueId;
				dataModelMesh.meshName = (string)mesh["DisplayName"];
				if (mesh.ContainsKey("localised_name")) {
					dataModelMesh.localisedName = (string)mesh["localised_name"];
				} else {
					dataModelMesh.localisedName = dataModelMesh.meshName.Replace('_', ' ');
				}
				if (mesh.ContainsKey("localised_description")) {
					dataModelMesh.localisedDescription = (string)mesh["localised_description"];
				} else {
					dataModelMesh.localisedDescription = (string)mesh["description"];
				}
				dataModelMesh.meshType = (DataModel.MeshType)(mesh.ContainsKey("type") ? int.Parse((string)mesh["type"]) : 0);
				dataModelMesh.pictureUrl = mesh.ContainsKey("picture_url") ? (string)mesh["picture_url"] : string.Empty;
				dataModelMesh.largePictureUrl = mesh.ContainsKey("large_picture_url") ? (string)mesh["large_picture_url"] : string.Empty;
				dataModelMesh.languageCode = mesh.ContainsKey("language_code") ? (string)mesh["language_code"] : string.Empty;
				dataModelMesh.ownerID = int.Parse((string)mesh["OwnerUID"]);
				dataModelMesh.isOnServer = true;
				dataModelMesh.isPublic = ((string)mesh["IsPublic"] == "t");
				dataModelMesh.useCount = int.Parse((string)mesh["UseCount"]);
				dataModelMesh.modificationDate = modificationDate;
				dataModelMesh.source_link = (string)mesh["source_link"];

				dataModelMesh.SaveMetadata(false);
				MeshManager.Instance.AddMeshData(dataModelMesh);
				dataModelMesh.ownerName = dataModelMesh.ownerID == -1 || !mesh.ContainsKey("OwnerName") ? string.Empty : (string)mesh["OwnerName"];
				if (dataModelMesh.ownerName == null) {
					dataModelMesh.ownerName = string.Empty;
				}
			}

			if (bTemporaryHero) {
				Thread meshProcessingThread = new Thread(ProcessMeshes);
				meshProcessingThread.Start();
			} else {
				// For a design load reporting missingMeshes, the design is copied into the edit
				// canvas first and the editor's UID is used for the check below.
				if (!bIsGlobalTool && aData.ContainsKey("missingMeshes") && !SocialManager.Instance.isImageMaker) {
					ShapeManager.Instance.CopyDesignIntoEditCanvasSaveInfo();
					globalUID = ShapeManager.Instance.GetDesign().globalUID;
				}

				// Only the design the editor waits on is handled. Each mesh file is requested with
				// gettingMeshesForDesign set, or with none missing the load finishes at once.
				if (ShapeManager.Instance != null &&
				    ShapeManager.Instance.bIsWaitingForMissingMeshes &&
				    ShapeManager.Instance.GetDesign() != null &&
				    ShapeManager.Instance.GetDesign().globalUID == globalUID){
					DesignManager.Instance.HideLoadingIndicator();
					ShapeManager.Instance.HideLoadingIndicator();
					SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();

					if (meshes.Count() > 0) {
						foreach (Dictionary<string, object> mesh in meshes) {
							string uniqueId = (string)mesh["MeshUID"];
							string url = (string)mesh["data_url"];
							DesignManager.Instance.gettingMeshesForDesign = true;
							SocialManager.Instance.GetFile(
									uniqueId,
									url,
									string.Empty,
									false,
									true,
									false,
									false,
									false
								);
						}
					}else if (SocialManager.Instance.isImageMaker) {
						ProductCreator.Instance.FinishLoadingDesign();
					} else {
						if (ShapeManager.Instance.bWaitingToGoToEditor) {
							DesignManager.Instance.FinishLoadingDesign();
						}
					}
					ShapeManager.Instance.bIsWaitingForMissingMeshes = false;
					ShapeManager.Instance.missingMeshes.Clear();
				}
			}
		} else if (SocialManager.Instance.isImageMaker){
			ProductCreator.Instance.SkipCurrentDesign("GetMissingMeshes", aData.ContainsKey("msg") ? (string)aData["msg"] : "unknown");
		}else{
			//With the new cleanup system, we can attempt to copy the design in anyway,
			// with any meshes we have in our local shape library.
			ShapeManager.Instance.CopyDesignIntoEditCanvasSaveInfo();

			DesignManager.Instance.HideLoadingIndicator();
			ShapeManager.Instance.HideLoadingIndicator();
			SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();

			if (SocialManager.Instance.isImageMaker) {
				ProductCreator.Instance.FinishLoadingDesign();
			} else {
				DesignManager.Instance.FinishLoadingDesign();
			}
		}
	}

	/// <summary>
	/// Handles a shape explorer search reply and is ignored unless a search is pending. A reply
	/// whose searchTerms differ from the pending search, or that arrives while the cards panel is
	/// hidden, is dropped.
	/// </summary>
	void GetMatchingMeshesReply(Dictionary<string, object> aData) {
		if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.awaitingSearch != string.Empty) {
			List<DataModelMesh> aMatchingMeshes = new List<DataModelMesh>();
			int findCount = 0;

			if ((int)aData["result"] != 0) {
				if (aData.ContainsKey("searchTerms")) {
					string searchTerms = (string)aData["searchTerms"];
					if (ShapeExplorer.Instance.awaitingSearch != searchTerms ||
					     !ShapeExplorer.Instance.cardsPanel.activeInHierarchy) {
						return;
					}
				}
				Dictionary<string, object>[] meshes = (Dictionary<string, object>[])aData["meshes"];
				findCount = meshes.Length;
				foreach (Dictionary<string, object> mesh in meshes) {
					string uniqueId = (string)mesh["MeshUID"];
					DateTime modificationDate = DateTime.Parse((string)mesh["ModificationDate"]);
					modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();

					DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(uniqueId);
					if (dataModelMesh == null) {
						dataModelMesh = new DataModelMesh();
						dataModelMesh.uniqueID = uniqueId;
						dataModelMesh.meshName = (string)mesh["DisplayName"];
						if (mesh.ContainsKey("localisedName")) {
							dataModelMesh.localisedName = (string)mesh["localisedName"];
						} else {
							dataModelMesh.localisedName = dataModelMesh.meshName.Replace('_', ' ');
						}
						dataModelMesh.meshType = (DataModel.MeshType)(mesh.ContainsKey("type") ? int.Parse((string)mesh["type"]) : 0);
						dataModelMesh.pictureUrl = mesh.ContainsKey("picture_url") ? (string)mesh["picture_url"] : string.Empty;
						dataModelMesh.largePictureUrl = mesh.ContainsKey("large_picture_url") ? (string)mesh["large_picture_url"] : string.Empty;
						dataModelMesh.languageCode = mesh.ContainsKey("language_code") ? (string)mesh["language_code"] : string.Empty;
						dataModelMesh.ownerID = int.Parse((string)mesh["OwnerUID"]);
						dataModelMesh.isOnServer = true;
						dataModelMesh.isPublic = ((string)mesh["IsPublic"] == "t");
						dataModelMesh.useCount = int.Parse((string)mesh["UseCount"]);
						dataModelMesh.modificationDate = modificationDate;
						dataModelMesh.source_link = (string)mesh["source_link"];
						dataModelMesh.cost = int.Parse((string)mesh["cost"]);
						dataModelMesh.localisedDescription = (string)mesh["description"];
						dataModelMesh.unlocked = (string)mesh["unlocked"] == "t";
						dataModelMesh.category = (string)mesh["category"];
						if (mesh.ContainsKey("PopularTags")) {
							Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["PopularTags"];
							ExtractMeshTags(dataModelMesh, aTags);
						}
						if (mesh.ContainsKey("MyTags")) {
							Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["MyTags"];
							ExtractMeshTags(dataModelMesh, aTags);
						}
						MeshManager.Instance.AddMeshData(dataModelMesh);
					} else {
						// store these fields in the dictionary even if the local copy is more up to date, because the local copy isn't saved
						// with these
						if (mesh.ContainsKey("PopularTags")) {
							Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["PopularTags"];
							ExtractMeshTags(dataModelMesh, aTags);
						}
						if (mesh.ContainsKey("MyTags")) {
							Dictionary<string, object>[] aTags = (Dictionary<string, object>[])mesh["MyTags"];
							ExtractMeshTags(dataModelMesh, aTags);
						}
						dataModelMesh.category = (string)mesh["category"];
						dataModelMesh.unlocked = (string)mesh["unlocked"] == "t";

						bool metaDataChanged = false;

						// isPublic - because the user may have since set this from false to true, we want to 
						// make sure the cloud meshes are the most recent write data when the user searches for this mesh, then uses
						// it in a design
						if (!dataModelMesh.isPublic && (string)mesh["IsPublic"] == "t") {
							dataModelMesh.isPublic = true;
							metaDataChanged = true;
						}
						// use count - really up to the server to determine which is higher
						int newUseCount = int.Parse((string)mesh["UseCount"]);
						if (dataModelMesh.useCount != newUseCount) {
							dataModelMesh.useCount = newUseCount;
							metaDataChanged = true;
						}
						// name - the server copy is the most likely to be recent, but as with isPublic, we want to make sure
						// the cloud meshes are the most recent write data when the user searches for this mesh
						//1ms tolerance
						if (Math.Abs((dataModelMesh.modificationDate - modificationDate).Ticks) >= TimeSpan.TicksPerMillisecond) {
							string newName = (string)mesh["DisplayName"];
							if (newName != dataModelMesh.meshName) {
								dataModelMesh.meshName = newName;
								if (mesh.ContainsKey("localisedName")) {
									dataModelMesh.localisedName = (string)mesh["localisedName"];
								} else {
									dataModelMesh.localisedName = dataModelMesh.meshName.Replace('_', ' ');
								}
								dataModelMesh.languageCode = mesh.ContainsKey("language_code") ? (string)mesh["language_code"] : string.Empty;
								metaDataChanged = true;
							}
						}
						if (metaDataChanged) {
							dataModelMesh.SaveMetadata(false);
						}
					}

					dataModelMesh.ownerName = dataModelMesh.ownerID == -1 || !mesh.ContainsKey("OwnerName") ? string.Empty : (string)mesh["OwnerName"];
					if (dataModelMesh.ownerName == null) {
						dataModelMesh.ownerName = string.Empty;
					}

					aMatchingMeshes.Add(dataModelMesh);
				}
			}

			// Results are sent even when empty or after a failed reply, so the explorer gets an
			// answer unless the reply was for another search.
			ShapeExplorer.Instance.SearchResultsReceived(aMatchingMeshes); 
		}
	}

	void GetMeshTagsReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string mesh_id = (string) aData["mesh_id"];

			DataModelMesh mesh = MeshManager.Instance.GetMeshData(mesh_id);
			if (mesh != null) {
				Dictionary<string, object>[] aTags = (Dictionary<string, object>[])aData["MeshTags"];
				ExtractMeshTags(mesh, aTags);
			}
		}
	}

	/// <summary>
	/// The comma-separated MeshIDs are removed from the share queue; IDs the server didn't confirm
	/// stay for the next MakeShapeElementsPublic.
	/// </summary>
	void MakeMeshesPublicReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string[] meshIDs = (aData["MeshIDs"] as string).Split(',');
			foreach (string meshID in meshIDs) {
				meshesToShare.Remove(meshID);
			}
		}
	}

	/// <summary>
	/// Builds a one-mesh design for the product creator. ProductCreator.meshTypeForTest chooses
	/// hero, voxel or shaper handling.
	/// </summary>
	public void GetTestMeshIdReply(Dictionary<string, object> aData){
		if ((int)aData["result"] != 0) {
			string uniqueID = (string)aData["MeshUID"];
			DesignInfo designInfoModel = new DesignInfo();
			designInfoModel.globalUID = uniqueID;
			DataModelMesh meshDataModel = new DataModelMesh();
			meshDataModel.uniqueID = uniqueID;
			meshDataModel.meshName = (string)aData["MeshName"];
			meshDataModel.meshType = (global::DataModel.MeshType)global::ProductCreator.meshTypeForTest;
			// Types below 100 carry mesh data to decode. 100 and above build a hero design whose
			// only part is this mesh.
			if (global::ProductCreator.meshTypeForTest < 100) {
				string rawData = (string)aData["encode"];
				byte[] encodedRawData = Convert.FromBase64String(rawData);
				meshDataModel.DoDeserializeBase(encodedRawData);
			}
			if (aData.ContainsKey("localisedName")) {
				meshDataModel.localisedName = (string)aData["localisedName"];
			} else {
				meshDataModel.localisedName = meshDataModel.meshName.Replace('_', ' ');
			}
			meshDataModel.largePictureUrl = (string)aData["LargePictureUrl"];
			MeshManager.Instance.AddMeshData(meshDataModel);
			if (global::ProductCreator.meshTypeForTest >= 100) {
				designInfoModel.designType = EnuDesignType.Hero;
				designInfoModel.heroData = new DataModel.DataModelHero();
				designInfoModel.heroData.skinColor = DataModelShape.Color32ToSerializableColor(Color.white);
				designInfoModel.heroData.hairColor = DataModelShape.Color32ToSerializableColor(HeroEditor.Instance.hairColours[0]);
				designInfoModel.heroData.parts = new List<DataModel.DataHeroPartSetup>();
				DataModel.DataHeroPartSetup item = new DataModel.DataHeroPartSetup();
				item.meshUID = uniqueID;
				designInfoModel.heroData.parts.Add(item);
				ProductCreator.Instance.LoadDesign(designInfoModel.GetAnimationLength(), designInfoModel);
			} else if (global::ProductCreator.meshTypeForTest != 3) {
				designInfoModel.designType = EnuDesignType.Shaper;
				// The z scale is stretched to 10 only when mesh rendering is on, the type is 0 and
				// the product type is neither BabylonMesh kind.
				Vector3 initialScale = global::ProductCreator.meshRendering && global::ProductCreator.meshTypeForTest == 0 
					&& SocialManager.Instance.productCreatorType != EnuProductType.BabylonMesh
					&& SocialManager.Instance.productCreatorType != EnuProductType.BabylonMeshFromDesign
					? new Vector3(1.0f, 1.0f, 10.0f) : Vector3.one;

				DataModelShape shape = DataModelShape.CreateShape(uniqueID, string.Empty, Vector3.zero, initialScale * meshDataModel.initialScale);
				shape.SetColor(new Color(182f / 255f, 182f / 255f, 182f / 255f, 1f), "_Color", 0f);
				designInfoModel.shapeList.Add(shape);
				// The second copy is 1.08 times larger, so initialScale 2 gives 2.16. The third is
				// that same size, offset by 0.5 on x and -1 on y.
				DataModelShape shape2 = DataModelShape.CreateShape(uniqueID, string.Empty, Vector3.zero, initialScale * meshDataModel.initialScale * 1.08f);
				shape2.SetColor(new Color(191f / 255f, 242f / 255f, 1f, 1f), "_Color", 0f);
				designInfoModel.shapeList.Add(shape2);
				DataModelShape shape3 = DataModelShape.CreateShape(uniqueID, string.Empty, new Vector3(0.5f, -1f, 0), initialScale * meshDataModel.initialScale * 1.08f);
				shape3.SetColor(new Color(0, 0, 0, 100f / 255f), "_Color", 0f);
				designInfoModel.shapeList.Add(shape3);
				DesignManager.Instance.ConfigureEditor(designInfoModel.designType, designInfoModel.authorID == SocialManager.Instance.m_nUserID);
				ProductCreator.Instance.LoadDesign(designInfoModel.GetAnimationLength(), designInfoModel);				
			} else {
                designInfoModel.designType = EnuDesignType.Voxel;
                DesignManager.Instance.ConfigureEditor(designInfoModel.designType, designInfoModel.authorID == SocialManager.Instance.m_nUserID);
                ProductCreator.Instance.LoadDesign(designInfoModel.GetAnimationLength(), designInfoModel);
                StartCoroutine(World.Instance.AddCapture(meshDataModel));
			}
		}
	}
	
	void UploadMeshForValidationReply(Dictionary<string, object> aData){
	}

	/// <summary>
	/// Saves a design locally and uploads it unless offline or a local-only autosave. The design
	/// stays unsynced until SaveDesignReply marks it synced.
	/// </summary>
	public void SaveChanges(DesignInfo canvasInfo, bool bIsAutoSave, float fSnapshotTime = 0f, bool savingNewHero = false, bool localOnly = false){
		if (!savingNewHero && canvasInfo.designType == EnuDesignType.Hero && LoginManager.Instance.EditingTempHero) {
			//We have to check for this even when hitting back on the editor, as the 'autosave' resaves the hero temp design.
			//We don't want to add the temp hero to Owned Designs
			return;
        }

		if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame) {
			//Designs are never saved while a game is being played
			return;
		}

		if (!DesignManager.Instance.ListContainsDesign(DesignManager.Instance.ownedDesigns, canvasInfo.globalUID)){
			DesignManager.Instance.AddNewOwnedDesign(canvasInfo);
		}

		canvasInfo.isSynced = false;

		// Autosaves and designs without loaded data write metadata only; otherwise the whole
		// design is saved.
		if (bIsAutoSave || !canvasInfo.isDataLoaded){
			canvasInfo.SaveMetadata(true);
		}else{
			canvasInfo.Save(false, true);
		}

		if (ChallengeManager.Instance.activeChallenge != null) {
			// Challenge status is pushed unless this is a local-only autosave. Non-curriculum
			// challenges update when the design differs from the challenge's or the status is
			// unset, complete or fail, and an empty status is sent as started.
			if (!bIsAutoSave || !localOnly) {
				if (ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.curriculum &&  
					(ChallengeManager.Instance.activeChallenge.UserDesignUID != canvasInfo.globalUID || 
					ChallengeManager.Instance.activeChallenge.Status == null || 
					ChallengeManager.Instance.activeChallenge.Status == Challenge.Status.complete || 
					ChallengeManager.Instance.activeChallenge.Status == Challenge.Status.fail)) {
					string localStatus = ChallengeManager.Instance.activeChallenge.Status;
					string serverStatus = localStatus;
					if (string.IsNullOrEmpty(localStatus)) {
						serverStatus = Challenge.Status.started;
					}
					if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum) {
						if (localStatus == Challenge.Status.complete || localStatus == Challenge.Status.pass || localStatus == Challenge.Status.fail) {
							serverStatus = Challenge.Status.started;
						}
					}
					MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge, SocialManager.Instance.m_nUserID, canvasInfo.globalUID, serverStatus, null);
					if (SocialManager.Instance.m_bIsConnectedToInternet) {
						SocialManager.Instance.UpdateUserChallenge(canvasInfo.globalUID, serverStatus, ChallengeManager.Instance.activeChallenge.id, gameObject);
					}
				}
			}

			// The design is linked to the active challenge whenever the stored ID or title
			// differs.
			if (canvasInfo.linkedId != ChallengeManager.Instance.activeChallenge.id || canvasInfo.linkedTitle != ChallengeManager.Instance.activeChallenge.title) {				
				canvasInfo.challengeType = (int)ChallengeManager.Instance.activeChallenge.challengeType;
				canvasInfo.linkedId = ChallengeManager.Instance.activeChallenge.id;
				canvasInfo.linkedTitle = ChallengeManager.Instance.activeChallenge.title;
				
				canvasInfo.SaveMetadata(true);
			}
		}

		// Offline or logged out, only the save icon shows and the design stays unsynced for a
		// later sync.
		if (!bIsAutoSave || !localOnly) {
			if (!SocialManager.IsConnectedToInternet || !SocialManager.IsLoggedIn){
				if (ShapeManager.Instance != null) {
					ShapeManager.Instance.ShowSaveIcon();
				}
				return;
			}

			
			
			if (canvasInfo.isShared) {
				MakeShapeElementsPublic(canvasInfo.shapeList);
			}

			// Effort time is the number of seconds since the last modification, with that
			// timestamp clamped to a fixed minimum. A design modified 90 seconds ago gives 90.
			DateTime lastEditTime = canvasInfo.modificationDate;
			DateTime minimumTimeStamp = DateTime.Parse("2010-01-01");
			if (lastEditTime < minimumTimeStamp) {
				lastEditTime = minimumTimeStamp;
			}
			int nEffortTime = (int)(DateTime.Now - lastEditTime).TotalSeconds;

			List<string> tagStrings = new List<string>();
			foreach (DataModel.DataModelTag dmTag in canvasInfo.tagDatas) {
				tagStrings.Add(dmTag.text);
			}
			
			if (canvasInfo.globalUID == string.Empty) {
				Debug.LogError("UID is empty when saving design");
            }

			// The payload depends on the design type. An unloaded design sends null data, and a
			// Voxel design with game data always sends that.
			byte[] rawShapeList = null;
			if (canvasInfo.isDataLoaded){
				if (canvasInfo.designType == EnuDesignType.Doodler){
					rawShapeList = canvasInfo.DoodleToByteArray();
				}else if (canvasInfo.designType == EnuDesignType.Avatar){
					rawShapeList = canvasInfo.BoneInfoToByteArray();
                }else if (canvasInfo.designType == EnuDesignType.Hero){
					rawShapeList = canvasInfo.HeroDataToByteArray();
				}else{
					rawShapeList = DesignInfo.ShapesToByteArray(canvasInfo.shapeList, canvasInfo.undoList);
                }
            }
			if (canvasInfo.designType == EnuDesignType.Voxel && canvasInfo.gameData != null) {
				rawShapeList = canvasInfo.ItemsToGameData();
			}

			SocialManager.Instance.SaveDesign(
				canvasInfo.globalUID,
				canvasInfo.parentUID,
				canvasInfo.title,
				canvasInfo.description,
				canvasInfo.bgColor,
				canvasInfo.cost,
				(int)canvasInfo.designType,
				canvasInfo.otherData,
				rawShapeList,
				canvasInfo.GetCameraData(),
				nEffortTime,
				string.Join(",", tagStrings.ToArray()),
				canvasInfo.isShared,
				canvasInfo.isCustomisable,
				bIsAutoSave, 
				canvasInfo.hasReplayData || canvasInfo.undoList.Count > 0,
				canvasInfo.designType == EnuDesignType.Voxel ? string.Join(",", World.Instance.meshesUsed.ToArray()) : string.Empty,
				gameObject
			);
			// An existing PlayerPrefs entry keyed by the design UID is blanked once the upload is
			// requested.
			if (PlayerPrefs.HasKey(canvasInfo.globalUID)) {
				PlayerPrefs.SetString(canvasInfo.globalUID, string.Empty);
			}
        }
            
		// Counts consecutive autosaves of one design, and switching designs restarts the count at
		// zero. The award fires once, exactly on the 20th, and only while online.
		if (bIsAutoSave) {
			if (canvasInfo.globalUID != _lastSavedDesignId) {
				// New design
				_numSavesOnThisDesign = 0;
				_lastSavedDesignId = canvasInfo.globalUID;
			}
			_numSavesOnThisDesign ++;
			if (_numSavesOnThisDesign == 20 && SocialManager.Instance.m_bIsConnectedToInternet) {
				// Since the game is saved every 30 seconds, 20 consecutive autosaves means they've been working on this design for this long
				SocialManager.Instance.AwardPoints("ten_minutes_on_a_design");
			}
		}
	}

 	/// <summary>
 	/// Makes every private mesh used by the shapes public locally and queues it, then asks the
 	/// server to publish the whole queue.
 	/// </summary>
 	public void MakeShapeElementsPublic(List<DataModelShape> shapeList){
		foreach (DataModelShape shape in shapeList) {
			string shapeUID = shape.modelBase.meshUID;
			// Text shapes and shapes without a mesh UID are skipped.
			if (!shape.modelBase.isText && shapeUID != string.Empty) {
				DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(shapeUID);
				if (dataModelMesh != null && !dataModelMesh.isPublic) {
					dataModelMesh.isPublic = true;
					dataModelMesh.SaveMetadata(/*updateModificationDate: */false);
					meshesToShare.Add(shapeUID);
				}
			}
		}

		if (!SocialManager.IsLoggedIn || !SocialManager.IsConnectedToInternet)
		{
			return;
		}

		// The whole queue is sent, including IDs left over from earlier calls the server did not
		// confirm.
		if (meshesToShare.Count > 0) {
			SocialManager.Instance.MakeMeshesPublic(string.Join(",", meshesToShare.ToArray()), gameObject);
		}	
	}

	/* For design in my designs, check if we have a local copy of it on the device that has been deleted
	 * if so, notify the server that it should delete it */
	private void RemoveDeletedDesigns(){
		// Iterates a copy, so changes to ownedDesigns during the loop cannot break the
		// enumeration.
		List<DesignInfo> ownedDesigns = new List<DesignInfo>(DesignManager.Instance.ownedDesigns);
		foreach (DesignInfo designInfo in ownedDesigns) {
			if (designInfo.isDeleted && SocialManager.IsConnectedToInternet) {
				SocialManager.Instance.DeleteLevel(designInfo.globalUID, gameObject);
			}
		}
	}

	/// <summary>
	/// Reads every file in the user challenges folder and sends each record not marked synced.
	/// Files that fail to parse are logged and skipped.
	/// </summary>
	public void SyncLocalToServerUserChallenges() {
		DirectoryInfo dirInfo = new DirectoryInfo(MakerAssets.PATH_USER_CHALLENGES);
		FileInfo[] saveFiles = dirInfo.GetFiles();
		foreach (FileInfo saveFile in saveFiles) {
			FileStream fileStream = saveFile.OpenRead();
			UserChallenge userChallenge = new UserChallenge();
			byte[] userChallengeData = new byte[saveFile.Length];
			fileStream.Read(userChallengeData, 0, userChallengeData.Length);
			fileStream.Close();
			if (userChallenge.Deserialize(userChallengeData)) {
				if (!userChallenge.isSynced) {
					Debug.Log("user challenge " + userChallenge.userId + "_" + userChallenge.challengeId + "_" + userChallenge.designUID + " not synced! syncing...");
					SocialManager.Instance.SyncUserChallenge(userChallenge, gameObject);
				}
			} else {
				Debug.Log("Deserializing challenge " + saveFile.FullName + " failed");
			}
		}
	}

	/// <summary>
	/// Pushes owned designs that are not marked synced and not deleted.
	/// </summary>
	public void SyncLocalToServerDesign(){
		List<DesignInfo> designsToDelete = new List<DesignInfo>();
		foreach (DesignInfo designInfo in DesignManager.Instance.ownedDesigns) {            
			if (designInfo.isDeleted) {
				continue;
			}

			if (!designInfo.isSynced) {
				Debug.Log("Design " + designInfo.globalUID + " not synced");
				foreach (DataModelShape shape in designInfo.shapeList) {
					// Grouped shapes whose creator is 0 or the default user are given to the
					// current user before upload.
					if (shape.modelBase.groupUID != string.Empty) {
						if (shape.modelBase.groupCreatorID == 0 || shape.modelBase.groupCreatorID == SocialManager.Instance.m_nDefaultUserID) {
							shape.modelBase.groupCreatorID = SocialManager.Instance.m_nUserID;
						}
					}
				}

				// Unsynced designs with data are uploaded through SaveChanges. Those without data
				// are marked deleted after the loop and removed from any challenges.
				if (designInfo.isDataLoaded){
					SaveChanges(designInfo, false, designInfo.GetAnimationLength(), false, false);
				}else{
					designsToDelete.Add(designInfo);
				}
			}
		}

		foreach (DesignInfo designInfo in designsToDelete) {
			designInfo.isDeleted = true;
			ChallengeManager.Instance.RemoveDesignFromAnyChallenges(designInfo.globalUID);
		}
	}

	/// <summary>
	/// Waits for local meshes, then gives default-user meshes to the signed-in user and uploads
	/// those not yet on the server.
	/// </summary>
	public IEnumerator SyncLocalToServerMesh() {
		while (MakerAssets.Instance.isLoadingLocalMeshes) {
			yield return null;
		}

		LoginManager.Instance.FillLoadingCube(); // In case fill loading cube was called before this instance enabled
		// Called now and again after a random delay of 0.25 to 1 second.
		LoginManager.Instance.Invoke("FillLoadingCube", UnityEngine.Random.Range(0.25f, 1f));

		List<DataModelMesh> dataModelMeshesList = new List<DataModelMesh>(MeshManager.Instance.Meshes.Values);

		foreach (DataModelMesh dataModelMesh in dataModelMeshesList) {
			if (dataModelMesh.isText) {
				continue;
			}

			// Meshes owned by the default user move to the real user when one is logged in.
			if (dataModelMesh.ownerID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID) {
				dataModelMesh.ownerID = SocialManager.Instance.m_nUserID;
				dataModelMesh.SaveMetadata(false);
			}

			// Meshes not on the server also get an owner if they have none, are listed in their
			// drawers, then uploaded through AddMesh.
			if (!dataModelMesh.isOnServer) {
				if (dataModelMesh.ownerID == 0 || (dataModelMesh.ownerID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID)) {
					dataModelMesh.ownerID = SocialManager.Instance.m_nUserID;
					dataModelMesh.SaveMetadata(false);
				}

				if (dataModelMesh.isInDrawer && !meshInDrawerIDs.Contains(dataModelMesh.uniqueID)) {
            		meshInDrawerIDs.Add(dataModelMesh.uniqueID);
				}

				if (dataModelMesh.isInToyDesignerDrawer && !meshInToyDesignerDrawerIDs.Contains(dataModelMesh.uniqueID)) {
					meshInToyDesignerDrawerIDs.Add(dataModelMesh.uniqueID);
				}

				if (dataModelMesh.isInVoxelDrawer && !meshInVoxelDrawerIDs.Contains(dataModelMesh.uniqueID)) {
            		meshInVoxelDrawerIDs.Add(dataModelMesh.uniqueID);
				}

				AddMesh(dataModelMesh);
			}
		}
	}

	/// <summary>
	/// Orders mesh UIDs for drawer display. When both drawer IDs are 0, the higher use count goes
	/// first; otherwise the larger drawer ID does, so 5 sorts before 2 and any positive ID before
	/// 0. UIDs that MeshManager doesn't know compare as equal.
	/// </summary>
	public class ComparerMeshOrder : IComparer<string> {

		public int Compare(string x, string y) {
			DataModelMesh meshx = MeshManager.Instance.GetMeshData(x);
			DataModelMesh meshy = MeshManager.Instance.GetMeshData(y);
			if (meshx == null || meshy == null){
				// This can happen when a mesh has become unavailable since the last cache
				return 0;
			}
			if (meshx.drawerID == 0 && meshy.drawerID == 0) {
				// Sort by popularity for new meshes
				return meshx.useCount > meshy.useCount ? -1 : 1;
			} else if (meshx.drawerID > meshy.drawerID) {
				return -1;
			} else {
				return 1;
			}
        }
	}
}
