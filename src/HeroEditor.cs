/*
 * Runs the hero customisation screen. It builds the grid of part buttons for the chosen slot, puts
 * parts, costume textures and effect animations on a hero or clears them, and applies skin, hair
 * and per-part colour presets. Most choices flow through SelectPart: in the editor it checks locks
 * and exclusions, then starts asynchronous asset loads through assetBundleLoader, mirrors changes
 * into the user's hero design and pushes undo states to ShapeManager. Shared state links the
 * calls: displayedParts keeps one object per slot at index meshType - 100, loadingParts blocks a
 * second load into a slot, and selectedSlot and selectedPreset decide what the colour buttons
 * edit. LoadHeroFromData and LoadHeroDataOnHero rebuild a whole hero from saved data by selecting
 * each stored part and then clearing every slot that had none.
 */
using UnityEngine;
using JsonFx.Serialization;
using SmartLocalization;
using System.IO;
using System.Collections.Generic;
using VacuumShaders.TextureAdjustments;
using JsonFx.Json;
using System;

public class HeroEditor : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake, so the HeroEditor that wakes last is the one every other caller reaches
	/// through Instance.
	/// </summary>
	public static HeroEditor Instance;
	public AssetBundleLoader assetBundleLoader;
	public GameObject undoButtonShield;
	public GameObject redoButtonShield;
	public GameObject clearButtonShield;
	public GameObject finishButtonShield;
	public GameObject finishButton;
	public GameObject[] buyButtonLocks;
	public GameObject itemTypePanel;
	public GameObject itemsUiPanel;
	public GameObject colourButtonParent;
	public UIButtonSelectable hairSortButton;
	public UIButtonSelectable defaultSkinColourButton;
	public GameObject partLoadingIndicator;
	public Transform sortButtonParent;
	public GameObject buyButtonObject;
	/// <summary>
	/// Counts FinishedTween callbacks for the exclusion flash. SelectPart sets it back to 0 before
	/// each flash, and FinishedTween stops the tweens once it reaches 2.
	/// </summary>
	public int tweenFinishCount = 0;
	public string selectedCategory;
	public UIButtonSelectable skinButton;
	public UIGrid	partGrid;
	public GameObject partButtonPrefab;
	public Material heroBackgroundMaterial;
	[HideInInspector]
	public bool goToEditHero;
	public GameObject editorHeroPrefab;
	/// <summary>
	/// One entry per hero slot, indexed by (int)meshType - 100, so a type valued 103 lands at index
	/// 3. Awake sizes it to 14. The costume and effect branches of SelectPart work on the renderer
	/// material and the animator instead of this array.
	/// </summary>
	public GameObject[] displayedParts;
	public ColourPreset[] presetColourButtons;
	public GameObject[] presetSelectedParents;
	public GameObject heroPanel;
	public GameObject skinPanel;
	public GameObject partPanel;
	public Transform skinButtonParent;
	/// <summary>
	/// Palette for the hair and beard preset buttons. RegenItemsInSelectedSlot reads its first five
	/// entries, and Awake replaces any entry whose index has a saved PlayerPrefs override.
	/// </summary>
	public Color[] hairColours;
	/// <summary>
	/// Color.white means no skin colour has been picked. IsHeroEmpty tests for it, and ResetHero
	/// and LoadHeroFromData fall back to it.
	/// </summary>
	public Color skinColour;
	public Color hairColour;
	public List<String> costumeParts = new List<String>();
	public List<String> hairParts = new List<String>();
	public List<String> eyeParts = new List<String>();
	public List<String> earParts = new List<String>();
	public List<String> noseParts = new List<String>();
	public List<String> beardParts = new List<String>();
	public List<String> mouthParts = new List<String>();
	public List<String> headParts = new List<String>();
	public List<String> backParts = new List<String>();
	public List<String> handParts = new List<String>();
	public List<String> auraParts = new List<String>();
	public List<String> baseParts = new List<String>();
	/// <summary>
	/// Holds keys made of assetKey + partName, e.g. "hair" + "bob" = "hairbob", for loads onto the
	/// editable hero that are in progress. LoadingPartInSlot matches these keys by prefix so a slot
	/// takes only one load at a time.
	/// </summary>
	public List<string> loadingParts;
	/// <summary>
	/// The slot whose items and colour presets are on screen. Many methods use it as the index
	/// (selectedSlot - 100) into displayedParts.
	/// </summary>
	public DataModel.MeshType selectedSlot = DataModel.MeshType.HeroSkin;
	/// <summary>
	/// Cached once in Start from the editor hero's renderer, so the costume branches of SelectPart
	/// always read and clear the same material instance while in the editor.
	/// </summary>
	private Material _heroMat;
	/// <summary>
	/// The preset button last marked as selected. AcceptedColourPicker writes the picked colour
	/// into the part preset at this button's array index.
	/// </summary>
	public ColourPreset selectedPreset;

	/// <summary>
	/// Snapshot taken by StoreHeroData when a hero is loaded. Its parts list is a new list, but the
	/// setup objects in it are shared with the source data.
	/// </summary>
	[HideInInspector]
	public DataModel.DataModelHero originalHeroData;
	public GameObject heroFinishPanel;
	/// <summary>
	/// Set only by FinishButtonPressed, and only while a temporary hero is being edited.
	/// </summary>
	public bool finishedHero = false;
	public GameObject heroFinishButton;


	/// <summary>
	/// Needs heroFinishPanel to hold a UIButton. displayedParts is allocated here, before anything
	/// can index it by slot.
	/// </summary>
	void Awake(){
		Instance = this;
		displayedParts = new GameObject[14];
		LoadLocalSkinAndHairColourPalette();
		heroFinishButton = heroFinishPanel.GetComponentInChildren<UIButton>().gameObject;
	}

	void Start(){
		// Reading Renderer.material gives this renderer its own material instance. Caching it
		// keeps every later costume change on that one copy.
		_heroMat = ReferenceManagerSplash.Instance.editorHero.GetComponentInChildren<Renderer>().material;
	}

	/// <summary>
	/// Replaces the default palette colours with values saved in PlayerPrefs. Skin keys are
	/// "HeroSkinColour_" plus the button's object name. Hair keys are "HeroHairColour_" plus the
	/// array index, e.g. "HeroHairColour_2". A missing key leaves the colour as it was.
	/// </summary>
	void LoadLocalSkinAndHairColourPalette(){
		for(int i = 0; i < skinButtonParent.childCount; i++){
			Transform skinButton = skinButtonParent.GetChild(i);
			string name = skinButton.name;
			if(PlayerPrefs.HasKey("HeroSkinColour_"+name)){
				int colourInt = PlayerPrefs.GetInt("HeroSkinColour_"+name);
				skinButton.GetChild(0).GetComponent<UISprite>().color = ColorPicker.IntToColor(colourInt);
			}
		}
		for(int i = 0; i < hairColours.Length; i++){
			if(PlayerPrefs.HasKey("HeroHairColour_"+i.ToString())){
				int colourInt = PlayerPrefs.GetInt("HeroHairColour_"+i.ToString());
				hairColours[i] = ColorPicker.IntToColor(colourInt);
			}
		}
	}

	/// <summary>
	/// Adds one button for a mesh to partGrid. Clicking it calls SelectPartFromHeroEditor with the
	/// current slot and the mesh name. The button is named after the mesh's uniqueID so that
	/// UnlockItemInPartsGrid can find it again.
	/// </summary>
	private void AddPartToGrid(DataModelMesh mesh)
	{
		// The idle effect gets no button. Clearing the effect slot through the "clear" button
		// already returns the hero to the idle animation.
		if(mesh.meshType == DataModel.MeshType.HeroEffect && mesh.meshName == "idle"){
			return;
		}
		GameObject partButton = NGUITools.AddChild(partGrid.gameObject,partButtonPrefab);
		partButton.name = mesh.uniqueID;
		UITexture texture = NGUITools.AddChild<UITexture>(partButton);
		texture.width = 64;
		texture.height = 64;
		texture.depth = 10;
		texture.mainTexture = mesh.GetTexture();
		// The picture is fetched only when no texture is cached and a URL exists.
		// isTextureRequestRunning stops repeated grid rebuilds from starting a second download for
		// the same mesh.
		if(texture.mainTexture == null && !string.IsNullOrEmpty(mesh.pictureUrl) && !mesh.isTextureRequestRunning){
			mesh.isTextureRequestRunning = true;
			StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(mesh.pictureUrl, mesh.uniqueID, texture));
		}
		partButton.transform.Find("lock").gameObject.SetActive(!mesh.unlocked);
		if(mesh.unlocked){
			// A mesh counts as incompatible when some displayed part lists its uid in
			// excludesUIDs. Picking it would make SelectPart refuse and flash that part's slot
			// button.
			bool isParentPartLocked = GetExcludingParts(mesh.uniqueID).Count > 0;
			partButton.transform.Find("incompatible").gameObject.SetActive(isParentPartLocked);
		}
		// NGUI invokes the method by name. parameters[0] and [1] fill its meshType and partName
		// arguments, and the slot is captured at the time the button is built.
		EventDelegate.Parameter slotType = new EventDelegate.Parameter(selectedSlot);
		EventDelegate.Parameter meshName = new EventDelegate.Parameter(mesh.meshName);
		EventDelegate onClickMesh = new EventDelegate(this, "SelectPartFromHeroEditor");
		onClickMesh.parameters[0] = slotType;
		onClickMesh.parameters[1] = meshName;
		partButton.GetComponent<UIButton>().onClick.Add(onClickMesh);
	}

	/// <summary>
	/// True only when no slot object is displayed, the skin is white, and the editor hero is
	/// missing or playing "idle". Any one of these differing makes the hero non-empty.
	/// </summary>
	public bool IsHeroEmpty(){
		foreach(GameObject part in displayedParts){
			if(part != null){
				return false;
			}
		}
		if(skinColour != Color.white){
			return false;
		}
		if(ReferenceManagerSplash.Instance.editorHero != null && ReferenceManagerSplash.Instance.editorHero.animationName != "idle"){
			return false;
		}
		return true;
	}

	/// <summary>
	/// Only sets unlocked = true on the initial mesh set and never locks other meshes. The grid is
	/// rebuilt only while the shape editor is open, so that the lock icons update.
	/// </summary>
	public void ResetUnlockedShapesToInitial(){
		foreach(var guid in MeshManager.Instance.initialHeroMeshUids){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(guid);
			mesh.unlocked = true;
		}
		if(ShapeManager.Instance && ShapeManager.Instance.isEditorEnabled){
			ReselectSelectedSlot();
		}
	}

	public void ReselectSelectedSlot(){
		// Passing selectedSlot as forcedSlot gets past SlotSelected's same-slot early return,
		// which forces a rebuild of the current slot.
		SlotSelected(string.Empty, selectedSlot);
	}

		
	/// <summary>
	/// forcedSlot defaults to 0, which means no forced slot. Then slotName is turned into a type by
	/// adding the "Hero" prefix, e.g. "Hair" parses to HeroHair; a name that is not an enum member
	/// makes Enum.Parse throw.
	/// </summary>
	public void SlotSelected(string slotName, DataModel.MeshType forcedSlot = 0){
		// Tapping the slot that is already selected does nothing unless a slot is forced.
		if(slotName == selectedSlot.ToString() && forcedSlot == 0){
			return;
		}
		selectedSlot = forcedSlot == 0 ? (DataModel.MeshType)Enum.Parse(typeof(DataModel.MeshType), ("Hero"+ slotName)) : forcedSlot;
		foreach(ShapeExplorer.ShapePackData slotSO in UserSettings.Instance.heroPackDatas){
			if(slotSO.meshType == selectedSlot){ // Find the SO which corresponds to the current slot
				if(slotSO.meshIdsInPack.Count == 0){ // Add all meshes to the pack if it is empty
					List<string> allMeshIds = MeshManager.Instance.GetMeshIdsByType(slotSO.meshType); // Get all meshes from the slot
					List<string> allMeshesWithUnlockedFirst = new List<string>();
					// Order the mesh group such that the unlocked meshes precede the locked
					foreach(string meshid in allMeshIds){
						if(MeshManager.Instance.GetMeshData(meshid).unlocked){
							// Inserting each unlocked id at the front reverses their order. For
							// example, ids [a unlocked, b locked, c unlocked] become [c, a, b].
							allMeshesWithUnlockedFirst.Insert(0, meshid);
						} else {
							allMeshesWithUnlockedFirst.Add(meshid);
						}
					}             
					// A pack is filled only once, while it is empty. The loop stops after filling
					// the first empty pack that matches.
					slotSO.meshIdsInPack.AddRange(allMeshesWithUnlockedFirst);
					break;
				}
			}
		}
		// The skin slot shows the skin colour panel, and every other slot shows the part grid.
		partPanel.SetActive(selectedSlot != DataModel.MeshType.HeroSkin);
		skinPanel.SetActive(selectedSlot == DataModel.MeshType.HeroSkin);
		// While hero meshes are still being fetched, the grid is emptied and a spinner is shown
		// instead of buttons. Otherwise the grid is rebuilt only when the part panel is visible.
		if(HandleSocialEvents.Instance.isWaitingForHeroMeshes){
			foreach(Transform child in partGrid.transform){
				Destroy(child.gameObject);
			}
			partLoadingIndicator.SetActive(true);
		} else {
			if(partPanel.activeSelf){
				RegenItemsInSelectedSlot();
			}
		}
	}

	/// <summary>
	/// With spinning true, the editor hero is parented to the spawn transform, which then turns
	/// endlessly. Otherwise the hero is unparented and the spin is stopped and reset.
	/// </summary>
	public void SetHeroParentWithSpin(bool spinning, bool checkpoint = false){
		if(spinning){
			ReferenceManagerSplash.Instance.editorHero.transform.parent = ReferenceManagerSplash.Instance.heroSpawnTransform;
			// In iTween, RotateBy measures the amount in whole turns, so z = 1 is one full
			// revolution every 20 seconds, repeated.
			iTween.RotateBy(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject, iTween.Hash("z", 1, "time", 20f, "easetype", "easeInOutCubic", "looptype", "loop"));
			ReferenceManagerSplash.Instance.editorHero.transform.localRotation = Quaternion.Euler(90,180,0);
		}
		else
		{
			if(ReferenceManagerSplash.Instance.editorHero){
				ReferenceManagerSplash.Instance.editorHero.transform.parent = null;
				// A logged-in user outside a checkpoint gets the 90-degree tilt used while
				// spinning. Otherwise the hero stands upright at 0 degrees.
				ReferenceManagerSplash.Instance.editorHero.transform.rotation = (SocialManager.Instance.m_bIsLoggedIn && !checkpoint) ? Quaternion.Euler(90,180,0) : Quaternion.Euler(0,180,0);
			}
			iTween.Stop(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject);
			ReferenceManagerSplash.Instance.heroSpawnTransform.rotation = Quaternion.identity;
		}
	}

	/// <summary>
	/// True when the current slot has at least one unlocked mesh other than the one displayed that
	/// no displayed part excludes. The exclusion list is built only when a part is displayed.
	/// </summary>
	public bool CanAddItem(){
		List<string> availableMeshIds = GetPartsForSlot(selectedSlot); 
		string currentlyAddedMesh = string.Empty;
		// Needs selectedSlot to be a hero slot type between 100 and 113, so that the index stays
		// inside the 14-entry array.
		if(displayedParts[(int)(selectedSlot - 100)] != null){
			HeroPart part = displayedParts[(int)(selectedSlot - 100)].GetComponent<HeroPart>();
			currentlyAddedMesh = part.meshUid;
		}
		List<string> excludedMeshIds = new List<string>();
		if(currentlyAddedMesh != string.Empty){
			// Collects the displayed parts whose excludesUIDs list the current mesh. Their uids
			// are then left out as choices.
			List<HeroPart> currentlyExcludedShapes = GetExcludingParts(currentlyAddedMesh);
			foreach(HeroPart part in currentlyExcludedShapes){
				excludedMeshIds.Add(part.meshUid);
			}
		}
		foreach(string availableMeshId in availableMeshIds){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(availableMeshId);
			if(mesh.unlocked && mesh.uniqueID != currentlyAddedMesh && !excludedMeshIds.Contains(availableMeshId) ){
				return true;
			}
		}
		return false;

	}

	/// <summary>
	/// Hair and beard can always be recoloured once a part is displayed, because they use the
	/// shared hair palette. Other parts need more than one preset to offer a choice.
	/// </summary>
	public bool CanChangeColour(){
		if(displayedParts[(int)(selectedSlot - 100)] != null){
			if(selectedSlot == DataModel.MeshType.HeroHair || selectedSlot == DataModel.MeshType.HeroBeard){
				return true;
			}
			HeroPart part = displayedParts[(int)(selectedSlot - 100)].GetComponent<HeroPart>();
			if(part.presets.Count > 1){
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Rebuilds the grid for selectedSlot. The "clear" button comes first, then unlocked meshes,
	/// then locked ones. After that the five preset buttons are set for the slot, and the selection
	/// markers are shown only when every enabled preset has a single colour.
	/// </summary>
	public void RegenItemsInSelectedSlot(){
		foreach(Transform child in partGrid.transform){
			// Unity's Destroy takes effect at the end of the frame. The new buttons are added
			// alongside the old ones, and the grid repositions on its next update.
			Destroy(child.gameObject);
		}
		if(selectedPreset){
			selectedPreset.selected.SetActive(false);
		}
		partLoadingIndicator.SetActive(false);
		// The clear button sends "clear" as the part name, and SelectPart treats that as removing
		// whatever is in the slot.
		GameObject clearPartButton = NGUITools.AddChild(partGrid.gameObject,partButtonPrefab);
		clearPartButton.name = "clear";
		UISprite texture = NGUITools.AddChild<UISprite>(clearPartButton);
		texture.atlas = buyButtonObject.GetComponent<UISprite>().atlas;
		texture.spriteName = "MAK_Clear All";
		texture.width = 27;
		texture.height = 32;
		EventDelegate.Parameter slotType = new EventDelegate.Parameter(selectedSlot);
		EventDelegate.Parameter meshName = new EventDelegate.Parameter("clear");
		EventDelegate onClickMesh = new EventDelegate(this, "SelectPartFromHeroEditor");
		onClickMesh.parameters[0] = slotType;
		onClickMesh.parameters[1] = meshName;
		clearPartButton.GetComponent<UIButton>().onClick.Add(onClickMesh);
		List<string> unlockedMeshes = GetPartsForSlot(selectedSlot);
		foreach(string unlockedMeshGuid in unlockedMeshes){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(unlockedMeshGuid);
			if(mesh.unlocked){
				AddPartToGrid(mesh);
			}
		}
		foreach(string lockedMeshGuid in unlockedMeshes){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(lockedMeshGuid);
			if(!mesh.unlocked){
				AddPartToGrid(mesh);
			}
		}

		//Adjust Colour Palette to Slot
		if(selectedSlot == DataModel.MeshType.HeroHair || selectedSlot == DataModel.MeshType.HeroBeard){
			// Needs at least five preset buttons and five hair colours. Each button shows one
			// palette colour as both primary and secondary, so it counts as single-coloured.
			for(int i = 0; i < 5; i++){
				presetColourButtons[i].SetColours(hairColours[i],hairColours[i]);
				presetColourButtons[i].SetEnabled(true);
			}
			FindAndSelectColourPreset(hairColour);
		}
		else
		{
			int idx = (int)(selectedSlot - 100);
			// When a part is displayed, the part sets up the preset buttons itself. A
			// single-coloured part gets the button matching its first replacement target marked as
			// selected.
			if(displayedParts[idx] != null){
				HeroPart part = displayedParts[idx].GetComponent<HeroPart>();
				part.ShowPartPresetButtons();
				if(SelectedPartHasOneColour()){
					FindAndSelectColourPreset(part.crep[0].targetColor);
				}
			}
			else
			{
				for(int i = 0; i < 5; i++){
					// An empty slot greys out all five buttons with a light grey (0.914) and
					// disables them.
					presetColourButtons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
					presetColourButtons[i].SetEnabled(false);
				}
			}
		}
		SetSelectedParentsActiveState(SelectedPartHasOneColour());
		partGrid.repositionNow = true;
    }

	/// <summary>
	/// Selects the first preset button whose first sprite colour equals colour exactly. If none
	/// matches, the selection stays as it was.
	/// </summary>
	public void FindAndSelectColourPreset(Color colour){
		foreach(ColourPreset preset in presetColourButtons){
			if(preset.sprites[0].color == colour){
				SelectColourPreset(preset);
				return;
			}
		}
	}

	/// <summary>
	/// Called once the colour picker is accepted. Skin and hair only record an undo state here. For
	/// any other slot, the picked colour goes into the selected preset of the displayed part, and
	/// that part's colour definition file is rewritten.
	/// </summary>
	public void AcceptedColourPicker(){
		if(selectedSlot == DataModel.MeshType.HeroSkin){
			ShapeManager.Instance.AddToUndo(DataModel.MeshType.HeroSkin, skinColour);
		}
		else if(selectedSlot == DataModel.MeshType.HeroHair){
			ShapeManager.Instance.AddToUndo(DataModel.MeshType.HeroHair, hairColour);
		}
		else{
			HeroPart part = GetPartInSlot(selectedSlot);
			if(part != null){
				// Index of the selected preset button. It addresses part.presets directly, so the
				// button order has to match the preset order.
				int presetIdx = GetIdxOfSelectedPresetButton();
				part.presets[presetIdx].primary = ColorPicker.Instance.activeColor;
				part.presets[presetIdx].secondary = ColorPicker.Instance.activeColor;
				part.presets[presetIdx].replacements[0] = ColorPicker.Instance.activeColor;
				// Builds the slot key from the type name without its "Hero" prefix, e.g. HeroHair
				// gives "hair"; the weapon slot uses "hand". The same key is used for asset
				// loading in SelectPart.
				string slotKey = (selectedSlot == DataModel.MeshType.HeroWeapon) ? "hand" : selectedSlot.ToString().Substring(4).ToLower();
				string meshName = MeshManager.Instance.GetMeshData(part.meshUid).meshName;
				// For example, a hair mesh named "bob" gives PATH_HEX_CODES +
				// "hair_bob_hex_codes".
				FileInfo file = new FileInfo(MakerAssets.PATH_HEX_CODES + slotKey + "_" + meshName + "_hex_codes");
				string codeContents = string.Empty;
				string allCodes = string.Empty;
				// Joins the part's colours as uppercase RRGGBB codes separated by commas, with no
				// trailing comma. For example, red and green give "FF0000,00FF00".
				for(int i = 0; i < part.colours.Count; i++){
					string code =  ColorUtility.ToHtmlStringRGB(part.colours[i]);
					allCodes += code + ((i < part.colours.Count-1) ? "," : string.Empty);
				}
				// Each preset becomes two lines: "primary,secondary" and then its comma-separated
				// replacement colours.
				string[] presets = new string[part.presets.Count];
				for(int i = 0; i < part.presets.Count; i++){
					string prim = ColorUtility.ToHtmlStringRGB(part.presets[i].primary) + "," + ColorUtility.ToHtmlStringRGB(part.presets[i].secondary);
					string replacements = string.Empty;
					for(int j = 0; j < part.presets[i].replacements.Length; j++){
						replacements += ColorUtility.ToHtmlStringRGB(part.presets[i].replacements[j]) + ((j+1 < part.presets[i].replacements.Length) ? "," : string.Empty);
					}
					presets[i] = prim + "\n" + replacements;
				}
				// File layout: an optional line of excluded uids, then the colour line, then two
				// lines per preset, each ending in a newline.
				if(part.excludesUIDs.Count > 0){
					codeContents += string.Join(",", part.excludesUIDs.ToArray()) + "\n";
				}
				// The colour list follows the exclusion line, when there is one.
				codeContents += allCodes + "\n";
				for(int i = 0; i < presets.Length; i++){
					codeContents += presets[i] + "\n";
				}
				// Overwrites any existing file at that path. Only this slot's part is written.
				File.WriteAllText(file.FullName, codeContents);
			}
		}
	}

	/// <summary>
	/// Marks the first sort button as selected and deselects every other child that has a
	/// UIButtonSelectable and is selected.
	/// </summary>
	public void ResetPanel(){
		for(int i = 0; i < sortButtonParent.childCount; i++){
			bool isSelected = (i==0) ? true : false;
			if(isSelected){
				sortButtonParent.GetChild(i).GetComponent<UIButtonSelectable>().ChangeSelection(true);
			} else {
				UIButtonSelectable button = sortButtonParent.GetChild(i).GetComponent<UIButtonSelectable>();
				if(button && button.isSelected){
					button.ChangeSelection(false);
				}
			}
		}
	}

	/// <summary>
	/// Returns the displayed parts that list meshUID in their excludesUIDs. An empty uid returns an
	/// empty list right away.
	/// </summary>
	List<HeroPart> GetExcludingParts(string meshUID){
		List<HeroPart> excludingParts = new List<HeroPart>();
		if(meshUID == string.Empty){
			return excludingParts;
		}
		foreach(GameObject part in displayedParts){
			if(part != null){
				HeroPart heroPart = part.GetComponent<HeroPart>();
				if(heroPart.excludesUIDs.Contains(meshUID)){
					excludingParts.Add(heroPart);
				}
			}
		}
		return excludingParts;
	}

	/// <summary>
	/// Builds a mesh record with a new GUID, English-GB locale, and the given name as both its
	/// internal and display names, then saves it with the flags given.
	/// </summary>
	void CreateDataModelMesh(DataModel.MeshType meshType, string name){
		DataModelMesh mesh = new DataModelMesh();
		mesh.uniqueID = SocialManager.Instance.GenerateGUID();
		mesh.isBaseDataLoaded = true;
		mesh.meshName = name;
		mesh.localisedName = name;
		mesh.languageCode = "en-GB";
		mesh.meshType = meshType;
		mesh.Save(true,true,false,false);
	}

	/// <summary>
	/// Rebuilds the grid only when a button for meshId is currently in it. The buttons are named by
	/// mesh uniqueID in AddPartToGrid, so an unlock in another slot causes no rebuild.
	/// </summary>
	public void UnlockItemInPartsGrid(string meshId){
		foreach(Transform child in partGrid.GetChildList()){
			if(child.transform.name == meshId){
				RegenItemsInSelectedSlot();
				break;
			}
		}
	}

	/// <summary>
	/// Only stops the spawn transform's spin and resets its rotation. Parts are left in place.
	/// </summary>
	public void ClearEditorHero(){
		if(ReferenceManagerSplash.Instance.editorHero != null){
			iTween.Stop(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject);
			ReferenceManagerSplash.Instance.heroSpawnTransform.transform.rotation = Quaternion.identity;
		}
	}

	/// <summary>
	/// Records a part in the user's hero design, unless the app is in image maker mode or no user
	/// hero exists. When the slot already shows a part, entries of the same type are removed first,
	/// which keeps one entry per type.
	/// </summary>
	public void AddToDataModel(DataModel.MeshType meshType, string partName)
	{
		if(SocialManager.Instance.isImageMaker){
			return;
		}
		DesignInfo design = DesignManager.Instance.GetUserHero();
		if(design == null){
			return;
		}
		if(design.heroData == null){
			design.heroData = new DataModel.DataModelHero();
		}
		int idx = (int)meshType - 100;
		if(displayedParts[idx] != null){
			RemoveFromDataModel(meshType);
		}
		// The uid is looked up by name within the type. If no mesh matches, an entry with an empty
		// uid is still added.
		string meshUID = GetPartMeshUID(meshType, partName);
		DataModel.DataHeroPartSetup partSetup = new DataModel.DataHeroPartSetup();
		partSetup.meshUID = meshUID;
		if(design.heroData.parts == null) { design.heroData.parts = new List<DataModel.DataHeroPartSetup>(); }
		design.heroData.parts.Add(partSetup);
	}

	/// <summary>
	/// Removes every part setup whose mesh has the given type. Setups whose mesh can no longer be
	/// found are kept.
	/// </summary>
	public void RemoveFromDataModel(DataModel.MeshType meshType){
		if(SocialManager.Instance.isImageMaker){
			return;
		}
		DesignInfo design = DesignManager.Instance.GetUserHero();
		if(design == null || design.heroData == null || design.heroData.parts == null){
			return;
		}
		// Matches are collected first and removed afterwards, because removing from a List while a
		// foreach runs over it throws.
		List<DataModel.DataHeroPartSetup> partsToRemove = new List<DataModel.DataHeroPartSetup>();
		foreach(DataModel.DataHeroPartSetup part in design.heroData.parts){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(part.meshUID);
			if(mesh != null && mesh.meshType == meshType){
				partsToRemove.Add(part);
			}
		}
		foreach(DataModel.DataHeroPartSetup part in partsToRemove){
			design.heroData.parts.Remove(part);
		}
	}

		
	/// <summary>
	/// Copies heroPart's current colour replacements into each stored setup of the same mesh type,
	/// replacing what was there. Setups with null entries or unknown meshes are skipped.
	/// </summary>
	public void UpdateColoursOnDataModelPart(HeroPart heroPart){
		if(SocialManager.Instance.isImageMaker){
			return;
		}
		DesignInfo design = DesignManager.Instance.GetUserHero();
		if(design == null || design.heroData == null || heroPart == null) { return; }
		DataModelMesh mesh = MeshManager.Instance.GetMeshData(heroPart.meshUid);
		if(mesh == null){ return; }
		// Update the existing data
		if(design.heroData.parts != null)
		{
			foreach(DataModel.DataHeroPartSetup partSetup in design.heroData.parts){
				if(partSetup == null){ continue; }
				DataModelMesh partMesh = MeshManager.Instance.GetMeshData(partSetup.meshUID);
				if(partMesh == null){ continue; }
				if(partMesh.meshType == mesh.meshType)
				{
					if(partSetup.colorReplacements != null){
						partSetup.colorReplacements.Clear();	
					}
					else
					{
						partSetup.colorReplacements = new List<DataModel.DataColorReplacement>();
					}
					foreach(var replacement in heroPart.GetColorReplacements()){
						DataModel.DataColorReplacement colourData = new DataModel.DataColorReplacement();
						colourData.colorToReplace = DataModelShape.Color32ToSerializableColor(replacement.Key);
						colourData.targetColor = DataModelShape.Color32ToSerializableColor(replacement.Value);
						partSetup.colorReplacements.Add(colourData);
					}
				}
			}
		}
	}

	/// <summary>
	/// Closes any open tutorial. For a real hero, it marks an unfinished active challenge complete,
	/// and grants its reward only when online. Then it leaves the screen through the normal back
	/// navigation.
	/// </summary>
	public void FinishButtonPressed(){
		if(PopupTutorials.Instance.PopupTutorialActive){
			PopupTutorials.Instance.EndCurrentTutorial();
		}
		if(LoginManager.Instance.EditingTempHero == false && ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.Status != "complete"){
			ChallengeManager.Instance.CompleteActiveChallenge();
			if(SocialManager.Instance.m_bIsConnectedToInternet){
				ChallengeManager.Instance.GrantActiveReward();
			}
		}
		if(LoginManager.Instance.EditingTempHero){
			finishedHero = true;
		}
		LoginManager.Instance.OnBackButtonClicked(null);
	}

	public void LoadHeroFromData(DataModel.DataModelHero dataModelHero, bool storeHeroData = true, bool setEditorHeroData = true){
		// Drops stale loading keys so that slots blocked by an earlier load can be filled again.
		loadingParts.Clear();
		skinColour = (dataModelHero.skinColor != null) ? (Color)DataModelShape.SerializableColorToColor32(dataModelHero.skinColor) : Color.white;
		// Missing colours fall back to white skin and a brown hair colour of 155, 95, 14 out of
		// 255.
		hairColour = (dataModelHero.hairColor != null) ? (Color)DataModelShape.SerializableColorToColor32(dataModelHero.hairColor) : new Color(155f/255f,95f/255f,14f/255f) ;
		UpdateSelectedSkinButton();
		int[] loadedParts = new int[14];
		if(dataModelHero.parts != null){
			// Works on a copy of the list because SelectPart can change the design's parts while
			// the loop runs.
			DataModel.DataHeroPartSetup[] parts = dataModelHero.parts.ToArray();
			foreach(DataModel.DataHeroPartSetup partData in parts){
				DataModelMesh mesh = MeshManager.Instance.GetMeshData(partData.meshUID);
				if(mesh != null){
					selectedSlot = mesh.meshType;
					// Loads with ignoreUndo true and isInEditor false, so lock and exclusion
					// checks, data model edits and undo entries are all skipped. selectedSlot
					// follows each part as it loads.
					SelectPart(mesh.meshType, mesh.meshName, partData, true, ReferenceManagerSplash.Instance.editorHero, false);
					loadedParts[((int)(mesh.meshType)) - 100] =  1;
				}
				else
				{
					Debug.Log("Selected part " + partData.meshUID + " NOT FOUND IN MeshManager");
				}
			}
		}
		// Slot index 7 is cleared as a costume first when nothing loaded there. The loop below
		// then clears every other slot that stayed empty, e.g. index 2 clears type 102.
		if(loadedParts[7] == 0){
			SelectPart(DataModel.MeshType.HeroCostume, "clear", null, true, ReferenceManagerSplash.Instance.editorHero, false);
		}
		for(int i = 0; i < loadedParts.Length; i++){
			if(loadedParts[i] == 0){
				DataModel.MeshType type = (DataModel.MeshType)(i + 100);
				selectedSlot = type;
				SelectPart(type, "clear", null, true, ReferenceManagerSplash.Instance.editorHero, false);
			}
		}
		if(setEditorHeroData)
		{
			DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
			heroDesign.heroData.animationFrame = dataModelHero.animationFrame;
			heroDesign.heroData.animationName = dataModelHero.animationName;
			heroDesign.heroData.hairColor = dataModelHero.hairColor;
			heroDesign.heroData.parts = (dataModelHero.parts != null) ? new List<DataModel.DataHeroPartSetup>(dataModelHero.parts) : null;
			heroDesign.heroData.skinColor = dataModelHero.skinColor;
			heroDesign.SaveMetadata();
		}
		if(storeHeroData){
			StoreHeroData(dataModelHero);
		}

		// Tells the challenge system the hero is ready only after every part has been selected or
		// cleared. Loads started as coroutines may still be running.
		ChallengeManager.Instance.HeroReady();

	}

	/// <summary>
	/// Marks as selected the skin buttons whose swatch equals skinColour exactly, and deselects the
	/// rest.
	/// </summary>
	public void UpdateSelectedSkinButton(){
		foreach(Transform child in skinButtonParent){
			if(skinColour == child.GetChild(0).GetComponent<UISprite>().color){
				child.GetComponent<UIButtonSelectable>().ChangeSelection(true);
				child.GetComponent<UIButtonSelectable>().UpdateColor(true, true);
			}
			else
			{
				child.GetComponent<UIButtonSelectable>().ChangeSelection(false);
				child.GetComponent<UIButtonSelectable>().UpdateColor(false, true);
			}
		}
	}

	/// <summary>
	/// Like LoadHeroFromData, but for any hero. It clears the hero first and never touches
	/// selectedSlot, the stored design or the undo stacks. It still overwrites the editor's
	/// skinColour and hairColour fields.
	/// </summary>
	public void LoadHeroDataOnHero(Hero hero, DataModel.DataModelHero dataModelHero){
		hero.Clear(false);
		skinColour = (dataModelHero.skinColor != null) ? (Color)DataModelShape.SerializableColorToColor32(dataModelHero.skinColor) : Color.white;
		hairColour = (dataModelHero.hairColor != null) ? (Color)DataModelShape.SerializableColorToColor32(dataModelHero.hairColor) : new Color(155f/255f,95f/255f,14f/255f);
		int[] loadedParts = new int[14];
		if(dataModelHero.parts != null){
			foreach(DataModel.DataHeroPartSetup partData in dataModelHero.parts){
				DataModelMesh mesh = MeshManager.Instance.GetMeshData(partData.meshUID);
				if(mesh != null){
					// Only a MazeMaker game has a maze hero. For other active games, or when there
					// is no game, every part is applied.
					if(GameMaker.Instance.activeGame != null){					
						MazeMaker mg = GameMaker.Instance.activeGame as MazeMaker;
						// The maze hero never shows aura or base parts. For any other game, mg is
						// null and this check is skipped.
						if(mg != null && hero.gameObject == mg.mazeHero){
							if(mesh.meshType == DataModel.MeshType.HeroAura || mesh.meshType == DataModel.MeshType.HeroBase){
								continue;
							}
						}
					}
					SelectPart(mesh.meshType, mesh.meshName, partData, true, hero, false);
					loadedParts[((int)(mesh.meshType)) - 100] =  1;
				}
				else
				{
					Debug.Log("Selected part " + partData.meshUID + " NOT FOUND IN MeshManager");
				}
			}
		}
		// Clears the costume first if it was not loaded, and then clears the other empty slots, as
		// in LoadHeroFromData.
		if(loadedParts[7] == 0){
			SelectPart(DataModel.MeshType.HeroCostume, "clear", null, true, hero, false);
		}
		for(int i = 0; i < loadedParts.Length; i++){
			if(loadedParts[i] == 0){
				DataModel.MeshType type = (DataModel.MeshType)(i + 100);
				SelectPart(type, "clear", null, true, hero, false);
			}
		}
	}

	/// <summary>
	/// Keeps a copy of the loaded hero. The colour objects and the setup objects inside the new
	/// parts list are shared with the source.
	/// </summary>
	void StoreHeroData(DataModel.DataModelHero dataModelHero){
		originalHeroData = new DataModel.DataModelHero();
		originalHeroData.animationFrame = dataModelHero.animationFrame;
		originalHeroData.animationName = dataModelHero.animationName;
		originalHeroData.hairColor = dataModelHero.hairColor;
		originalHeroData.parts = (dataModelHero.parts != null) ? new List<DataModel.DataHeroPartSetup>(dataModelHero.parts) : null;
		originalHeroData.skinColor = dataModelHero.skinColor;
	}

	/// <summary>
	/// Linear search by name within one mesh type. The first match wins, and an empty string means
	/// no mesh of that type has that name.
	/// </summary>
	public string GetPartMeshUID(DataModel.MeshType meshType, string partName){
		List<string> uids = MeshManager.Instance.GetMeshIdsByType(meshType);
		foreach(string uid in uids){
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);
			if(mesh.meshName == partName){
				return mesh.uniqueID;
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Called each time the exclusion flash tween completes. On the second call both tweens are
	/// stopped and the buy and sort buttons go back to their teal colour (0, 0.678, 0.659).
	/// </summary>
	public void FinishedTween(GameObject tweener){
		tweenFinishCount++;
		if(tweenFinishCount >= 2){
			iTween.Stop(tweener);
			iTween.Stop (this.gameObject);
			buyButtonObject.GetComponent<UISprite>().color = new Color(0.0f, 0.6784314f, 0.65882355f);
			foreach(Transform child in sortButtonParent){
				(child.gameObject.GetComponent<UISprite>()).color = new Color(0.0f, 0.6784314f, 0.65882355f);
			}
		}
	}

	/// <summary>
	/// Hooked as a colour update callback. It tints the buy button with each value it receives.
	/// </summary>
	public void OnColorUpdated(Color color){
		buyButtonObject.GetComponent<UISprite>().color = color;
	}

	/// <summary>
	/// Entry point for the grid buttons. It always targets the editor hero with the editor checks
	/// turned on.
	/// </summary>
	public void SelectPartFromHeroEditor(DataModel.MeshType meshType, string partName, DataModel.DataHeroPartSetup existingPart = null, bool ignoreUndo = false){
		SelectPart(meshType, partName, existingPart, ignoreUndo, ReferenceManagerSplash.Instance.editorHero, true);
	}

	/// <summary>
	/// Puts a part into a slot, or clears the slot when partName is "clear" or empty, on heroToUse.
	/// When isInEditor is true, locked meshes and excluded combinations are refused and undo
	/// entries are recorded. Only the editor hero (isEditable) records the previous shape and
	/// blocks loads into a busy slot.
	/// </summary>
	public void SelectPart(DataModel.MeshType meshType, string partName, DataModel.DataHeroPartSetup existingPart = null, bool ignoreUndo = false, Hero heroToUse = null, bool isInEditor = false){
		if(heroToUse == null){
			return;
		}
		if(partName == string.Empty){
			partName = "clear";
		}
		string uid = GetPartMeshUID(meshType, partName);
		DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);
		if(isInEditor){
			// A locked mesh can still be applied when existingPart is set, which is how saved
			// heroes restore parts.
			if(mesh != null && !mesh.unlocked && existingPart == null) {
				// Temporary heroes and active tutorials ignore taps on locked items. Otherwise the
				// tap is logged, and the user sees an offline notice or the shape's card when
				// online.
				if(LoginManager.Instance.EditingTempHero || (PopupTutorials.Instance != null && PopupTutorials.Instance.ActiveTutorial != null)){
					return;
				}
				AnalyticsManager.Instance.LogEvent("Hero:Button:LockedShape");
				if(!SocialManager.Instance.m_bIsConnectedToInternet){
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("ConnectionErrorTitle"), lm.GetTextValue("PopupContentShapeLockedOffline"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
				} else if(ShapeExplorer.Instance != null){
					ShapeExplorer.Instance.OpenOnCard(mesh.uniqueID);
				}
				return;
			}
			if(existingPart == null){
				// When any displayed part excludes the new mesh, the choice is refused. Each
				// conflicting part's slot button then pulses and flashes red to show what blocks
				// it.
				List<HeroPart> excluders = GetExcludingParts(uid);
				if(excluders.Count > 0){
					foreach(HeroPart ex in excluders){
						DataModelMesh meshEx = MeshManager.Instance.GetMeshData(ex.meshUid);
						// For example, a conflicting part of type 103 flashes sort button child 4.
						int positionInButtonGroup = (int)(meshEx.meshType) - 100 + 1; // Skin is first
						Transform rewireType = sortButtonParent.GetChild(positionInButtonGroup);
						tweenFinishCount = 0;
						iTween.ScaleTo (rewireType.gameObject, iTween.Hash("scale", new Vector3(1.25f,1.25f,1.25f), "time", 0.5f, "easetype", "easeOutBack", "looptype", "pingPong", "oncomplete", "FinishedTween","oncompleteparams", rewireType.gameObject, "oncompletetarget", this.gameObject ));
						iTween.ValueTo (rewireType.gameObject, iTween.Hash("from", new Color(0.0f, 0.6784314f, 0.65882355f), "to", Color.red, "time", 0.25f, "easetype", "easeOutBack", "looptype", "pingpong", "onupdate", "SetColor"));
					}
					return;
				}
			}
		}
		// Asset key from the type name, e.g. HeroBeard gives "beard"; the weapon slot uses "hand".
		string assetKey = (meshType == DataModel.MeshType.HeroWeapon) ? "hand" : meshType.ToString().Substring(4).ToLower();
		// In the editor, a new choice is ignored while a load for the same slot is still in
		// loadingParts.
		if(isInEditor && LoadingPartInSlot(assetKey)){
			return;
		}
		// Only the editor hero is editable. Other heroes are changed without recording the
		// previous shape, data model entries or loading keys.
		bool isEditable = (heroToUse == ReferenceManagerSplash.Instance.editorHero);
		int idx = ((int)meshType) - 100;
		string currentlySelectedShape = string.Empty;
		if(partName == "clear"){
			// Clearing a slot also drops any pending loading key for this exact part name.
			loadingParts.Remove(assetKey+partName);
			if(meshType == DataModel.MeshType.HeroCostume){
				// In the editor, the cached material is used. For other heroes, the renderer's
				// material is read fresh.
				Material mat = isInEditor ? _heroMat : heroToUse.GetComponentInChildren<Renderer>().material;
				if(isEditable){ 
					if(mat.mainTexture != null){
						// A textured costume is recorded under the renderer object's name as the
						// previous shape. An untextured one is recorded as "clear".
						currentlySelectedShape = heroToUse.GetComponentInChildren<Renderer>().gameObject.name;
						if(isInEditor){ RemoveFromDataModel(DataModel.MeshType.HeroCostume); }
					} else {
						currentlySelectedShape = "clear";
					}
				}
				// After the texture is removed, the renderer is renamed "Base" and given a
				// HeroPart, which is added if missing. The part is reset to one default blue
				// colour (0, 0, 250/255) with no presets.
				mat.mainTexture = null;
				Renderer rend = heroToUse.GetComponentInChildren<Renderer>();
				rend.name = "Base";
				HeroPart part = rend.gameObject.GetComponent<HeroPart>();
				if(part == null){
					part = rend.gameObject.AddComponent<HeroPart>();
				}
				List<Color> colourList = new List<Color>(){ new Color(0f,0f,250f/255f) };
				part.UpdateTexture(colourList, new List<ColorPreset>(), "costume", isEditable);
			}
			else if(meshType == DataModel.MeshType.HeroEffect){
				Animator anim = heroToUse.GetComponent<Animator>();
				if(anim != null){
					bool in3d = anim.GetBool("in3d");
					if(isEditable){
						// The clip playing now is recorded as the previous shape. Heroes flagged
						// in3d keep their animation, and for others the animator moves to "idle".
						if(anim.GetCurrentAnimatorClipInfo(0).Length > 0){
							AnimatorClipInfo currentClip = anim.GetCurrentAnimatorClipInfo(0)[0];
							currentlySelectedShape = currentClip.clip.name;
							if(isInEditor){ RemoveFromDataModel(meshType); }
						}
						if(!in3d){
							ChangeAnimation(anim, "idle");
						}
					} else if(!in3d) {
						anim.Play("idle");
					}				
				}
				heroToUse.animationName = "idle";
			}
			else if(isEditable && displayedParts[idx] != null){
				currentlySelectedShape = displayedParts[idx].name;
				if(isInEditor){ RemoveFromDataModel(meshType); }
				Destroy(displayedParts[idx]);
			}
			RefreshUndoRedoClearButtons();
		}
		else{
			// The loading key blocks this slot until it is removed from loadingParts.
			if(isEditable){ loadingParts.Add(assetKey+partName); }
			if(meshType == DataModel.MeshType.HeroCostume){
				Material mat = isInEditor ? _heroMat : heroToUse.GetComponentInChildren<Renderer>().material;
				if(isEditable){ 
					if(mat.mainTexture != null){
						currentlySelectedShape = heroToUse.GetComponentInChildren<Renderer>().gameObject.name;
						if(isInEditor){ RemoveFromDataModel(DataModel.MeshType.HeroCostume); }
					} else {
						currentlySelectedShape = "clear";
					}
				}
				// The costume is a texture on the hero's renderer, so it is loaded asynchronously
				// onto that renderer instead of being spawned as an object.
				AssetBundles.AssetBundleManager.SetSourceAssetBundleDirectoryBase();
				Renderer heroRend = isInEditor ? ReferenceManagerSplash.Instance.editorHero.GetComponentInChildren<Renderer>() : heroToUse.GetComponentInChildren<Renderer>();
				StartCoroutine(assetBundleLoader.LoadTextureAsync(assetKey, partName, heroRend, existingPart, isEditable));
			}
			else if(meshType == DataModel.MeshType.HeroEffect){
				if(isEditable && heroToUse.GetComponent<Animator>().GetCurrentAnimatorClipInfo(0).Length > 0){
					AnimatorClipInfo currentClip = heroToUse.GetComponent<Animator>().GetCurrentAnimatorClipInfo(0)[0];
					currentlySelectedShape = currentClip.clip.name;
					if(isInEditor){ RemoveFromDataModel(DataModel.MeshType.HeroEffect); }
				}
				if(!isEditable){
					// A non-editable hero jumps to the effect's state. The editable hero
					// crossfades to it unless it is flagged in3d, and its animationName is updated
					// either way.
					heroToUse.GetComponent<Animator>().Play(mesh.meshName);
				}
				else{
					if(!heroToUse.GetComponent<Animator>().GetBool("in3d")){ ChangeAnimation(heroToUse.GetComponent<Animator>(), mesh.meshName); }
					heroToUse.animationName = mesh.meshName;
				}
				// Only new selections are written to the design. Parts being restored already come
				// from it.
				if(existingPart == null && isEditable){
					AddToDataModel(DataModel.MeshType.HeroEffect, mesh.meshName);
				}
				loadingParts.Remove(assetKey+partName);
			}
			else{
				// Replaces the current object in the slot. The new one is spawned asynchronously
				// under the slot's anchor transform, and idx tells the loader which slot it fills.
				if(displayedParts[idx] != null && isEditable){
					currentlySelectedShape = displayedParts[idx].name;
					if(isInEditor){ RemoveFromDataModel(meshType); }
					Destroy(displayedParts[idx]);
				}
				AssetBundles.AssetBundleManager.SetSourceAssetBundleDirectoryBase();
				StartCoroutine(assetBundleLoader.InstantiateGameObjectAsync(assetKey, partName, GetPartParentTransform(meshType, heroToUse), idx, existingPart, isEditable));
			}
		}
		// Undo is recorded only for fresh choices made in the editor. Hair and beard reselect the
		// current hair colour, and other single-coloured parts default to the first preset.
		if(existingPart == null && isInEditor && !ignoreUndo){
			if(SelectedPartHasOneColour()){
				if(meshType == DataModel.MeshType.HeroHair || meshType == DataModel.MeshType.HeroBeard){
					FindAndSelectColourPreset(hairColour);
				}
				else
				{
					SelectColourPreset(presetColourButtons[0]);
				}
			}
			DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
			if(heroDesign != null){
				// lastChange is stamped with DateTime.Now.Ticks.
				heroDesign.lastChange = DateTime.Now.Ticks;
				if(meshType == DataModel.MeshType.HeroCostume){
					// Costume texture names are reduced to the mesh name by removing "_tex", e.g.
					// "robe_tex" becomes "robe", so undo can select the previous costume by name.
					currentlySelectedShape = currentlySelectedShape.Replace("_tex","");
				}
				ShapeManager.Instance.AddToUndo(meshType, partName, currentlySelectedShape);
			}
		}
		RefreshUndoRedoClearButtons();
	}

	/// <summary>
	/// Gives the editor hero a 1-second scale punch of 1.5 and crossfades to the new state over 1.5
	/// seconds. Any running tween on the hero is stopped first.
	/// </summary>
	public void ChangeAnimation(Animator anim, string animationName){
		iTween.Stop(ReferenceManagerSplash.Instance.editorHero.gameObject);
		iTween.PunchScale(ReferenceManagerSplash.Instance.editorHero.gameObject, iTween.Hash("amount", Vector3.one * 1.5f, "time", 1f));
		anim.CrossFade(animationName, 1.5f);
	}

	/// <summary>
	/// False if any enabled preset button shows two different colours. Otherwise true when at least
	/// one button is enabled. With all five disabled, the result is false.
	/// </summary>
	public bool SelectedPartHasOneColour(){
		for(int i = 0; i < 5; i++){
			if(presetColourButtons[i].IsEnabled && presetColourButtons[i].sprites[0].color != presetColourButtons[i].sprites[1].color){
				return false;
			}
		}
		for(int i = 0; i < 5; i++){
			if(presetColourButtons[i].IsEnabled){ return true; }
		}
		return false;
	}

	public void SetSelectedParentsActiveState(bool isActive){
		foreach(GameObject selected in presetSelectedParents){
			selected.SetActive(isActive);
		}
	}

	/// <summary>
	/// The shields cover the buttons that cannot be used: undo or redo when their stack is empty,
	/// and clear and finish when IsHeroEmpty is true. Nothing changes when no ShapeManager exists.
	/// </summary>
	public void RefreshUndoRedoClearButtons(){
		if(ShapeManager.Instance != null){
			undoButtonShield.SetActive(ShapeManager.Instance.undoStates.Count == 0);
			redoButtonShield.SetActive(ShapeManager.Instance.redoStates.Count == 0);
			bool isHeroEmpty = IsHeroEmpty();
			clearButtonShield.SetActive(isHeroEmpty);
			finishButtonShield.SetActive(isHeroEmpty);
		}
	}

	/// <summary>
	/// Prefix match on the keys in loadingParts. For example, the key "hairbob" makes any later
	/// "hair" request wait.
	/// </summary>
	bool LoadingPartInSlot(string assetKey){
		foreach(string assetName in loadingParts){
			if(assetName.StartsWith(assetKey)){
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Maps a slot type to its anchor on the hero, using the editor hero when none is given. The
	/// costume maps to the renderer's own transform. Types without a case, such as skin and effect,
	/// return null.
	/// </summary>
	Transform GetPartParentTransform(DataModel.MeshType meshType, Hero heroToUse = null){
		if(heroToUse == null){ heroToUse = ReferenceManagerSplash.Instance.editorHero; }
		switch(meshType){
			case DataModel.MeshType.HeroBack: return heroToUse.backTransform;
			case DataModel.MeshType.HeroWeapon: return heroToUse.rightHandTransform;
			case DataModel.MeshType.HeroAura: return heroToUse.auraTransform;
			case DataModel.MeshType.HeroBase: return heroToUse.baseTransform;
			case DataModel.MeshType.HeroCostume: return heroToUse.GetComponentInChildren<Renderer>().transform;
			case DataModel.MeshType.HeroHead: return heroToUse.headTransform;
			case DataModel.MeshType.HeroHair: return heroToUse.hairTransform;
			case DataModel.MeshType.HeroEye: return heroToUse.eyeTransform;
			case DataModel.MeshType.HeroNose: return heroToUse.noseTransform;
			case DataModel.MeshType.HeroMouth: return heroToUse.mouthTransform;
			case DataModel.MeshType.HeroEar: return heroToUse.earTransform;
			case DataModel.MeshType.HeroBeard: return heroToUse.beardTransform;
		}
		return null;
	}

	List<string> GetPartsForSlot(DataModel.MeshType meshType){
		List<string> meshList = MeshManager.Instance.GetMeshIdsByType(meshType);
		return meshList;
	}

	/// <summary>
	/// Always searches the editor hero. The costume's HeroPart sits on the renderer object itself.
	/// For other slots, the first HeroPart found under the anchor is returned, including one on the
	/// anchor itself.
	/// </summary>
	public HeroPart GetPartInSlot(DataModel.MeshType meshType){
		HeroPart part = null;
		Transform parentTransform = GetPartParentTransform(meshType);
		if(meshType == DataModel.MeshType.HeroCostume){
			part = parentTransform.gameObject.GetComponent<HeroPart>();
		}
		else
		{
			part = parentTransform.gameObject.GetComponentInChildren<HeroPart>();
		}
		return part;
	}

	/// <summary>
	/// Tapping the preset that is already selected opens the colour picker. Tapping another one
	/// selects it and applies it: hair and beard change the shared hair colour, and other parts
	/// switch to that preset.
	/// </summary>
	public void SetColourPreset(GameObject button, bool ignoreUndo = false){
		if(button.GetComponent<ColourPreset>().selected.activeInHierarchy){
			ShapeManager.Instance.ShowColourPicker();
		}
		else
		{
			SelectColourPreset(button.GetComponent<ColourPreset>());
			// While any part whose object name contains "medusa" is equipped, the hair slot is
			// handled as an ordinary part, and its presets are used instead of the hair palette.
			bool medusaEquipped = false;
			foreach(HeroPart hp in ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>()){
				if(hp.gameObject.name.Contains("medusa")){
					medusaEquipped = true;
				}
			}
			HeroPart part = GetPartInSlot(selectedSlot);
			if(part != null || (selectedSlot == DataModel.MeshType.HeroHair && !medusaEquipped) || selectedSlot == DataModel.MeshType.HeroBeard){
				// Takes the single character after the first '(' in the button name, e.g. "Preset
				// (2)" gives index 2. Only indices from 0 to 9 can be read this way.
				string colourNum = button.name.Substring((button.name.IndexOf('(') + 1),1);
				int colourIdx = int.Parse(colourNum);
				if((selectedSlot == DataModel.MeshType.HeroHair && !medusaEquipped) || selectedSlot == DataModel.MeshType.HeroBeard){
					// Beard changes are recorded as hair undo states, because both slots share
					// hairColour. Every HeroPart on the hero is recoloured with the new hair
					// colour.
					ShapeManager.Instance.AddToUndo(DataModel.MeshType.HeroHair, hairColour);
					hairColour = hairColours[colourIdx];
					foreach(HeroPart hp in ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>()){
						hp.SetColourSkinHair(hairColours[colourIdx], false);
					}
					DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
					if(heroDesign != null && heroDesign.heroData != null){
						heroDesign.heroData.hairColor = DataModelShape.Color32ToSerializableColor(hairColour);
					}
				}
				else{
					// Undo stores each replacement's current target colour and copies of the hue
					// adjustments before the preset is applied, so the part can be restored
					// exactly.
					if(!ignoreUndo){
						Color[] previousValues = new Color[part.crep.Length];
						for(int i = 0; i < previousValues.Length; i++){
							previousValues[i] = part.crep[i].targetColor;
						}
						Adjust_HueSaturateLightness[] previousHues = new Adjust_HueSaturateLightness[part.hue.Length];
						for(int i = 0; i < previousHues.Length; i++){
							previousHues[i] = new Adjust_HueSaturateLightness(part.hue[i]);
						}
						ShapeManager.Instance.AddToUndo(selectedSlot, previousValues, previousHues);
					}
					part.SetColourPreset(colourIdx);
					RefreshUndoRedoClearButtons();
				}
			}
			// The change time is stamped after any preset tap that is not a reopen of the picker,
			// even when nothing was applied.
			DesignInfo heroDesign2 = DesignManager.Instance.GetUserHero();
			if(heroDesign2 != null){
				heroDesign2.lastChange = DateTime.Now.Ticks;
			}
		}
	}

	/// <summary>
	/// Exactly one preset button shows its selected marker: the one passed in. Passing null hides
	/// all of them.
	/// </summary>
	public void SelectColourPreset(ColourPreset preset){
		selectedPreset = preset;
		foreach(ColourPreset p in presetColourButtons){
			p.selected.SetActive(p == preset);
		}
	}

	/// <summary>
	/// Returns -1 when selectedPreset is not one of the preset buttons.
	/// </summary>
	public int GetIdxOfSelectedPresetButton(){
		return Array.IndexOf(presetColourButtons, selectedPreset);
	}

	/// <summary>
	/// Returns the first skin button marked selected, or null when none is selected.
	/// </summary>
	public UIButtonSelectable GetSelectedSkinButton(){
		foreach(Transform skinButton in skinButtonParent){
			UIButtonSelectable buttonScript = skinButton.GetComponent<UIButtonSelectable>();
			if(buttonScript.isSelected){
				return buttonScript;
			}
		}
		return null;
	}

	/// <summary>
	/// Tapping the colour that is already applied opens the picker for a custom shade. Any other
	/// swatch is applied at once.
	/// </summary>
	public void SetSkinColourButtonPressed(UISprite colourSprite){
		if(skinColour == colourSprite.color){
			ShapeManager.Instance.ShowColourPicker();
		}
		else
		{
			SetSkinColour(colourSprite.color);
		}	
	}

	/// <summary>
	/// Records the previous skin colour unless ignoreUndo is set, recolours every HeroPart on the
	/// editor hero as skin, and stores the colour in the user's design when there is one.
	/// </summary>
	public void SetSkinColour(Color colour, bool ignoreUndo = false){
		if(!ignoreUndo){
			ShapeManager.Instance.AddToUndo(DataModel.MeshType.HeroSkin, skinColour);
		}
		skinColour = colour;
		foreach(HeroPart hp in ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>()){
			hp.SetColourSkinHair(colour, true);
		}
		DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
		if(heroDesign != null && heroDesign.heroData != null){
			heroDesign.heroData.skinColor = DataModelShape.Color32ToSerializableColor(skinColour);
		}
		RefreshUndoRedoClearButtons();
	}

	/// <summary>
	/// Applies a hair colour without recording undo or refreshing the shields.
	/// </summary>
	public void SetHairColour(Color colour){
		hairColour = colour;
		foreach(HeroPart hp in ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>()){
			hp.SetColourSkinHair(colour, false);
		}
		DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
		if(heroDesign != null && heroDesign.heroData != null){
			heroDesign.heroData.hairColor = DataModelShape.Color32ToSerializableColor(hairColour);
		}
	}

	/// <summary>
	/// Empties the editor hero. When addUndo is true and design data exists, a copy of the current
	/// hero goes onto the undo stack first, with a null parts list copied as an empty one.
	/// </summary>
	public void ResetHero(bool addUndo = true){
		DesignInfo design = DesignManager.Instance.GetUserHero();
		if(addUndo && design != null && design.heroData != null){
			DataModel.DataModelHero heroData = DesignManager.Instance.GetUserHero().heroData;
			DataModel.DataModelHero copiedHeroData = new DataModel.DataModelHero();
			copiedHeroData.animationFrame = heroData.animationFrame;
			copiedHeroData.animationName = heroData.animationName;
			copiedHeroData.hairColor = heroData.hairColor;
			copiedHeroData.parts = new List<DataModel.DataHeroPartSetup>((heroData.parts != null) ? heroData.parts : new List<DataModel.DataHeroPartSetup>());
			copiedHeroData.skinColor = heroData.skinColor;
			ShapeManager.Instance.AddToUndo(copiedHeroData);
		}
		// Clears every slot that has a displayed object, passing ignoreUndo so that the whole
		// reset is one undo step.
		for(int i = 0; i < displayedParts.Length; i++){
			if(displayedParts[i] != null){
				SelectPart((DataModel.MeshType)(i+100), "clear", null, true, ReferenceManagerSplash.Instance.editorHero, true);
			}
		}
		// The costume and the effect are cleared separately because they live on the renderer
		// material and the animator, not in displayedParts.
		SelectPart(DataModel.MeshType.HeroCostume, "clear", null, true, ReferenceManagerSplash.Instance.editorHero, true);
		SetSkinColour(Color.white, true);
		SelectPart(DataModel.MeshType.HeroEffect, "clear", null, true, ReferenceManagerSplash.Instance.editorHero, true);
		ReferenceManagerSplash.Instance.editorHero.Clear(true);
		// The refresh is delayed so that it runs after Unity's end-of-frame Destroy has removed
		// the cleared parts, which lets IsHeroEmpty see the hero as empty.
		if(addUndo)
		{
			Invoke("RefreshUndoRedoClearButtons", 0.25f);
		}
	}

	/// <summary>
	/// True while any load onto the editable hero still has its key in loadingParts.
	/// </summary>
	public bool ArePartsLoading()
	{
		if(loadingParts.Count > 0){
			return true;
		}
		return false;
	}
}
