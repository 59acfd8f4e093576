using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DataModel;
using HomeScreenResources;
using Unity.Tasks;
using UnityEngine;

/// <summary>
/// Holds and controls all of the viewShapes
/// </summary>
public partial class ShapeManager : MonoBehaviour
{
    // ================================================================================
    /// Takes a screenshot of the scene after a frame is rendered
    public IEnumerator GetSnapshotAndSave(bool leaveEditor = false, bool fromNotification = false, bool flash = false, bool fullScreen = false, bool openProfile = false, UIButtonSelectable fromTab = null, bool goToSettings = false)
	{
		// Save down the camera position
		editCanvasSaveInfo.cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition;
		editCanvasSaveInfo.cameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles;
		editCanvasSaveInfo.cameraFOV = ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView;

		if (editCanvasSaveInfo.designType == EnuDesignType.Hero)
		{
			// The best way to position the camera for a hero 
			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = ReferenceManagerSplash.Instance.editorHero.headTransform.position + DesignInfo.heroPictureAngleTweak * ReferenceManagerSplash.Instance.editorHero.headTransform.forward * 120.0f;
				Vector3 cameraAtOrigin = ReferenceManagerSplash.Instance.editorHero.headTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation (cameraAtOrigin.normalized, Vector3.back);
			}
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.heroPictureCameraFOV;

			// We dont want to draw the skybox
			ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
			// A transparent solid clear colour leaves the background out of the hero snapshot,
			// since the home scene camera that draws the sky is also disabled.
			ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.SolidColor;
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color (0, 0, 0, 0);
		}

		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport> ().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
		for (int i = 0; i < shapes.Count; i++)
		{
			if (shapes[i] == null)
				continue;
			ViewShape viewShape = shapes[i].GetComponent<ViewShape>();
			viewShape.Selected = false;
		}

		for (int i = 0; i < ReferenceManagerEditor.Instance.baseBoundsBars.Length; i++)
		{
			if (ReferenceManagerEditor.Instance.baseBoundsBars[i] == null)
				continue;

			ReferenceManagerEditor.Instance.baseBoundsBars[i].SetActive(false);
		}

		float homeCameraFOV = 0;
		homeCameraFOV = ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView;
		
		int snapshotWidth = editCanvasSaveInfo.designType == EnuDesignType.Hero ? 256 : 512;
		int snapshotHeight = snapshotWidth;
		var fov = editCanvasSaveInfo.designType == EnuDesignType.Hero ? DesignInfo.heroPictureCameraFOV : editCanvasSaveInfo.cameraFOV;
		// 114.59156 is 360/π and 0.017453292 is π/180. This widens the field of view so the
		// centred square of snapshotHeight pixels shows the original view's vertical extent
		// divided by 0.75. For example, with a screen height of 1536, a field of view of 60 and a
		// 512 snapshot: 1536·tan30°/384 ≈ 2.31, which gives 2·atan ≈ 133°.
		var snapshotFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * fov * 0.5f) / (0.75f * snapshotHeight));

		// The background camera gets the same widening, so the sky stays aligned with the shapes
		// in the cropped square.
		var snapshotFOVbg = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * snapshotHeight));
		if (!fullScreen)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = snapshotFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = snapshotFOVbg;
		}
		else
		{
			snapshotWidth = Screen.width;
			snapshotHeight = Screen.height;
		}
		
		// The capture rectangle is centred on the screen. In full-screen mode both offsets are 0.
		int offsetX = (int)(0.5f * (Screen.width - snapshotWidth));
		int offsetY = (int)(0.5f * (Screen.height - snapshotHeight));
		
		if (flash)
		{
			Color color = Color.white;
			color.a = 0;
			ReferenceManagerStart.Instance.flashObject.GetComponent<Renderer>().material.color = color;
			ReferenceManagerStart.Instance.flashObject.SetActive(true);
			iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 1, "time", 0.1f, "easetype", "linear",
				"oncomplete", "FadedIn", "oncompletetarget", gameObject));
		}

		// Selection highlights and bound bars are switched off before this line, so they do not
		// appear in the image.
		yield return StartCoroutine( GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight, editCanvasSaveInfo.designType == EnuDesignType.Hero));
		
		if (!fullScreen)
		{	
			// The large snapshot is kept before the thumbnail pass, because both passes read the
			// same GetSnapShot.Instance.snapShotTexture.
			editCanvasSaveInfo.snapshotTexture = GetSnapShot.Instance.snapShotTexture;		

			snapshotWidth = editCanvasSaveInfo.designType == EnuDesignType.Hero ? 64 : 220;
			snapshotHeight = snapshotWidth;
			
			offsetX = (int)(0.5f * (Screen.width - snapshotWidth));
			offsetY = (int)(0.5f * (Screen.height - snapshotHeight));

			// The field of view is recomputed for the smaller thumbnail square, so the thumbnail
			// frames the same content as the large snapshot. fov is reused from before the first
			// pass, and the background value is based on the home camera's already widened field
			// of view.
			snapshotFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * fov * 0.5f) / (0.75f * snapshotHeight));
		
			snapshotFOVbg = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * snapshotHeight));
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = snapshotFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = snapshotFOVbg;
			yield return StartCoroutine( GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight, editCanvasSaveInfo.designType == EnuDesignType.Hero));

			editCanvasSaveInfo.snapshotThumbnail = GetSnapShot.Instance.snapShotTexture;
			
			// Both cameras go back to their pre-capture fields of view. In full-screen mode they
			// were never changed.
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editCanvasSaveInfo.cameraFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeCameraFOV;
			
			if (editCanvasSaveInfo.designType == EnuDesignType.Hero)
			{
				ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true;
				// This undoes the hero-only clear settings from the start of the method, so the
				// editor draws over the sky again.
				ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.Depth;
				UserSettings.Instance.heroTexture.mainTexture = editCanvasSaveInfo.GetThumbnailSnapshot();
			}
		}
		
		if (!fullScreen)
		{
			// These flags are reset only after both textures exist, just before the save.
			needsASnapshot = false;
			viewRotatedSinceSave = false;

			HandleSocialEvents.Instance.SaveChanges(editCanvasSaveInfo, false, currentTime);
			editCanvasSaveInfo.OnDesignChanged();
			// The large texture is freed unless the gallery still shows this same design.
			if (!DesignManager.Instance.selectedGalleryItemRoot.activeSelf || (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID != editCanvasSaveInfo.globalUID))
			{
				//we are not still viewing this design, destroy the texture
				UnityEngine.Object.Destroy(editCanvasSaveInfo.snapshotTexture);
				editCanvasSaveInfo.snapshotTexture = null;
			}
			
			if (leaveEditor)
			{
				lastEditedDesignId = editCanvasSaveInfo.globalUID;
				// The image maker does not hide the panels.
				if (!SocialManager.Instance.isImageMaker)
				{
					//deactivate the folder immediately to make it appear faster
					if (scrollViewModelsPanel)
						scrollViewModelsPanel.SetActive(false);
					if (scrollViewShapes3DPanel)
						scrollViewShapes3DPanel.SetActive(false);
				}
				DesignManager.Instance.LeaveEditor(fromNotification, false, false,false,  fromTab, goToSettings);
			}
		}
	}
	
	
	/// <summary>
	/// This is the iTween oncomplete callback for the flash. It is looked up by name on gameObject,
	/// so a rename breaks the fade-out.
	/// </summary>
	private void FadedIn()
	{
		iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 0, "time", 1f, "easetype", "easeOutCubic",
			"oncomplete", "FadeComplete", "oncompletetarget", gameObject));
	}
	
	/// <summary>
	/// This is called by name at the end of the fade-out and hides the flash again.
	/// </summary>
	private void FadeComplete()
	{
		ReferenceManagerStart.Instance.flashObject.SetActive(false);
	}

	/// <summary>
	/// Creates a shallow copy of the datashapes as dataShapes is a reference to the saved lists and not a copy, call this if the user has changed the shapes in any way so the dataShapes are always up to date
	/// </summary>
	public void SetDataShapes()
	{
		// A new list is built, so later changes to the shapes do not alter a list that a saved
		// design still holds.
		List<DataModelShape> temp = new List<DataModelShape>();
		foreach(GameObject shape in shapes)
		{	
			// Every entry of shapes must be non-null and carry a ViewShape, unlike the
			// null-skipping loop in GetSnapshotAndSave.
			temp.Add(shape.GetComponent<ViewShape>().dataModelShape);
		}
		// Clear empties the old list object itself. When dataShapes still refers to
		// editCanvasSaveInfo.shapeList, as LoadDesign sets it, that list is emptied too.
		dataShapes.Clear();
		dataShapes = temp;
	}

	/// <summary>
	/// This function creates a snapshot of the skateboard deck that is used to update the board preview.
	/// </summary>
	/// <returns>The deck texture.</returns>
	public IEnumerator PrepareDeckTexture()
	{
		editCanvasSaveInfo.shapeList = dataShapes;
		
		DeselectAllShapes();
		if (ShapeEditor.IsShapeEditorEnabled)
		{
			ShapeEditor.Instance.DiscardChanges();
		}

		// The width of the deck snapshot in our volume is 1024 pixels. Screen may have more pixels than that.
		// Camera rendering is more efficient when using a 16:9 aspect ratio,
		// so the width of the snapshot is set explicitly and the height is set to account for the aspect ratio.
		int deckTexWidth = 1024;

		// The size of the camera is set so the pixels in the snapshot are as close to square as possible.
		// The deck is 7.5 inches by 30 inches so the height of the snapshot should be 4 times the width.
		// The camera size determines half the height of the snapshot, so a constant is calculated here.
		float cameraSize = 4.064f * Screen.height / deckTexWidth;
		
		// The height pixel count is calculated from the height in inches using the camera size.
		int deckTexHeight = (int)((Screen.height * 1.905f) / (2 * cameraSize));
		// For example, any screen height gives 1.905·1024/(2·4.064) ≈ 240 rows, plus 10 makes 250.
		deckTexHeight += 10; // Some extra pixels are requested to crop out antialiasing artifacts.

		// The camera sits at the origin so the deck is centred in the capture rectangle.
		ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize = cameraSize;
		ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = Vector3.zero;

		int offsetX = (int)(0.5f * (Screen.width - deckTexWidth));
		int offsetY = (int)(0.5f * (Screen.height - deckTexHeight));

		boardOverlays.gameObject.SetActive(false);
		// Overlays are hidden only during the capture, so they do not appear in the deck texture.
		yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, deckTexWidth, deckTexHeight));
		boardOverlays.gameObject.SetActive(true);
		Texture2D designTexture = GetSnapShot.Instance.snapShotTexture;
		// The reference is cleared so that GetSnapShot no longer points at the texture that is
		// destroyed at the end of this method.
		GetSnapShot.Instance.snapShotTexture = null;

		MeshRenderer deckRenderer = SkateboardTouchActions.Instance.deckRenderer;
		Texture2D modelTexture = deckRenderer.material.mainTexture as Texture2D;
		
		// Some pixels are cropped to remove aliasing artifacts and the gaps in the texture.
		Color[] deckDesign = designTexture.GetPixels(10, 0, deckTexWidth - 20, deckTexHeight);
		// The destination offset of 12, 93 places the design on the deck area of the model
		// texture. The model texture must be readable and large enough for this block.
		modelTexture.SetPixels(12, 93, deckTexWidth - 20, deckTexHeight, deckDesign);

		modelTexture.Apply();
		deckRenderer.material.mainTexture = modelTexture;
		UnityEngine.Object.Destroy(designTexture);
	}

    /// <summary>
    /// This function creates an image that spans the area covered by our texture surface on top of the screen.
    /// </summary>
    /// <returns>The full screen TGA.</returns>
    public IEnumerator SaveDeckTexture()
    {
		editCanvasSaveInfo.shapeList = dataShapes;

        DeselectAllShapes();
        if (ShapeEditor.IsShapeEditorEnabled)
        {
            ShapeEditor.Instance.DiscardChanges();
        }

        int deckTexWidth = 9900;

        float captureWidthUnits = 8.382f;
        float captureHeightUnits = 2.286f;

        // This is the orthographic half-height that makes 9900 pixels span 8.382 units, given 768
        // pixels of screen height: 8.382·0.5·768/9900 ≈ 0.3251.
        float cameraSize = captureWidthUnits * 0.5f * 768f / deckTexWidth;
		ReferenceManagerSplash.Instance.editorShapesCamera.orthographicSize = cameraSize;

        // The height pixel count is calculated from the height in units using the camera size.
        int deckTexHeight = (int)((768f * captureHeightUnits / (2 * cameraSize)));

		// Five pixels are trimmed from each edge, which matches the 5, 5 offset of each capture.
		int screenshotWidth = Screen.width - 10;
		int screenshotHeight = Screen.height - 10;

		// The size of one tile in world units, taken from the orthographic scale of the real
		// screen height.
		float screenWidthUnits = screenshotWidth * 2 * cameraSize / Screen.height;
		float screenHeightUnits = screenshotHeight * 2 * cameraSize / Screen.height;

		// The first tile is placed so its left and bottom edges meet the left and bottom edges of
		// the capture area. Each later tile moves by one full tile size, so tiles abut without
		// overlap.
		float cameraPosLeftmostShot = 0.5f * (screenWidthUnits) - 0.5f * captureWidthUnits;
		float cameraPosBottommostShot = 0.5f * screenHeightUnits - 0.5f * captureHeightUnits;

		// Tiles are rounded up, so the mosaic can be larger than 9900×2700. The extra area is
		// written as well, and the file name uses the mosaic size.
		int numShotsX = (int)(Mathf.Ceil((float)deckTexWidth / screenshotWidth));
		int numShotsY = (int)(Mathf.Ceil((float)deckTexHeight / screenshotHeight));

		// Three bytes per pixel for the whole mosaic. The file holds numShotsX·screenshotWidth by
		// numShotsY·screenshotHeight pixels.
		byte[] output = new byte[numShotsX * numShotsY * screenshotWidth * screenshotHeight * 3];

        boardOverlays.gameObject.SetActive(false);

		for (int y=0; y<numShotsY; y++)
		{
			for (int x=0; x<numShotsX; x++)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = 
					new Vector3(cameraPosLeftmostShot + screenWidthUnits * x, 
								cameraPosBottommostShot + screenHeightUnits * y,
								0);
				
				yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(5, 5, screenshotWidth, screenshotHeight));
				
				for (int yy=0; yy<screenshotHeight; yy++)
				{
					// Rows run bottom-up across the whole mosaic, which matches the bottom-left
					// origin declared in the TGA header.
					int texelIndexLine = (y * screenshotHeight + yy) * (screenshotWidth * numShotsX) + x * screenshotWidth;
					for (int xx=0; xx<screenshotWidth; xx++)
					{
						Color color = GetSnapShot.Instance.snapShotTexture.GetPixel(xx,yy);
						// TGA stores pixels in blue, green, red order, so colour channels are
						// written in reverse.
						int texelIndex = (texelIndexLine + xx) * 3;

						output[texelIndex + 0] = (byte)(color.b * 255);
						output[texelIndex + 1] = (byte)(color.g * 255);
						output[texelIndex + 2] = (byte)(color.r * 255);
					}
				}
			}
		}
		
		// save
		string epath = string.Empty;
		string fname = epath + "Deck " +
		              (screenshotWidth * numShotsX) + "x" +
		              (screenshotHeight * numShotsY) + " " +
		              DateTime.Now.ToString("dddd MMM dd yyyy HH_mm_ss");

		// Width and height must fit in the 16-bit header fields written by SaveTGA.
		SaveTGA(fname + ".tga", screenshotWidth * numShotsX, screenshotHeight * numShotsY, output);

		boardOverlays.gameObject.SetActive(true);
    }

    /// <summary>
    /// The header is 18 bytes: 2 + 1 + 4 + 4 + 1, then 2 + 2 + 1 + 1. It is followed by raw pixels
    /// and no footer. The BinaryWriter writes little-endian, which is what TGA expects.
    /// </summary>
    private void SaveTGA(string filename, int width, int height, byte[] pixels)
    {
        var fileStream = new FileStream(filename, FileMode.Create);

	    if (fileStream != null)
	    {
		    var binaryWriter = new BinaryWriter(fileStream);

		    // FORMAT SPECICIATION
		    // Taken from Here: http://www.fileformat.info/format/tga/egff.htm

		    // Header
		    //ID length and color map type: no color map
		    binaryWriter.Write((short)0x0000);
		    //Image type: uncompressed, true color
		    binaryWriter.Write((byte)0x02);
		    //Color map specification and x,y origin
		    binaryWriter.Write((int)0);
		    binaryWriter.Write((int)0);
		    binaryWriter.Write((byte)0x00);
		    //Image specification: image width
		    binaryWriter.Write((short)width);
			//Image specification: image height
			binaryWriter.Write((short)height);
			//Image specification: 24-bit pixels
			binaryWriter.Write((byte)24);
			//Image specification: descriptor (no alpha, origin at bottom, left)
			binaryWriter.Write((byte)0x00);

		    // Pixel data
		    for (int i = 0; i < pixels.Length; i++)
		    {
			    binaryWriter.Write(pixels[i]);
		    }

		    fileStream.Close();
	    }
    }

	/// <summary>
	/// Loads a design.
	/// </summary>
	/// <returns>false</returns>
	/// <param name="canvasInfo">Canvas info.</param>
	/// <param name="parentObject">Parent object.</param>
	/// <param name="isNew">If set to <c>true</c> is new.</param>
	public bool LoadDesign(DesignInfo canvasInfo, GameObject caller, GameObject parentObject, EnuDesignType typeIfNew = EnuDesignType.Shaper, bool isNew = false, bool goToEditor = true)
	{
		// This method always returns false. The work is done through its side effects and through
		// the coroutine started at the end.
		if (!SocialManager.Instance.isImageMaker && goToEditor)
		{
			DesignManager.Instance.ShowLoadingIndicator(false);//turn the loading indicator off so it can load quicker when we need it
		}

		// The canvas is cleared and the missing-mesh state is reset before any design data is
		// assigned.
		ClearCanvas(false, true);
		
		bIsWaitingForMissingMeshes = false;
		bWaitingToGoToEditor = goToEditor;
		missingMeshes.Clear();
		
		// always create a new design if there is no parent object or design is new, i.e. #starnameofthedayn and "create a new design" buttons
		if (canvasInfo == null || (parentObject == null && isNew))
		{
			//create a copy DesignInfo from social space into edited canvas
			editCanvasSaveInfo = new DesignInfo();
			
			if(canvasInfo != null)
			{
				if (canvasInfo.designType == EnuDesignType.Doodler && canvasInfo.doodleData != null)
				{
					// Each branch copies through a serialise and deserialise round trip, so the
					// new design does not share data with the source.
					editCanvasSaveInfo.DoodleFromByteArray(canvasInfo.DoodleToByteArray());
				}
				else if (canvasInfo.designType == EnuDesignType.Avatar && canvasInfo.characterBoneData != null)
				{
					editCanvasSaveInfo.BoneInfoFromByteArray (canvasInfo.BoneInfoToByteArray ());
				}
				else if (canvasInfo.designType == EnuDesignType.Hero && canvasInfo.heroData != null)
				{
					editCanvasSaveInfo.HeroDataFromByteArray(canvasInfo.HeroDataToByteArray());
				}
				else if (canvasInfo.designType == EnuDesignType.Voxel && canvasInfo.gameData != null)
				{
					editCanvasSaveInfo.ItemsFromGameData(canvasInfo.ItemsToGameData());
				}
				else
				{	//treat like shaper
					DesignInfo.ShapesFromByteArray(DesignInfo.ShapesToByteArray(canvasInfo.shapeList, canvasInfo.undoList), editCanvasSaveInfo.shapeList, editCanvasSaveInfo.undoList);
				}
				// Game data is copied in addition to the type-specific data whenever a game is
				// active.
				if (GameMaker.Instance.activeGame != null)
				{
					editCanvasSaveInfo.ItemsFromGameData(canvasInfo.ItemsToGameData());					
				}
				
				// copy the data to a new design
				editCanvasSaveInfo.parentUID = canvasInfo.globalUID;
				editCanvasSaveInfo.parentTitle = canvasInfo.title;
				editCanvasSaveInfo.parentAuthorID = canvasInfo.authorID;
				editCanvasSaveInfo.parentAuthorName = canvasInfo.authorName;
				editCanvasSaveInfo.parentLanguageCode = canvasInfo.languageCode;
				
				editCanvasSaveInfo.otherData = canvasInfo.otherData;
				editCanvasSaveInfo.designType = canvasInfo.designType;
				editCanvasSaveInfo.bgColor = canvasInfo.bgColor;
                editCanvasSaveInfo.appVersion = canvasInfo.appVersion;

				// if this is our design, copy the following data as well
				if (canvasInfo.authorID == SocialManager.Instance.m_nUserID || canvasInfo.authorID == SocialManager.Instance.m_nDefaultUserID)
				{
					for (int i = 0; i < canvasInfo.tagDatas.Count; i++)
					{
						editCanvasSaveInfo.tagDatas.Add(canvasInfo.tagDatas[i]);
					}
					editCanvasSaveInfo.isShared = canvasInfo.isShared;
					editCanvasSaveInfo.isCustomisable = canvasInfo.isCustomisable;
					editCanvasSaveInfo.colorBase = canvasInfo.colorBase;
					editCanvasSaveInfo.colorBearings = canvasInfo.colorBearings;
					editCanvasSaveInfo.colorBushings = canvasInfo.colorBushings;
					editCanvasSaveInfo.colorTrucks = canvasInfo.colorTrucks;
					editCanvasSaveInfo.colorWheels = canvasInfo.colorWheels;
					editCanvasSaveInfo.description = canvasInfo.description;
					
					//copy the thumbnail as well so users cant steal other peoples thumbnanils
					editCanvasSaveInfo.snapshotThumbnail = canvasInfo.GetThumbnailSnapshot();
				}
				
				// position the editCanvasCamera in the same relative position and orientation as it was in the liked design
				editCanvasSaveInfo.cameraPosition = canvasInfo.cameraPosition;
				editCanvasSaveInfo.cameraRotation = canvasInfo.cameraRotation;
				editCanvasSaveInfo.cameraFOV = canvasInfo.cameraFOV;
			}
			else
			{
				editCanvasSaveInfo.designType = typeIfNew;
                editCanvasSaveInfo.appVersion = SocialManager.Instance.appVersion;

				// Position the camera so the shapes will end up in the right position
				if (typeIfNew == EnuDesignType.Gears)
				{
					GearsManager.Instance.InitialiseMachine(true);
				}
				else if (GameMaker.Instance.activeGame != null)
				{
					editCanvasSaveInfo.cameraPosition = DesignInfo.defaultGameCameraPosition;
					editCanvasSaveInfo.cameraRotation = DesignInfo.defaultGameCameraRotation;
					editCanvasSaveInfo.cameraFOV = DesignInfo.defaultGameCameraFOV;
				}
				else if (typeIfNew == EnuDesignType.Voxel)
				{
					editCanvasSaveInfo.cameraPosition = DesignInfo.defaultBlockerCameraPosition;
					editCanvasSaveInfo.cameraRotation = DesignInfo.defaultBlockerCameraRotation;
					editCanvasSaveInfo.cameraFOV = DesignInfo.defaultBlockerCameraFOV;
				}
				else if (typeIfNew == EnuDesignType.Hero)
				{
					ReferenceManagerSplash.Instance.editorHero.Clear(true);
					editCanvasSaveInfo.cameraPosition = DesignInfo.defaultHeroCameraPosition;
					editCanvasSaveInfo.cameraRotation = DesignInfo.defaultHeroCameraRotation;
					editCanvasSaveInfo.cameraFOV = DesignInfo.defaultHeroCameraFOV;
					editCanvasSaveInfo.heroData = new DataModelHero();
					editCanvasSaveInfo.heroData.parts = new List<DataHeroPartSetup>();
				}

				if (GameMaker.Instance.activeGame != null)
				{
					editCanvasSaveInfo.gameData = new DataModelGameData();
					editCanvasSaveInfo.challengeType = GameMaker.Instance.activeGame.challengeType;
				}
			}
			
			// set shape creator defaults for the new canvas
			editCanvasSaveInfo.modificationDate = DateTime.Now;
			editCanvasSaveInfo.creationDate = DateTime.Now;
			editCanvasSaveInfo.hotScore = DateTime.Now;
			editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
			
			editCanvasSaveInfo.authorID = SocialManager.Instance.m_nUserID;
			editCanvasSaveInfo.authorName = SocialManager.Instance.m_sUsername;
			editCanvasSaveInfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
			
			// Generate a new UID
			editCanvasSaveInfo.globalUID = SocialManager.Instance.GenerateGUID();
			// neverSaved and isShared are reset, so the copy is treated as a new, unshared design.
			editCanvasSaveInfo.neverSaved = true;
			editCanvasSaveInfo.isShared = false;

			if (Competition.Instance.creatingNewEntry) {
				Competition.Instance.SetDesignAsMyEntry(editCanvasSaveInfo);
			}
		}
		else
		{
			// this is a saved design, copy it's info
			editCanvasSaveInfo = canvasInfo;
			
			if (parentObject == null)
			{
				lastEditedDesignId = editCanvasSaveInfo.globalUID;
			}
		}
		
		// move camera to saved position
		if (canvasInfo != null && canvasInfo.designType == EnuDesignType.Avatar && canvasInfo.appVersion != null && !canvasInfo.appVersion.StartsWith("v2") && !canvasInfo.appVersion.StartsWith("v1") && canvasInfo.appVersion != string.Empty || editCanvasSaveInfo.designType != EnuDesignType.Avatar)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = editCanvasSaveInfo.cameraPosition;
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.localRotation = Quaternion.Euler(editCanvasSaveInfo.cameraRotation);
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editCanvasSaveInfo.cameraFOV;
		}
		else
		{
			ZoomCanvasToNormal();
		}
		
		CameraOrbit camOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
		camOrbit.UpdateInternalValues();
		// The field of view is forced to 60 while keeping the visible height: the orbit distance
		// is scaled by tan(old/2)/tan(30°). For example, a field of view of 40 at distance 10
		// gives a height of 3.64, so the new distance is about 6.30.
		if (ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView != 60f)
		{
			float height = Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView * 0.5f) * camOrbit.distance;
			float newDistance =	height / Mathf.Tan(Mathf.Deg2Rad * 60f * 0.5f);
			camOrbit.distance = newDistance;
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60f;
			camOrbit.UpdateExternalValues();
		}
		camOrbit.UpdateDefaultPosition();
		
		// if the design is an avatar, assign it to the avatar canvas
		if (editCanvasSaveInfo.designType == EnuDesignType.Avatar)
		{
			if (Controller.Instance != null)
			{
				Controller.Instance.SetActive(true);
				if (Controller.Instance.GetAvatar() != null)
				{
					Controller.Instance.Reset();
				}

				if (editCanvasSaveInfo.otherData.Length > 0)
				{
					Controller.Instance.LoadAvatar(editCanvasSaveInfo.otherData);
					Controller.Instance.characterPoser.SetBoneData(editCanvasSaveInfo.characterBoneData, Controller.Instance.GetAvatar());
				}
				else if (SocialManager.Instance.isImageMaker)
				{
					ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Trying to load avatar with empty data");
				}
			}
			else if (SocialManager.Instance.isImageMaker)
			{
				ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Trying to load avatar with null controller");
			}

			// For the imagemaker, this is necessary only if there is no avatar editor active
			if (SocialManager.Instance.isImageMaker)
			{
				// For avatars, the image maker stops here, before dataShapes is set or the editor
				// coroutine starts.
				return false;
			}
		}
		
		//if the design is a doodle then assign to doodle canvas
		if (editCanvasSaveInfo.designType == EnuDesignType.Doodler)
		{
			Singleton<DoodlerIO>.Instance.painter.ClearModel();
			Singleton<DoodlerIO>.Instance.painter.ClearCurves();
			
			isLoading = false;
			
			// First, try to load a compressed doodle.
			if (editCanvasSaveInfo.doodleData != null)
			{
				isLoading = Singleton<DoodlerIO>.Instance.LoadDoodler(editCanvasSaveInfo.doodleData);
			}
			
			// If above failed, try to load an old doodle stored in text format.
			if (!isLoading)
			{
				// This fallback is used when doodleData is null or fails to load.
				isLoading = Singleton<DoodlerIO>.Instance.LoadDoodler(editCanvasSaveInfo.otherData);
			}

			if (!isLoading)
			{
				if (SocialManager.Instance.isImageMaker)
				{
					ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "LoadDoodler failed");
				}
			}
			
			// For the imagemaker, this is necessary only if the doodle editor is active.
			if (SocialManager.Instance.isImageMaker)
			{
				return false;
			}
		}
		
		//if the design is a Voxel game then assign to Voxel game editor
		if (editCanvasSaveInfo.designType == EnuDesignType.Voxel)
		{
			bool retVal=false;
			if (editCanvasSaveInfo.otherData != null)
			{
				retVal = Singleton<World>.Instance.LoadData(editCanvasSaveInfo.otherData);
			}
			
			// For the imagemaker, this is necessary only if the voxel editor is active.
			if (SocialManager.Instance.isImageMaker)
			{
				if (!retVal)
				{
					ProductCreator.Instance.SkipCurrentDesign("LoadDesign",
					                                          "Loading voxel data failed");
				}
				return false;
			}
		}
		
		else if (editCanvasSaveInfo.designType == EnuDesignType.Hero)
		{
			if (SocialManager.Instance.isImageMaker && editCanvasSaveInfo.heroData != null)
			{
				HeroEditor.Instance.LoadHeroFromData(editCanvasSaveInfo.heroData, true);
			}
		}
		
		// dataShapes now refers to the same list as the design, not a copy.
		dataShapes = editCanvasSaveInfo.shapeList;
		lastChangeSaveTime = editCanvasSaveInfo.lastChange;
		
		if (goToEditor)
		{
			StartCoroutine(FillCanvasAndGoToEditor(parentObject, caller));
		}

		return false;
	}
	
	/// <summary>
	/// Deep copy so we dont destroy the undo lists etc
	/// </summary>
	public void CopyDesignIntoEditCanvasSaveInfo()
	{
		//create a copy DesignInfo from social space into edited canvas
		DesignInfo canvasInfo = editCanvasSaveInfo;
		// The previous design object is left unchanged. All later edits go to the new copy.
		editCanvasSaveInfo = new DesignInfo();
		
		if (canvasInfo.designType == EnuDesignType.Doodler && canvasInfo.doodleData != null)
		{
			editCanvasSaveInfo.DoodleFromByteArray(canvasInfo.DoodleToByteArray());
		}
		else if (canvasInfo.designType == EnuDesignType.Avatar && canvasInfo.characterBoneData != null)
		{
			editCanvasSaveInfo.BoneInfoFromByteArray (canvasInfo.BoneInfoToByteArray ());
		}
		else if (canvasInfo.designType == EnuDesignType.Hero && canvasInfo.heroData != null)
		{
			editCanvasSaveInfo.HeroDataFromByteArray(canvasInfo.HeroDataToByteArray());
		}
		else if (canvasInfo.designType == EnuDesignType.Voxel && canvasInfo.gameData != null)
		{
			editCanvasSaveInfo.ItemsFromGameData(canvasInfo.ItemsToGameData());
		}
		else
		{	//treat like shaper
			DesignInfo.ShapesFromByteArray(DesignInfo.ShapesToByteArray(canvasInfo.shapeList, canvasInfo.undoList), editCanvasSaveInfo.shapeList, editCanvasSaveInfo.undoList);

			// dataShapes is repointed only in the shaper branch. For other types it keeps its old
			// list.
			dataShapes = editCanvasSaveInfo.shapeList;
		}

		// copy the data to a new design
		editCanvasSaveInfo.parentUID = canvasInfo.globalUID;
		editCanvasSaveInfo.parentTitle = canvasInfo.title;
		editCanvasSaveInfo.parentAuthorID = canvasInfo.authorID;
		editCanvasSaveInfo.parentAuthorName = canvasInfo.authorName;
		editCanvasSaveInfo.parentLanguageCode = canvasInfo.languageCode;
		
		editCanvasSaveInfo.otherData = canvasInfo.otherData;
		editCanvasSaveInfo.designType = canvasInfo.designType;
		
		// if this is our design, copy the following data as well
		if (canvasInfo.authorID == SocialManager.Instance.m_nUserID || canvasInfo.authorID == SocialManager.Instance.m_nDefaultUserID)
		{
			for (int i = 0; i < canvasInfo.tagDatas.Count; i++)
			{
				editCanvasSaveInfo.tagDatas.Add(canvasInfo.tagDatas[i]);
			}
			editCanvasSaveInfo.isShared = canvasInfo.isShared;
			editCanvasSaveInfo.isCustomisable = canvasInfo.isCustomisable;
			editCanvasSaveInfo.colorBase = canvasInfo.colorBase;
			editCanvasSaveInfo.colorBearings = canvasInfo.colorBearings;
			editCanvasSaveInfo.colorBushings = canvasInfo.colorBushings;
			editCanvasSaveInfo.colorTrucks = canvasInfo.colorTrucks;
			editCanvasSaveInfo.colorWheels = canvasInfo.colorWheels;
			editCanvasSaveInfo.description = canvasInfo.description;
			
			//copy the thumbnail as well so users cant steal other peoples thumbnanils
			editCanvasSaveInfo.snapshotThumbnail = canvasInfo.GetThumbnailSnapshot();
		}
		
		// position the editCanvasCamera in the same relative position and orientation as it was in the liked design
		editCanvasSaveInfo.cameraPosition = canvasInfo.cameraPosition;
		editCanvasSaveInfo.cameraRotation = canvasInfo.cameraRotation;
		editCanvasSaveInfo.cameraFOV = canvasInfo.cameraFOV;
		
		// set shape creator defaults for the new canvas
		editCanvasSaveInfo.modificationDate = DateTime.Now;
		editCanvasSaveInfo.creationDate = DateTime.Now;
		editCanvasSaveInfo.hotScore = DateTime.Now;
		editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
		
		editCanvasSaveInfo.authorID = SocialManager.Instance.m_nUserID;
		editCanvasSaveInfo.authorName = SocialManager.Instance.m_sUsername;
		editCanvasSaveInfo.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
		
		// Generate a new UID
		editCanvasSaveInfo.globalUID = SocialManager.Instance.GenerateGUID();
		editCanvasSaveInfo.neverSaved = true;
		editCanvasSaveInfo.isShared = false;
	}
}
