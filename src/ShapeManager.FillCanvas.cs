/*
 * Loads a saved design into the editor canvas. FillCanvasAndGoToEditor loads a TTF font store
 * scene when text needs one, sets the background, then runs CheckForContentToDownload and
 * RequestContentIfRequired before filling the canvas. CheckForContentToDownload builds meshes for
 * text shapes and collects the IDs of meshes that are not loaded into the shared missingMeshes
 * list. RequestContentIfRequired then either reports those IDs as an offline error or requests
 * them from the server. FillCanvas adds the shapes, rebuilds boolean (CSG) results from their
 * source shapes one at a time, and resets editor state such as shape IDs, autosave timers and the
 * undo stack.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SmartLocalization;
using QrCodeUnity;
using CsgUnityMaster;
using AssetBundles;
using BabylonExport.Entities;
using DataSerialization;
using DataModel;
using UnityEngine.Rendering;
using System.Linq;


public partial class ShapeManager : MonoBehaviour
{
	/// <summary>
	/// Coroutine that prepares fonts and content and then fills the canvas. If meshes are being
	/// requested from the server it ends after the request without filling. If content is missing
	/// while offline it leaves the editor instead.
	/// </summary>
	public IEnumerator FillCanvasAndGoToEditor(GameObject parentObject, GameObject caller, bool goToEditor = true)
	{
		// The font scan, the culling of empty text shapes and the font-scene load happen only
		// while no TTFTextFontStore exists. A later load skips all three, including the culling.
		if (TTFTextFontStore.Instance == null)
		{
			bool containsText;
			bool containsChineseFont;
			int i;

			containsText = false;
			containsChineseFont = false;

			// Walking backwards lets RemoveAt drop an entry without shifting the entries still to
			// be visited.
			for (i = dataShapes.Count -1; i >= 0; i--)
			{
				DataModelShape dataModelShape = dataShapes[i];
				if(dataModelShape.modelBase.isText)
				{
					if(dataModelShape.modelBase.text == null || dataModelShape.modelBase.text.Trim() == string.Empty)
					{
						Debug.Log("Culling non-text");
						dataShapes.RemoveAt(i); // remove empty text shapes in components
					}
					else
					{
						containsText = true;

						// A shape using any of these font families forces the Chinese font store
						// below, whatever the UI language is.
						if (dataModelShape.modelBase.fontName.StartsWith("FangSong")                 ||
							dataModelShape.modelBase.fontName.StartsWith("Microsoft YaHei")          ||
							dataModelShape.modelBase.fontName.StartsWith("KaiTi")
							)
						{
							containsChineseFont = true;
						}
					}
				}
			}

			// The Chinese store loads for image maker runs, for Chinese fonts, or for any text
			// under a culture whose code starts with "zh". Other text loads the regular store.
			// With no text and none of these cases, no font scene is loaded.
			if (SocialManager.Instance.isImageMaker || containsChineseFont || (containsText && (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh"))))
			{
				yield return AssetBundleManager.LoadLevelAsync("scene_font_store_chinese", "TTFTextFontStoreChinese", true);
				TextPanelState.Instance.chineseFontsUsed = true;
			}
			else if(containsText)
			{
				// Only the regular store resets the asset bundle source directory before loading.
				AssetBundleManager.SetSourceAssetBundleDirectoryBase();
				yield return AssetBundleManager.LoadLevelAsync("scene_font_store", "TTFTextFontStore", true);
				TextPanelState.Instance.chineseFontsUsed = false;
			}

			if(containsText)
			{
				// The scene load can finish before the store's instance registers, so this polls
				// once per frame until it exists. TextPanelState is then refreshed for the current
				// language.
				while (TTFTextFontStore.Instance == null)
				{
					yield return null;
				}

				TextPanelState.Instance.OnLanguageChanged(LanguageManager.Instance);
			}
		}
			
		// Hero designs get a fixed gradient. Every other type applies the saved bgColor, or a
		// fixed default string when none was saved, to both the selected color button and the
		// background.
		if (editCanvasSaveInfo.designType == EnuDesignType.Hero)
		{
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = new Color (1f, 218f / 255f, 141f / 255f);
			ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = new Color (244f / 255f, 203f / 255f, 116f / 255f);
		}
		else
		{

			
			string bgColor = editCanvasSaveInfo.bgColor != null? editCanvasSaveInfo.bgColor : "81c7c5";
			DesignManager.Instance.UpdateSelectedBgColorButton(bgColor);
			DesignManager.Instance.SetBackgroundColor(bgColor);
		}

		bool waitForContent = false;
        // CheckForContentToDownload must run first because it fills missingMeshes.
        // RequestContentIfRequired reads that list and then either clears it or sends it to the
        // server.
        CheckForContentToDownload(editCanvasSaveInfo.shapeList);
        bool loadFailed = false;
		waitForContent = RequestContentIfRequired(caller, goToEditor, out loadFailed);

		// If waitForContent is true, a server request is pending, so neither branch runs and the
		// canvas is not filled here. Image maker runs hand off to ProductCreator.FinishLoading
		// instead of FillCanvas. With goToEditor false outside the image maker, nothing is filled.
		if (waitForContent==false && loadFailed==false)
		{			
			if (SocialManager.Instance.isImageMaker)
			{		
				DesignManager.Instance.TurnOnEditorLights ();				
				StartCoroutine (ProductCreator.Instance.FinishLoading (parentObject));
			}
			else if (goToEditor)
			{
				if (SelectedGalleryItem.Instance && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
				{
					DesignManager.Instance.selectedGalleryItemRoot.SetActive (false);
				}				

				// Waiting for FillCanvas makes FinishGoingToEditor run only after the shapes, the
				// boolean results and any pending evaluations are done.
				yield return StartCoroutine(FillCanvas(parentObject, true));
				DesignManager.Instance.FinishGoingToEditor (true);
			}

		}
		else if (loadFailed)
		{	
			// This branch is reached offline with missing meshes. The popup was already shown in
			// RequestContentIfRequired, so this only leaves the editor and hides both loading
			// indicators.
			DesignManager.Instance.LeaveEditor(false,false,true,false,null,false,false, false);

			if (SelectedGalleryItem.Instance)
			{
				SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
			}
			DesignManager.Instance.HideLoadingIndicator();
		}
	}

    /// <summary>
    /// Text shapes are handled by rebuilding the shared Text3d mesh from each shape's text and
    /// storing a copy under the shape's meshUID. For other shapes not produced by a boolean, it
    /// tries to load base mesh data and adds the meshUID to missingMeshes if the data still isn't
    /// loaded. Gears designs skip all of this. Entries build up in missingMeshes across calls until
    /// RequestContentIfRequired clears or requests them.
    /// </summary>
    public void CheckForContentToDownload(List<DataModelShape> shapeList)
    {
        if (GetDesign().designType == EnuDesignType.Gears)
        {
            return;
        }

       foreach (DataModelShape shape in shapeList)
        {  
            if (shape.modelBase.isText)
            {
                string text = shape.modelBase.text;
                string fontName = shape.modelBase.fontName;
                string meshUID = shape.modelBase.meshUID;

                if (text != string.Empty)
                {
                    // Text3d is one object reused for every text shape, so its mesh is copied out
                    // below before the next shape rebuilds it.
                    TTFText textObj = Text3d.GetComponent<TTFText>();
                    //logo had trebuchet
                    if (fontName == string.Empty || fontName == "Trebuchet MS (Regular)")
                    {
                        fontName = "Arial (Bold)";
                    }
                    else if(fontName == "#44 Font (Regular)")
					{
						fontName = "Font #44 ME (Regular)";
                    }

                    // An empty or Trebuchet font name maps to Arial (Bold), and the "#44 Font"
                    // name maps to its new form. The mapped name is given only to the text object;
                    // shape.modelBase.fontName keeps the saved value.
                    textObj.FontId = fontName;

                    // For fonts outside these families, every character below 32 or at or above
                    // 127 becomes a space. Replace swaps all copies of that character at once and
                    // keeps the length, so the index stays valid. Example: "Café\n" becomes "Caf"
                    // followed by two spaces.
                    if (!fontName.StartsWith("FangSong") && !fontName.StartsWith("Microsoft YaHei") && !fontName.StartsWith("Microsoft KaiTi")) // replace invalid characters
                    {						
						for (int t = 0; t < text.Length; t++)
						{
							if (((int)text[t] < 32) || ((int)text[t] >= 127))
							{
								text = text.Replace (text [t], ' ');
							}
						}
                    }

					// The cleaned text is written back into the shape, so the saved model matches
					// the mesh that gets built.
					shape.modelBase.text = text;
					textObj.Text = text;
					textObj.RebuildMesh();

                    // If no mesh record exists, one is created as a text mesh under the shape's
                    // meshUID. An existing record must already be marked as text; otherwise the
                    // shape is skipped and that mesh data is left untouched.
                    DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(meshUID);
					if (dataModelMesh == null)
					{
						dataModelMesh = new DataModelMesh();
						dataModelMesh.meshName = "Text";
						dataModelMesh.localisedName = "Text";
						dataModelMesh.uniqueID = (meshUID);
						dataModelMesh.tagDatas = new List<DataModelTag>();

						dataModelMesh.isText = true;

						MeshManager.Instance.AddMeshData(dataModelMesh);
					}

					if (!dataModelMesh.isText)
					{
						Debug.LogError("Mesh data id found for text object, but existing mesh isn't text - would be overwritten");
						continue;
					}

					// the newly generated mesh from text should be stored in the data model mesh
					Mesh tmpMesh = Text3d.GetComponent<MeshFilter>().mesh;
					tmpMesh.name = "Text3d " + text;

					// Cloning gives the data model its own arrays, so later Text3d rebuilds for
					// other shapes don't change this shape's stored geometry.
					dataModelMesh.isBaseDataLoaded = true;
					dataModelMesh.vertices = (Vector3[])tmpMesh.vertices.Clone();
					dataModelMesh.uv = (Vector2[])tmpMesh.uv.Clone();
					dataModelMesh.triangles = (int[])tmpMesh.triangles.Clone();

					dataModelMesh.ExtractOutlineFromText(textObj);
				}
            }
            else
            {
                // Shapes listing createdByShapes are rebuilt by the boolean step in FillCanvas, so
                // their meshes aren't fetched here.
                if (shape.modelBase.createdByShapes == null || shape.modelBase.createdByShapes.Count == 0)
                {
                    // An empty meshUID, or one already listed, is skipped, so each missing ID
                    // appears once in the list.
                    if (shape.modelBase.meshUID != string.Empty && !missingMeshes.Contains(shape.modelBase.meshUID))
                    {
                        DataModelMesh meshData = MeshManager.Instance.GetMeshData(shape.modelBase.meshUID);
                        if (meshData != null && meshData.isBaseDataLoaded == false)
                        { 
                             meshData.GetBaseData(true); //note that this can cause falsepositives - that the mesh shows as loaded when it hasn't
                        }

                        // A mesh counts as missing when no record exists, or when base data is
                        // still not loaded after GetBaseData.
                        if (meshData == null || meshData.isBaseDataLoaded == false) // this flag isn't set properly for the data loaded from the asset bundles
                        {
                            missingMeshes.Add(shape.modelBase.meshUID);
                        }
                        else if (meshData == null)
                        {
                            Debug.LogError("null mesh " + shape.modelBase.meshUID);
                        }

                    }
                }
            }
        }
    }
        
	/// <summary>
	/// Returns true when a server request for missing meshes was started and the caller must wait.
	/// Returns false when there is nothing to fetch or when the load failed; loadFailed tells those
	/// two cases apart. Offline outside the image maker, any missing meshes produce a popup, set
	/// loadFailed and clear the list, so the method then returns false.
	/// </summary>
	public bool RequestContentIfRequired(GameObject caller, bool goToEditor,  out bool loadFailed)
	{
		loadFailed = false;

		if (SocialManager.IsConnectedToInternet == false && SocialManager.Instance.isImageMaker == false)
		{
            // numErrors counts the kinds of missing content and selects the popup wording. Under
            // Maker3D the popups use localised texts; otherwise they use fixed English ones.
            int numErrors = 0;
            if (missingMeshes.Count > 0)
            {
                numErrors++;
            }

            if (numErrors>0)
            {
                if(numErrors>1)
                {
                    // shapes and meshes are missing
                    if (SocialManager.Instance.application == EnuApplication.Maker3D)
                    {
                        LanguageManager lm = LanguageManager.Instance;

                        PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle68"), lm.GetTextValue("PopupContent53"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message, string.Empty, string.Empty);
                    }
                    else
                    {
                        // load design error
                        PopupManager.Instance.ShowInfoPopup("Load Design Error", "Unfortunately some assets are missing and cannot be obtained from the server without network connection.", "OK", null, string.Empty, PopupType.message, string.Empty, string.Empty);
                    }
                }
                else
                {
                    // shapes or meshes are missing
                    if (SocialManager.Instance.application == EnuApplication.Maker3D)
                    {
                        LanguageManager lm = LanguageManager.Instance;

                        if (missingMeshes.Count > 0)
                        { 
                            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle42"), lm.GetTextValue("PopupContent54"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message, string.Empty, string.Empty);
                        }
						else
                        { 
							PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle42"), lm.GetTextValue("PopupContent56"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message, string.Empty, string.Empty);
						}

                    }
                    else
                    {
                        // The message says "shapes" when meshes are missing and "videos"
                        // otherwise.
                        string missingDataType = missingMeshes.Count > 0 ? "shapes" : "videos";
                        PopupManager.Instance.ShowInfoPopup("Getting Data Error", "Unfortunately some " + missingDataType + " are missing and cannot be obtained from the server without network connection.", "OK", null, string.Empty, PopupType.message, string.Empty, string.Empty);
                    }
                   
                }
                loadFailed = true;
                // Clearing the list here makes the count check below return false, so the caller
                // reads loadFailed instead of waiting.
                missingMeshes.Clear();
            }           
        }

        if (SocialManager.Instance.isImageMaker && SocialManager.IsConnectedToInternet == false)
        {
            Debug.Log("Requesting meshes when not connected to the internet! Should check to see if the file exported, or if this killed the export, or what");
        }

        if (missingMeshes.Count == 0)
        {
            return false;
        }

        if (missingMeshes.Count > 0)
        {
            // All missing IDs go to the server in one comma-separated request tied to the design's
            // globalUID. For example, IDs "a1" and "b2" are sent as "a1,b2". The flag set next
            // marks that a response is expected.
            string joinedString = string.Join(",", missingMeshes.ToArray());

            SocialManager.Instance.GetMissingMeshes(false, editCanvasSaveInfo.globalUID, joinedString, caller, true);
            bIsWaitingForMissingMeshes = true;
        }
		
		return true;
	}

	/// <summary>
	/// Progress callback for PerformCSG; it returns true whatever the progress is. On error it
	/// shows a localised message and sets errorInCSG, which FillCanvas resets before each CSG call
	/// and checks afterwards.
	/// </summary>
	private bool CsgProgressHandler (float progress, bool error)
	{
		if (error)
		{
			Debug.Log("Got fail from CSG code in ShapeManager");
			ShowMessageAtTop (LanguageManager.Instance.GetTextValue ("EditorScreenBooleanFail"), string.Empty);
			errorInCSG = true;
		}

		return true;
	}

	/// <summary>
	/// Starts FillCanvas with collision creation on and returns at once, so the caller cannot wait
	/// for it to finish.
	/// </summary>
	public void StartFillCanvas(GameObject parentObject = null)
	{
		StartCoroutine(FillCanvas(parentObject));
	}

	/// <summary>
	/// Builds a world-space axis-aligned box around the display mesh by transforming all eight
	/// corners of its local bounds, not just the min and max, so rotation is accounted for.
	/// Example: a unit cube rotated 45 degrees about Y spans about 1.414 in world X and Z.
	/// FillCanvas compares the squared size of the result when choosing a style master.
	/// </summary>
	public Bounds RendererBoundsFromMeshBounds(ViewShape viewShape)
	{
		//Get the local space bounds, works with renderer and filter
		viewShape.meshForDisplay.RecalculateBounds();
		// RecalculateBounds runs first, so these local bounds reflect the mesh's current vertices.
		var localBounds = viewShape.meshForDisplay.bounds;

		//Get the world position of the center of our bounds
		var wolrdSpaceCenter =
			viewShape.transform.localToWorldMatrix.MultiplyPoint(localBounds.center);

		//Create a new world space aligned bounds
		var worldSpaceBounds = new Bounds(wolrdSpaceCenter, Vector3.zero);


		//Now just encapsulate the 8 points of the local bounds,
		//after we have converted them to world space
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + localBounds.extents));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center - localBounds.extents));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(1, 1, -1), localBounds.extents)));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(1, -1, 1), localBounds.extents)));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(-1, 1, 1), localBounds.extents)));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(1, -1, -1), localBounds.extents)));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(-1, 1, -1), localBounds.extents)));
		worldSpaceBounds.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(
			localBounds.center + Vector3.Scale(new Vector3(-1, -1, 1), localBounds.extents)));

		return worldSpaceBounds;
	}

    // this is where the shapes/meshes/bytestreams will become printable
    public IEnumerator FillCanvas(GameObject parentObject, bool createCollision = true)
	{ 
        // lastChange is saved here and restored near the end, so adding shapes during the load
        // does not count as an edit.
        long lastChangeTime = editCanvasSaveInfo.lastChange;

        currentShapeAction = ShapeActionType.Loading;

        // Both boolean lists are cleared, so only entries queued during this fill are processed
        // below.
        shapesToGenerateByBoolean.Clear();
        shapeIDsCreatedByBoolean.Clear();

        if (SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType == EnuProductType.BabylonMeshFromDesign)
        {
            // only one shape not yet generated is created per pass
            // that keeps peak memory usage down

            foreach (DataModelShape dataModelShape in dataShapes)
            {
                // The meshUID recorded after AddShape makes the next call pick the following
                // shape. Keyframe 0 is first set to position 0, scale 20 and all rotations 0.
                if (ProductCreator.Instance.meshesGenerated.Contains(dataModelShape.modelBase.meshUID))
                {
                    continue;
                }

                // override everything
                dataModelShape.modelBase.keyframes[0].positionX = 0;
                dataModelShape.modelBase.keyframes[0].positionY = 0;
                dataModelShape.modelBase.keyframes[0].positionZ = 0;

                dataModelShape.modelBase.keyframes[0].scaleX = 20;
                dataModelShape.modelBase.keyframes[0].scaleY = 20;
                dataModelShape.modelBase.keyframes[0].scaleZ = 20;

                dataModelShape.modelBase.keyframes[0].rotation = 0;
                dataModelShape.modelBase.keyframes[0].snapRotationX = 0;
                dataModelShape.modelBase.keyframes[0].snapRotationY = 0;
                dataModelShape.modelBase.keyframes[0].snapRotationZ = 0;

                AddShape(dataModelShape, parentObject, false, false, true, true);
                ProductCreator.Instance.meshesGenerated.Add(dataModelShape.modelBase.meshUID);
                break;

            }
        }
        else
        {
            // Iterating a ToArray snapshot keeps the enumeration valid even if dataShapes changes
            // during AddShape.
            foreach (DataModelShape dataModelShape in dataShapes.ToArray())
            {
                AddShape(dataModelShape, parentObject, false, false, true, createCollision);
            }
        }

        // evaluatedShapes stops a source shape from being evaluated twice across all boolean
        // results. failedShapes collects the results whose CSG did not produce a shape.
        List<int> evaluatedShapes = new List<int>();
        List<DataModelShape> failedShapes = new List<DataModelShape>();
        // Each pass handles at most one queued result: the inner foreach stops at the first entry
        // that has a master and has all its sources loaded. If that entry is built and added, it
        // is removed and the loop repeats. If no entry qualifies, CSG fails, or AddShape returns
        // null, the loop ends and the rest stay queued.
        while (shapesToGenerateByBoolean.Count > 0)
        {
            DataModelShape generated = null;
            GameObject generatedObject = null;
            foreach (DataModelShape dms in shapesToGenerateByBoolean)
            {
                GameObject master = null;
                List<ViewShape> viewShapesToMerge = new List<ViewShape>();

                string ids = string.Empty;
                List<int> createdByShapes = dms.modelBase.createdByShapes;

                // if the first shape created by only one shape then work back up to the shape that has more than one shape to csg with
                while (createdByShapes.Count == 1)
                {
                    // Example: if result 7 came from [5] and shape 5 came from [2, 3], the walk
                    // ends at [2, 3], so shapes 2 and 3 are combined. The walk stops early if a
                    // single source isn't found.
                    GameObject go = GetShapeById(createdByShapes[0]);
                    if (go != null && go.GetComponent<ViewShape>() != null)
                    {
                        createdByShapes = go.GetComponent<ViewShape>().dataModelShape.modelBase.createdByShapes;
                    }
                    else
                    {
                        break;
                    }
                }

                foreach (int id in createdByShapes)
                {
                    ids += id + "-";
                }

                // A saved booleanMaster ID wins. Otherwise the first found source with a CSG
                // modifier becomes the master.
                if (dms.modelBase.booleanMaster != 0)
                {
                    master = GetShapeById(dms.modelBase.booleanMaster);
                }

                foreach (int id in createdByShapes)
                {
                    GameObject go = GetShapeById(id);
                    if (go != null && go.GetComponent<ViewShape>() != null)
                    {
                        ViewShape viewShape = go.GetComponent<ViewShape>();
                        viewShapesToMerge.Add(viewShape);
                        if (master == null && viewShape.dataModelShape.GetCSGType() != ModifierType.None)
                        {
                            master = viewShape.gameObject;
                        }

                        // the shapes that created this one need to have
                        // their objects evaluated, transformed and CSG'ed
                        // so that their MeshColliders are updated
                        if (!evaluatedShapes.Contains(viewShape.dataModelShape.modelBase.shapeID))
                        {
                            // Each source's collision object gets a CSGObject if it lacks one,
                            // because PerformCSG below runs on these components and takes these
                            // objects as inputs.
                            evaluatedShapes.Add(viewShape.dataModelShape.modelBase.shapeID);
                            viewShape.EvaluateShape(currentTime, true);

                            CSGObject viewShapeCSGObject = viewShape.collisionObject.GetComponent<CSGObject>();
                            if (viewShapeCSGObject == null)
                            {
                                viewShapeCSGObject = viewShape.collisionObject.AddComponent<CSGObject>();
                            }
                        }
                    }
                }

                // An entry with no master is skipped. If no other entry qualifies, the outer loop
                // then ends.
                if (master == null && viewShapesToMerge.Count > 0)
                {
                    Debug.Log("Skipping as no master found");
                    continue;
                }

                // ensure that all the shapes required for merging have loaded
                if (createdByShapes.Count != viewShapesToMerge.Count)
                {
                    continue;
                }
                bool createdShape = false;
                errorInCSG = false;

                // Only results with two or more sources are combined. A single source left after
                // the walk keeps createdShape false, so the entry goes to failedShapes.
                if (createdByShapes.Count > 1)
                {
                    ViewShape masterViewShape = master.GetComponent<ViewShape>();
                    CSGObject masterCsgObject = masterViewShape.collisionObject.GetComponent<CSGObject>();
                    ModifierType modifierType = masterViewShape.dataModelShape.GetCSGType();

                    ViewShape styleMasterViewShape = null;
                    GameObject styleMaster = GetShapeById(dms.modelBase.booleanStyleMaster);
                    if (styleMaster != null)
                    {
                        styleMasterViewShape = styleMaster.GetComponent<ViewShape>();
                    }

                    float styleMasterBoundsSqrMagnitude = 0;

                    List<GameObject> objectsToMerge = new List<GameObject>();
					List<GameObject> objectsToUnion = new List<GameObject>();
                    CSGObject unionMaster = null;

                    foreach (ViewShape viewShape in viewShapesToMerge)
                    {
                        // Without a saved booleanStyleMaster, one is chosen here. For a
                        // subtractive master it is the master itself. For a smart minus it is the
                        // first source, replaced while the pick is still the master, by any group
                        // king, or by a non-master source with larger world bounds unless the
                        // current pick is a group king. Example: world sizes (1,1,1) and (2,1,1)
                        // give squared magnitudes 3 and 6, so the second wins.
                        if (dms.modelBase.booleanStyleMaster == 0)
						{
                            // adding any subtractive shape to a smart minus makes it the master shape
                            if (
                                (modifierType == ModifierType.Substractive && viewShape == masterViewShape) || 
                                (modifierType == ModifierType.MinusSmart        && (
                                                                                     styleMasterViewShape == null                            || 
                                                                                     styleMasterViewShape == masterViewShape                 || 
                                                                                     viewShape.dataModelShape.modelBase.isGroupKing          || 
                                                                                     (!styleMasterViewShape.dataModelShape.modelBase.isGroupKing &&
                                                                                      viewShape != masterViewShape && 
                                                                                      RendererBoundsFromMeshBounds(viewShape).size.sqrMagnitude > styleMasterBoundsSqrMagnitude)
                                                                                    )
                                )
                               )
							{       
								styleMasterViewShape = viewShape;
								styleMasterBoundsSqrMagnitude = RendererBoundsFromMeshBounds(viewShape).size.sqrMagnitude;
							}
						}


					    // When the master belongs to a group, sources in that group go to the
					    // union list, the others go to the merge list, and the master's own
					    // CSGObject becomes the union target. When the master has no group,
					    // grouped non-master sources are unioned and everything else, including
					    // the master, is merged.
					    if (masterViewShape.dataModelShape.modelBase.groupUID != string.Empty)
					    {
						    if (viewShape.dataModelShape.modelBase.groupUID == masterViewShape.dataModelShape.modelBase.groupUID)
						    {
							    objectsToUnion.Add(viewShape.collisionObject);        
						    }
						    else
						    {
							    objectsToMerge.Add(viewShape.collisionObject);    
						    }

						    if (viewShape == masterViewShape)
						    {
							    unionMaster = viewShape.collisionObject.GetComponent<CSGObject>();
						    }
					    }
					    else if (viewShape != masterViewShape && viewShape.dataModelShape.modelBase.groupUID != string.Empty)
					    {
						    objectsToUnion.Add(viewShape.collisionObject);
					    }
                        else
					    {
						    objectsToMerge.Add(viewShape.collisionObject);
					    }
                    }

					// Without a style master, the CSG master also supplies the style.
					if (styleMasterViewShape == null)
					{
						Debug.Log("style master not found - using csg master");
						styleMasterViewShape = masterViewShape;
					}

                    if (MeshManager.Instance.GetMeshData(dms.modelBase.meshUID) != null)
                    {
                        //if the mesh has already been created then the code below is unnecessary
                        createdShape = true;
                    }
                    else if(createdByShapes.Count > 1)
					{
						Debug.Log("Performing CSG on master " + master.name + " color " + master.GetComponent<Renderer>().material.color + " style master " + styleMasterViewShape.name);
						Debug.Log("objects to union " + objectsToUnion.Count + " unionMaster " + unionMaster);

						//if only 1 object required merge set up union
						if (objectsToMerge.Count == 0)
						{
							// If nothing is left to merge, the union list becomes the merge list,
							// so a whole group is combined by the main operation rather than by a
							// union.
							objectsToMerge.AddRange(objectsToUnion);
							objectsToUnion.Clear();
						}

						// Two or more union objects are first unioned into unionMaster, which is
						// the master's CSGObject or else the first listed, after removing it from
						// its own inputs. finally adds unionMaster to the merge list whether or
						// not the union succeeded, even if the coroutine stops early; a failed
						// union then blocks the merge below.
						if (objectsToUnion.Count >= 2)
						{
							if (unionMaster == null)
							{
								unionMaster = objectsToUnion[0].GetComponent<CSGObject>();
							}
							Debug.Log(" unionMaster.name " + unionMaster.name);
							objectsToUnion.Remove(unionMaster.gameObject);

							bool unionedGroup = false;
							try
							{
								errorInCSG = false;

								yield return StartCoroutine(
									unionMaster.PerformCSG(
										CsgOperation.ECsgOperation.Union,
										objectsToUnion.ToArray<GameObject>(),
										CsgProgressHandler,
										true));
							}
							finally
							{
								if (errorInCSG == false)
								{
									unionedGroup = true;
								}
								objectsToMerge.Add (unionMaster.gameObject);
							}

							if (unionedGroup==false)				
							{			
								errorInCSG = true;
								Debug.Log("Error performing CSG union");
							}
						}
						else 
						{
							// With fewer than two union objects, they are merged directly into the
							// master instead.
							foreach (GameObject go in objectsToUnion)
							{
							    objectsToMerge.Add(go);    
							}
						}

						Debug.Log("objects to merge " + objectsToMerge.Count);

						if (errorInCSG == false)
						{
							try
							{
								// The master's modifier picks the operation: Substractive gives
								// Substraction, MinusSmart gives SmartSubstraction, and any other
								// type gives Addition.
								CsgOperation.ECsgOperation operation = 
									(masterViewShape.dataModelShape.GetCSGType() == ModifierType.Substractive) ?
										CsgOperation.ECsgOperation.Substraction :
										((masterViewShape.dataModelShape.GetCSGType() == ModifierType.MinusSmart) ?
									 CsgOperation.ECsgOperation.SmartSubstraction :
									 CsgOperation.ECsgOperation.Addition);

								yield return StartCoroutine(
									masterCsgObject.PerformCSG(
										operation,
										objectsToMerge.ToArray<GameObject>(),
										CsgProgressHandler,
										false));
							}
							finally
							{
								// createdShape is set only when no CSG error was reported.
								// CreateMeshFromBoolean then receives the master, the style
								// master, the sources and the result's meshUID.
								if (errorInCSG == false)
								{
									createdShape = true;
								}
							}
						}

						if (createdShape)
						{
							Debug.Log("Finished processing CSG for master " + master.name + " at " + master.transform.position + " evaluationPending was " + masterViewShape.evaluationPending + " style master " + styleMasterViewShape);

							CreateMeshFromBoolean(masterViewShape, styleMasterViewShape, createdByShapes, dms.modelBase.meshUID);
						}
					}

					// The version is read from appVersion by taking character 1, then a dot, then
					// everything from index 3 with its dots removed. Example: "v3.8.6" gives 3.86.
					// float.Parse here uses the invariant culture's decimal separator.
					float version =
						(editCanvasSaveInfo.appVersion != null && editCanvasSaveInfo.appVersion.Length > 3) ?
							float.Parse(editCanvasSaveInfo.appVersion.Substring(1, 1) + "." + editCanvasSaveInfo.appVersion.Substring(3).Replace(".", string.Empty), System.Globalization.CultureInfo.InvariantCulture) :
							0;
					

					Debug.Log("Design app version is " + version);

					// there was an error with the transform matrix post version 3.8.6 in that it always placed the
					// shape into its master space but did not account for other shapes
					// still applied on Windows and Mac before 3.9.0
					if (!IsAppVersionAtLeast(editCanvasSaveInfo.appVersion, 3, 8, 6))
					{
						// Vector3.zero converts to a Vector4 with w 0, so the first product is
						// zero and the offset equals the negated translation of childToBase.
						// Example: a translation of (2, 0, -1) gives (-2, 0, 1), which is applied
						// at currentTime as an extra transform on the result.
						Matrix4x4 childToBase = styleMasterViewShape.transform.worldToLocalMatrix * masterViewShape.transform.localToWorldMatrix;
						Vector3 unassignedPositionMatrix = (Vector3)(childToBase * Vector3.zero) - childToBase.MultiplyPoint(Vector3.zero);

						dms.ModifyExtraTransformMatrix(currentTime, Matrix4x4.Translate(unassignedPositionMatrix));
					}

					if (SocialManager.Instance.isImageMaker)
					{
						// In the image maker, the result keeps the style master's world-to-local
						// matrix in booleanTransformMatrix.
						dms.booleanTransformMatrix = styleMasterViewShape.transform.worldToLocalMatrix;
					}
				}
				
				// generated is set even when CSG fails. The entry is removed from the queue only
				// if a GameObject was also created, so a failure ends the outer loop.
				generated = dms;
				
				if (createdShape)
                {
                    // The ID goes into shapeIDsCreatedByBoolean before AddShape builds the
                    // result's object.
                    shapeIDsCreatedByBoolean.Add(dms.modelBase.shapeID);

                    generatedObject = AddShape(dms, parentObject, false, false, true, true);
                }
                else
                {
                    // can try to generate this one later
                    failedShapes.Add(dms);
                }

                break;
            }
            
            if (generated != null && generatedObject != null)
            {
                shapesToGenerateByBoolean.Remove(generated);
            }
            else
            {
                break;
            }
        }

        // Failed results are appended to whatever is still queued, and every leftover entry is
        // cleaned up below.
        shapesToGenerateByBoolean.AddRange(failedShapes);
        if (shapesToGenerateByBoolean.Count > 0)
        {
            Debug.Log("Failed to generate all shapes - " + shapesToGenerateByBoolean.Count);

            // ensure the shapes are removed from shapes createdByBoolean
            foreach (DataModelShape failedDms in shapesToGenerateByBoolean)
            {
                // Each source of a leftover entry loses its merged flag and its CSG modifier and
                // is re-evaluated, so it shows as an ordinary shape.
                foreach (int id in failedDms.modelBase.createdByShapes)
                {
                    GameObject go = GetShapeById(id);
                    if (go != null)
                    {
                        ViewShape viewShape = go.GetComponent<ViewShape>();

                        // was merged by boolean may have been set but without a shape created as the result of the boolean
                        // in this situation the display would be incorrect
                        viewShape.dataModelShape.modelBase.wasMergedByBoolean = false;
                        viewShape.dataModelShape.RemoveModifier(viewShape.dataModelShape.GetCSGType());

                        viewShape.EvaluateShape(currentTime, false);
                    }
                }
            }
        }


      
        // Clearing here leaves no stale entries for the next fill.
        shapesToGenerateByBoolean.Clear();

        // here we are going to assume no shape created by boolean has children
        if (editCanvasSaveInfo.designType == EnuDesignType.Gears)
        {
            // Gears designs wait one frame before updating every shape's pin subtractor scale and
            // recomputing joins and power flow.
            yield return null;

            // fix up any shapes that collided with each other
            foreach (GameObject go in shapes)
            {
                ViewShape viewShape = go.GetComponent<ViewShape>();
                if (viewShape != null)
                {
                    viewShape.UpdatePinSubtractorZScale();
                }
            }

            GearsManager.Instance.SetJoinedShapes();
            GearsManager.Instance.UpdatePowerFlow(true);
        }

        // lastShapeID is rebuilt as the largest saved shapeID, so new shapes get unused IDs.
        // Example: saved IDs 3, 9 and 4 give 9, or 10 if an initial gear was added at save time.
        // An empty design leaves it at 0.
        DataModelShape.lastShapeID = 0;
        foreach (DataModelShape dms in dataShapes)
        {
            DataModelShape.lastShapeID = (dms.modelBase.shapeID > DataModelShape.lastShapeID ? dms.modelBase.shapeID : DataModelShape.lastShapeID);
        }
        
        int startShapeID = DataModelShape.lastShapeID;
        
        //check if initial gear was added when design save
        if (GearsManager.Instance.addedInitialGear == true)
        {
            //if it so then when new gear is added it will get +1 id which was already taken by initial shape
            startShapeID++;
            DataModelShape.lastShapeID = startShapeID;
            GearsManager.Instance.addedInitialGear = false;
        }

        // Editor setup runs only outside the image maker and only when filling the default parent.
        // Server autosave first fires after 15 seconds and then every 600; local autosave fires
        // every 30 seconds from 30.
        if (SocialManager.Instance.isImageMaker == false && parentObject == null)
        {
            PopulateAssets.Instance.UpdateGridShapes(editCanvasSaveInfo.designType);                    

            if (ShapePanelManager.Instance)
            {
                ShapePanelManager.Instance.EnableDisableShaperExclusiveButtons((editCanvasSaveInfo.designType == EnuDesignType.Shaper));
            }

            InvokeRepeating("AutoSaveDesign", 15, 600);
            InvokeRepeating("AutoSaveDesignLocal", 30, 30); //save every 30 secs
            if (SocialManager.Instance.application == EnuApplication.Pictodeck || SocialManager.Instance.application == EnuApplication.Maker3D)
            {
                // don't add a shape if there are shapes in the initial design save
                if (dataShapes.Count == 0)
                {
                    // Only empty Shaper and Blank designs get this setup. The doodler painter is
                    // cleared if present, Pictodeck adds and selects a default Rectangle at the
                    // origin scaled to a fixed size, and bounds and selection events are
                    // refreshed.
                    if (editCanvasSaveInfo.designType == EnuDesignType.Shaper || editCanvasSaveInfo.designType == EnuDesignType.Blank)
                    {
                        if (ReferenceManagerEditor.Instance.doodlerPainter)
                        {
                            ReferenceManagerEditor.Instance.doodlerPainter.ClearModel();
                            ReferenceManagerEditor.Instance.doodlerPainter.ClearCurves(true);
                        }

                        if (SocialManager.Instance.application == EnuApplication.Pictodeck)
                        {
                            DataModelMesh dataModelMeshPicto = MeshManager.Instance.GetDefaultMeshDataByName("Rectangle");
                            GameObject defaultShape = AddShape(string.Empty, dataModelMeshPicto.uniqueID, Vector3.zero, false, string.Empty, string.Empty, true);
                            defaultShape.GetComponent<ViewShape>().Scale(Vector3.zero, new Vector2(8.382f, 4.572f), true);
                            selectedShapes.Add(defaultShape);
                        }

                        CalculateBounds();
                        EventDelegatemanager.ShapeSelectAndDeselect();
                    }
                }
            }

            // For a Doodler design that is not loading, an empty MainObject clears the shape list
            // and, outside the tutorial, loads a default model. DoodlerIO is enabled afterwards in
            // either case.
            if (editCanvasSaveInfo.designType == EnuDesignType.Doodler)
            {
                if (isLoading == false)
                {
                    if (Singleton<DoodlerIO>.Instance.painter.gameObject.GetChildByName("MainObject").transform.childCount == 0)
                    {
                        shapes.Clear();

                        if (Singleton<DoodlerIO>.Instance.doodlerTutorialActive == false)
                        {
                            Singleton<DoodlerIO>.Instance.painter.GetComponent<PaintCurveMeshComponent>().LoadModel("plaque_icon");
                        }
                    }

                    // enable saving
                    Singleton<DoodlerIO>.Instance.enabled = true;
                }
            }
		}

        // clear undo stack in a gallery-agnostic way
        undoStates.Clear();
        // The undo stack is emptied after the load, and the undo, redo and clear buttons are
        // refreshed to match.
        RefreshUndoRedoClearButtons();

        // Restoring the saved lastChange discards any timestamp updates made while shapes were
        // added.
        editCanvasSaveInfo.lastChange = lastChangeTime;

        // When ActionComplete returns true, the coroutine yields one frame at a time until no
        // shape has evaluationPending. Callers that wait on FillCanvas therefore see evaluated
        // shapes.
        if (ActionComplete())
        {
            // shapes don't seem to always be ready after fill canvas is complete, so ensure they are before continuing
            bool processing = true;

            while (processing)
            {
                processing = false;
                // really need to do this in an ordered method based on createdByShapes
                foreach (GameObject go in ShapeManager.Instance.shapes)
                {
                    ViewShape viewShape = go.GetComponent<ViewShape>();
                    if (viewShape.evaluationPending)
                    {
                        processing = true;
                        break;
                    }
                }

                if (processing)
                {
                    yield return null;
                }
            }
        }
            

        // The loading indicator is hidden only outside the image maker and only when a
        // DesignManager exists.
        if (SocialManager.Instance.isImageMaker == false && DesignManager.Instance != null)
        {
            DesignManager.Instance.HideLoadingIndicator();
        }
    }

}
