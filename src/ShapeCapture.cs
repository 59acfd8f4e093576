/*
 * Runs the save flow for a newly made shape: it opens a capture panel and builds a preview of
 * either the current voxel volume or a drawn shape, with shadow and outline copies, framed by the
 * matching capture camera. On Next, CompleteCapture fills and saves the shape's data model from
 * the title, description and cost inputs. It then starts SnapIcon, which captures a large icon and
 * a 64-pixel thumbnail and writes both as PNG files. AddToDrawerAndClose then registers the shape
 * in its category and panels, and Cancel tears down the preview and restores the editor.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using System.IO;
using System.Collections;
using PicaVoxel;

public class ShapeCapture : MonoBehaviour
{
	/// <summary>
	/// Static handle assigned in Awake; the most recently awakened component is the one stored.
	/// </summary>
	public static ShapeCapture Instance;
    /// <summary>
    /// Selects the camera CurrentCamera returns and the branch taken by OpenCaptureProcess,
    /// CompleteCapture and AddToDrawerAndClose.
    /// </summary>
    public EnuDesignType currentShapeType = EnuDesignType.NoModule;

    public GameObject rootPanel;

    public Camera blockerCaptureCamera;
    public Camera shaperCaptureCamera;
    public Camera outlineCamera;
    public Camera shadowCamera;

    public UIInput titleInput;
    public UIInput descriptionInput;

    public UILabel authorLabel;

    public Volume volume;

    public GameObject titleErrorObject;

    public UISprite iconBorder;
    public UISprite modelBackground;
    public UIScrollView capturesScrollView;

    public Material materialMeshOutline;
    public Material materialMeshShadow;
    /// <summary>
    /// Public, but replaced at runtime: OpenCaptureProcess creates or assigns these preview objects
    /// and Cancel destroys them.
    /// </summary>
    public GameObject shadowFrameObj;
    public GameObject outlineFrameObj;

    public UILabel selectedTokenCostLabel;
    /// <summary>
    /// Its 0–1 value maps to a token cost from 1 to 25.
    /// </summary>
    public UISlider costSlider;

    /// <summary>
    /// Set only in the Shaper branch of OpenCaptureProcess; Cancel destroys it.
    /// </summary>
    private GameObject _currentMeshObject;
    /// <summary>
    /// For Shaper this is the preview view's model, taken in OpenCaptureProcess; for Voxel,
    /// CompleteCapture creates it. SnapIcon and AddToDrawerAndClose read it afterwards.
    /// </summary>
    private DataModelMesh _currentDataModelMesh;

    /// <summary>
    /// Shaper uses its own camera; any other type, Voxel included, falls back to the blocker
    /// camera.
    /// </summary>
    public Camera CurrentCamera
    {
        get
        {
            return currentShapeType == EnuDesignType.Shaper ? shaperCaptureCamera : blockerCaptureCamera;
        }
    }

    /// <summary>
    /// Large icon grabbed in SnapIcon and later stored as the model's large texture.
    /// </summary>
    private Texture2D _snappedIcon;

    /// <summary>
    /// Both capture cameras' viewports take the popups camera as their source, so
    /// ReferenceManagerSplash.Instance has to be set before this runs.
    /// </summary>
    void Awake()
    {
        Instance = this;
        this.blockerCaptureCamera.GetComponent<UIViewport>().sourceCamera = ReferenceManagerSplash.Instance.popupsCamera;
        this.shaperCaptureCamera.GetComponent<UIViewport>().sourceCamera = ReferenceManagerSplash.Instance.popupsCamera;
    }

    /// <summary>
    /// Hides the editor slide panel, shows the capture panel and builds the preview for the given
    /// type; dataModelMesh is used only in the Shaper branch, where it must be non-null.
    /// </summary>
    public void OpenCaptureProcess(EnuDesignType shapeType, DataModelMesh dataModelMesh = null)
    {
        ShapeManager.Instance.ShowHideEditorSlidePanel(false);

        this.rootPanel.SetActive(true);
        this.authorLabel.text = "by " + SocialManager.Instance.m_sUsername;
        this.currentShapeType = shapeType;

        // Only the camera that matches the type stays active; for any other type both are switched
        // off.
        blockerCaptureCamera.gameObject.SetActive(shapeType == EnuDesignType.Voxel);
        shaperCaptureCamera.gameObject.SetActive(shapeType == EnuDesignType.Shaper);
        // Outline and shadow cameras follow the active capture camera so that their passes line up
        // with it.
        outlineCamera.GetComponent<FollowObject>().target = CurrentCamera.gameObject;
        shadowCamera.GetComponent<FollowObject>().target = CurrentCamera.gameObject;

        if (shapeType == EnuDesignType.Voxel)
        {
            // Chunk materials get the world colour and properties textures before the frame is
            // shown in the capture view.
            AddTexturesToCaptureVolume();

            Frame frame = this.volume.GetCurrentFrame();

            // Shadow and outline copies are created as siblings of the frame, under the same
            // parent transform.
            shadowFrameObj = NGUITools.AddChild(frame.transform.parent.gameObject);
            outlineFrameObj = NGUITools.AddChild(frame.transform.parent.gameObject);

            // Both copies grow by 1.08 and move back by 0.04 times each axis size; the shadow then
            // moves a further 0.05·XSize on X and 0.1·ZSize on Z. With all sizes 32, the shadow
            // ends up offset from the frame by (0.32, -1.28, 1.92).
            shadowFrameObj.transform.localScale = Vector3.one * 1.08f;
            shadowFrameObj.transform.localPosition = frame.transform.localPosition - new Vector3(0.04f * this.volume.XSize, 0.04f * this.volume.YSize, 0.04f * this.volume.ZSize) + new Vector3(0.05f * this.volume.XSize, 0, 0.1f * this.volume.ZSize);

            outlineFrameObj.transform.localScale = Vector3.one * 1.08f;
            outlineFrameObj.transform.localPosition = frame.transform.localPosition - new Vector3(0.04f * this.volume.XSize, 0.04f * this.volume.YSize, 0.04f * this.volume.ZSize);

            // Only the frame's first child is copied; each of that child's children gets one
            // shadow object and one outline object.
            if (frame.transform.childCount > 0)
            {
                var cur = frame.transform.GetChild(0);

                for (int w = 0; w < cur.childCount; w++)
                {
                    var c = cur.GetChild(w);
                    GameObject shadowObj = NGUITools.AddChild(shadowFrameObj);
                    GameObject outlineObj = NGUITools.AddChild(outlineFrameObj);
                    
                    shadowObj.AddComponent<MeshFilter>();
                    outlineObj.AddComponent<MeshFilter>();
                    shadowObj.transform.localPosition = c.localPosition;
                    outlineObj.transform.localPosition = c.localPosition;
                    // Each copy receives the source child's mesh, so its shape matches that voxel
                    // piece.
                    shadowObj.GetComponent<MeshFilter>().mesh = c.GetComponent<MeshFilter>().mesh;
                    outlineObj.GetComponent<MeshFilter>().mesh = c.GetComponent<MeshFilter>().mesh;

                    shadowObj.AddComponent<MeshRenderer>();
                    outlineObj.AddComponent<MeshRenderer>();
                    shadowObj.GetComponent<MeshRenderer>().material = materialMeshShadow;
                    outlineObj.GetComponent<MeshRenderer>().material = materialMeshOutline;
                    // The layer decides which cameras draw each copy: the shadow goes on Carousel,
                    // the outline on ImportedMeshManipulation.
                    shadowObj.layer = LayerMask.NameToLayer("Carousel");
                    outlineObj.layer = LayerMask.NameToLayer("ImportedMeshManipulation");
                }
            }

            // Orbit distance is the world-space length of the frame's size vector; e.g. a 10x10x10
            // frame at unit scale gives about 17.3.
            Vector3 v = new Vector3(frame.XSize, frame.YSize, frame.ZSize);

            v = frame.transform.localToWorldMatrix.MultiplyVector(v);
            float scale = v.magnitude;

            // Shifts the orbit along Z by minus half of (ZSize − 1), times 0.0026041667; for ZSize
            // 33 that is about -0.0417.
            blockerCaptureCamera.GetComponent<CameraOrbit>().totalPositionShift = new Vector3(0.0f, 0, (-0.5f * (frame.ZSize - 1) * 0.0026041667f));
            blockerCaptureCamera.GetComponent<CameraOrbit>().distance = scale;
            blockerCaptureCamera.GetComponent<CameraOrbit>().UpdateExternalValues();
        }
        else if(shapeType == EnuDesignType.Shaper)
        {
            // Three views are built from the same mesh ID: the grey shape, a light-blue outline
            // scaled 1.08, and a translucent black shadow scaled 1.08 and offset by (0.025, -0.05,
            // 0).
            DataModelShape shape = DataModelShape.CreateShape(dataModelMesh.uniqueID, string.Empty, Vector3.zero, Vector3.one, -1);
            shape.SetColor(new Color(182.0f / 255.0f, 182.0f / 255.0f, 182.0f / 255.0f), "_Color");
            GameObject go = new GameObject(dataModelMesh.meshName);
            ViewShape sp = go.AddComponent<ViewShape>();
            sp.SetupView(shape);

            DataModelShape outlineShape = DataModelShape.CreateShape(dataModelMesh.uniqueID, string.Empty, Vector3.zero, Vector3.one * 1.08f, -1);
            outlineShape.SetColor(new Color(191.0f / 255.0f, 242.0f / 255.0f, 1), "_Color");
            GameObject outlineGO = new GameObject(dataModelMesh.meshName + "Outline");
            ViewShape spOutline = outlineGO.AddComponent<ViewShape>();
            spOutline.SetupView(outlineShape);
            outlineGO.layer = LayerMask.NameToLayer("ImportedMeshManipulation");
            // The shader is swapped after SetupView, so the outline is drawn with the unlit
            // colour-only shader.
            outlineGO.GetComponent<Renderer>().material.shader = Shader.Find("Unlit/UnlitColourOnly");

            DataModelShape shadowShape = DataModelShape.CreateShape(dataModelMesh.uniqueID, string.Empty, new Vector3(0.025f, -0.05f, 0), Vector3.one * 1.08f, -1);
            // An alpha of 100/255 makes the shadow about 39% opaque.
            shadowShape.SetColor(new Color(0, 0, 0, 100.0f / 255.0f), "_Color");
            GameObject shadowGO = new GameObject(dataModelMesh.meshName + "Shadow");
            ViewShape spShadow = shadowGO.AddComponent<ViewShape>();
            spShadow.SetupView(shadowShape);
            shadowGO.layer = LayerMask.NameToLayer("Carousel");
            shadowGO.GetComponent<Renderer>().material.shader = Shader.Find("UnlitAlpha");

            // The shape's collider bounds give the orbit target: their centre as the point, and
            // the length of their transformed size as the distance.
            Bounds bounds = sp.GetComponent<Collider>().bounds;

            Vector3 v = bounds.center;
            Vector3 v2 = bounds.size;
            v2 = sp.transform.localToWorldMatrix.MultiplyVector(v2);
            float scale = v2.magnitude;

            shaperCaptureCamera.GetComponent<CameraOrbit>().SetTargetPosition(v, scale);

            // Kept so that CompleteCapture fills and saves this same model; the three preview
            // objects are stored so that Cancel can destroy them.
            this._currentDataModelMesh = sp.dataModelMesh;
            this._currentMeshObject = go;
            this.outlineFrameObj = outlineGO;
            this.shadowFrameObj = shadowGO;
        }
    }

    /// <summary>
    /// Walks every chunk of the current frame and sets its shared material's main texture and
    /// metallic gloss map from the World singleton. Because sharedMaterial is edited, every
    /// renderer using that material changes too.
    /// </summary>
    private void AddTexturesToCaptureVolume()
    {
        Chunk chunk;

        Chunk[,,] chunkArray = volume.GetCurrentFrame().GetChunks;
        int xLen = chunkArray.GetLength(0);
        int yLen = chunkArray.GetLength(1);
        int zLen = chunkArray.GetLength(2);

        for (int x = 0; x < xLen; x++)
        {
            for (int y = 0; y < yLen; y++)
            {
                for (int z = 0; z < zLen; z++)
                {
                    chunk = chunkArray[x, y, z];
                    Material mat = chunk.GetComponent<MeshRenderer>().sharedMaterial;
                    mat.mainTexture = Singleton<World>.Instance.coloursTexture;
                    mat.SetTexture("_MetallicGlossMap", Singleton<World>.Instance.propertiesTexture);
                    // Enabling this keyword lets the shader use the metallic gloss map assigned
                    // just above.
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                }
            }
        }
    }

    public void OnNextButtonPressed()
    {
        CompleteCapture();
    }

    /// <summary>
    /// Fills and saves the model for the current type, then starts SnapIcon, which moves on to
    /// AddToDrawerAndClose once the images are taken.
    /// </summary>
    private void CompleteCapture()
    {
        if (currentShapeType == EnuDesignType.Voxel)
        {
            // Serialised first, so that bserializedVoxels holds the current frame before it is
            // copied into the new model.
            volume.GetCurrentFrame().SaveForSerialize();
            DataModelMesh dataModelMesh = new DataModelMesh();
            dataModelMesh.uniqueID = SocialManager.Instance.GenerateGUID();
            dataModelMesh.ownerName = SocialManager.Instance.m_sUsername;
            dataModelMesh.isInVoxelDrawer = true;
            dataModelMesh.meshType = DataModel.MeshType.MESHTYPE_VOXEL;
            dataModelMesh.voxelData = volume.GetCurrentFrame().bserializedVoxels;
            // An empty title falls back to a fixed default name, and an empty description falls
            // back to a localised default text.
            dataModelMesh.meshName = titleInput.value != string.Empty ? titleInput.value : "Blocky";
            dataModelMesh.localisedName = dataModelMesh.meshName;
            dataModelMesh.localisedDescription = descriptionInput.value != string.Empty ? descriptionInput.value : SmartLocalization.LanguageManager.Instance.GetTextValue("ShapeBlockerDefaultDescription");
            dataModelMesh.pictureUrl = "";
            dataModelMesh.largePictureUrl = "";
            dataModelMesh.unlocked = true;
            // Voxel shapes go into the _mine category, and Shaper shapes below go into _drawn.
            dataModelMesh.drawerID = int.MaxValue;
            dataModelMesh.category = "_mine";
            dataModelMesh.isPublic = true;
            // The slider value times 25 is rounded and clamped to 1–25; e.g. 0.3 gives 7.5, which
            // rounds to 8, and 0 gives 0, which is clamped to 1.
            dataModelMesh.cost = Mathf.Clamp(Mathf.RoundToInt(costSlider.value * 25), 1, 25);
            dataModelMesh.Save(true, true, true, false);

            this._currentDataModelMesh = dataModelMesh;
        }
        else if (currentShapeType == EnuDesignType.Shaper)
        {
            // Updates the model captured in OpenCaptureProcess instead of creating one, so its
            // existing unique ID is kept.
            this._currentDataModelMesh.ownerName = SocialManager.Instance.m_sUsername;
            this._currentDataModelMesh.isInDrawer = true;
            this._currentDataModelMesh.meshType = DataModel.MeshType.MESHTYPE_DEFAULT;
            this._currentDataModelMesh.meshName = titleInput.value != string.Empty ? titleInput.value : "Shapey";
            this._currentDataModelMesh.localisedName = this._currentDataModelMesh.meshName;
            this._currentDataModelMesh.localisedDescription = descriptionInput.value != string.Empty ? descriptionInput.value : SmartLocalization.LanguageManager.Instance.GetTextValue("ShapeShaperDefaultDescription");
            this._currentDataModelMesh.pictureUrl = "";
            this._currentDataModelMesh.largePictureUrl = "";
            this._currentDataModelMesh.unlocked = true;
            this._currentDataModelMesh.drawerID = int.MaxValue;
            this._currentDataModelMesh.category = "_drawn";
            this._currentDataModelMesh.isPublic = true;
            this._currentDataModelMesh.cost = Mathf.Clamp(Mathf.RoundToInt(costSlider.value * 25), 1, 25);
            this._currentDataModelMesh.Save(true, true, true, false);
        }

        // Started last, so the model is saved with its ID before the PNG files named after that ID
        // are written.
        StartCoroutine(SnapIcon());
    }

    /// <summary>
    /// Adds the saved model to its category lists, the mesh manager and the asset panels, then
    /// closes through Cancel(true). For Shaper it also adds the shape to the design and resizes it.
    /// </summary>
    private void AddToDrawerAndClose()
    {
        if (currentShapeType == EnuDesignType.Voxel)
        {
            if (HandleSocialEvents.Instance.meshInVoxelCategoriesIds.ContainsKey("_mine"))
            {
                // The ID is added to every internal pack of this category that already holds
                // meshes; empty packs are skipped. Nothing happens here if the category key is
                // missing.
                foreach(var pack in ShapeExplorer.Instance.blockerInternalPackDatas)
                {
                    if (pack.packCategory != "_mine")
                        continue;

                    if (pack.meshIdsInPack.Count > 0)
                    {
                        ShapeExplorer.Instance.AddShapeToInternalPack(EnuDesignType.Voxel, "_mine", this._currentDataModelMesh.uniqueID);
                    }
                }

                // The new ID is inserted at index 0 of the category's list.
                HandleSocialEvents.Instance.meshInVoxelCategoriesIds["_mine"].Insert(0, this._currentDataModelMesh.uniqueID);
            }
        }
        else
        {
            if (HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey("_drawn"))
            {
                foreach (var pack in ShapeExplorer.Instance.shaperInternalPackDatas)
                {
                    if (pack.packCategory != "_drawn")
                        continue;

                    if (pack.meshIdsInPack.Count > 0)
                    {
                        ShapeExplorer.Instance.AddShapeToInternalPack(EnuDesignType.Shaper, "_drawn", this._currentDataModelMesh.uniqueID);
                    }
                }

                HandleSocialEvents.Instance.meshInCategoriesIds["_drawn"].Insert(0, this._currentDataModelMesh.uniqueID);
            }

			// Called for every Shaper capture, whether or not the _drawn category exists.
			ShapePanelManager.Instance.ShapeAddedToCategory();
        }

        // Marked as loaded and new, then saved again with a different third flag than the one
        // CompleteCapture used.
        this._currentDataModelMesh.isBaseDataLoaded = true;
        this._currentDataModelMesh.newShape = true;
        this._currentDataModelMesh.Save(true, true, false, false);

        MeshManager.Instance.AddMeshData(this._currentDataModelMesh);

        if (currentShapeType == EnuDesignType.Voxel)
        {
            // If the user is viewing _mine, the shape is added to the visible list; otherwise that
            // category's new-item counter starts at 1 or goes up by one, and the badge is shown.
            if (UserSettings.Instance.currentCategoryVoxel == "_mine")
            {
                PopulateAssets.Instance.AddNewShape(this._currentDataModelMesh.uniqueID, "_mine");
            }
            else
            {
                if (UserSettings.Instance.newBlocksInCategory.ContainsKey("_mine"))
                    UserSettings.Instance.newBlocksInCategory["_mine"]++;
                else
                    UserSettings.Instance.newBlocksInCategory.Add("_mine", 1);

                VoxelPanelManager.Instance.newShapesBadge.SetActive(true);
            }
        }
        else
        {
            if (UserSettings.Instance.currentCategory == "_drawn")
            {
                PopulateAssets.Instance.AddNewShape(this._currentDataModelMesh.uniqueID, "_drawn");
            }
            else
            {
                if (UserSettings.Instance.newShapesInCategory.ContainsKey("_drawn"))
                    UserSettings.Instance.newShapesInCategory["_drawn"]++;
                else
                    UserSettings.Instance.newShapesInCategory.Add("_drawn", 1);

                ShapePanelManager.Instance.newShapesBadge.SetActive(true);
            }

			// Set before AddAndSelectShape adds the new shape at the origin.
			ShapeManager.Instance.newDrawnShape = true;
            ShapeManager.Instance.AddAndSelectShape(Vector3.zero, this._currentDataModelMesh.uniqueID, true);

            // Bounds are normalised so that the longer side is 1, then multiplied by the global
            // scaling factor; e.g. 4x2 bounds give (1, 0.5). The z size is dropped.
            Bounds bound = ShapeEditor.Instance.shapeBounds;

            Vector2 v = bound.size;

            if (v.x > v.y)
            {
                v = new Vector2(1.0f, (v.y) / (v.x));
            }
            else
            {
                v = new Vector2((v.x) / (v.y), 1.0f);
            }

            v *= ShapeManager.Instance.globalShapeScalingFactor;

            // Relies on AddAndSelectShape having made the new shape the first selected entry.
            GameObject sp = ShapeManager.Instance.selectedShapes[0];
            ViewShape spView = sp.GetComponent<ViewShape>();

            // Scale is the bounds size divided by the normalised size. With 4x2 bounds and a
            // factor of 2, v is (2, 1) and the scale is (2, 2, 1). A zero size on either side
            // skips both the move and the scale.
            if (v.x != 0 && v.y != 0)
            {
                if (bound.size.x != 0)
                {
                    if (bound.size.y != 0)
                    {
						Vector3 scaleVect = new Vector3(bound.size.x / v.x, bound.size.y / v.y, 1);
                        spView.Move(bound.center, ShapeManager.Instance.CurrentTime, true, true);
                        spView.Scale(bound.center, scaleVect, true, ShapeManager.Instance.CurrentTime);
                    }
                }
            }
        }

		// Passing true makes the analytics event record a success.
		Cancel(true);
    }

    /// <summary>
    /// Resets the volume to a fresh frame, hides and clears the panel, destroys the preview
    /// objects, logs the result and shows the editor slide panel again. With the default false, the
    /// event records a failure.
    /// </summary>
    public void Cancel(bool shapeCompleted = false)
    {
		// The voxel volume is reset on every close, Shaper captures included.
		volume.GetCurrentFrame().GenerateNewFrame(true);
		volume.UpdateAllChunks();

        this.rootPanel.SetActive(false);
        this.descriptionInput.value = string.Empty;
        this.titleInput.value = string.Empty;

        if(this._currentMeshObject)
            Destroy(this._currentMeshObject);

        // Destroying these objects also removes the copies created under them in
        // OpenCaptureProcess.
        if (this.shadowFrameObj)
            Destroy(this.shadowFrameObj);

        if (this.outlineFrameObj)
            Destroy(this.outlineFrameObj);

		// The event name is the module's friendly name followed by ":ShapeCreate:Success" or
		// ":ShapeCreate:Failed".
		AnalyticsManager.Instance.LogEvent(ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType) + ":ShapeCreate:" + (shapeCompleted ? "Success" : "Failed"), -1f);

		ShapeManager.Instance.ShowHideEditorSlidePanel(true);
    }

    /// <summary>
    /// Turns off the scene and popup cameras so that only the capture setup renders, and reads a
    /// square icon from the screen after the frame ends. It then widens the view, reads a 64-pixel
    /// thumbnail and writes both as PNG files. Finally it re-enables the cameras it turned off and
    /// continues the save.
    /// </summary>
    IEnumerator SnapIcon()
    {
        // The viewport is turned off so it stops setting the camera rect that is changed below.
        this.CurrentCamera.GetComponent<UIViewport>().enabled = false;

        ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
        ReferenceManagerSplash.Instance.editorShapesCamera.enabled = false;
        ReferenceManagerSplash.Instance.designBoundsCamera.enabled = false;
        ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = false;
        ReferenceManagerSplash.Instance.popupsCamera.enabled = false;
        this.shadowCamera.clearFlags = CameraClearFlags.SolidColor;
        // The shadow camera clears to transparent black, so only the blurred shadow is left in its
        // pass.
        this.shadowCamera.backgroundColor = new Color(0, 0, 0, 0);
        this.shadowCamera.gameObject.GetComponent<Blur>().blurSpread = 0.6f;
        yield return new WaitForEndOfFrame();

        // The grab area is 260 pixels as a fraction of the screen on each axis, capped by the
        // camera's own rect. E.g. on a 1920x1080 screen with a 0.1-wide rect, the width ratio
        // becomes 0.1 and captureSize becomes 192.
        float scaleRatioX = 260.0f / Screen.width;
        float scaleRatioY = 260.0f / Screen.height;
        int captureSize = 256;

        if (CurrentCamera.rect.width < scaleRatioX)
        {
            scaleRatioX = CurrentCamera.rect.width;
            captureSize = (int)(CurrentCamera.rect.width * Screen.width);
        }

        // The height check can only lower captureSize further, which keeps the grab square.
        if (CurrentCamera.rect.height < scaleRatioY)
        {
            scaleRatioY = CurrentCamera.rect.height;
            int heightSize = (int)(CurrentCamera.rect.height * Screen.height);
            if (heightSize < captureSize)
                captureSize = heightSize;
        }

        CurrentCamera.rect = new Rect(CurrentCamera.rect.x, CurrentCamera.rect.y, scaleRatioX, scaleRatioY);

        // The rect's lower-left corner in screen pixels is where the square grab starts.
        Vector3 bottomLeft = CurrentCamera.ViewportToScreenPoint(new Vector3(0f, 0f));
        // ReadPixels reads the rendered screen, so the grab waits until the frame has finished.
        yield return new WaitForEndOfFrame();
        this._snappedIcon = new Texture2D(captureSize, captureSize, TextureFormat.ARGB32, false);
        this._snappedIcon.ReadPixels(new Rect(bottomLeft.x, bottomLeft.y, captureSize, captureSize), 0, 0);
        this._snappedIcon.Apply();
        _snappedIcon.name = "ShapeCapture SnapIcon";

        // A grab that is not 256 pixels is passed to TextureScale.Bilinear with a 256x256 target
        // before encoding.
        if (captureSize != 256)
            TextureScale.Bilinear(this._snappedIcon, 256, 256);

        byte[] bytes = this._snappedIcon.EncodeToPNG();
        // A smaller blur spread is set for the widened thumbnail pass.
        this.shadowCamera.gameObject.GetComponent<Blur>().blurSpread = 0.1f;

        Texture2D thumbnail = new Texture2D(64, 64, TextureFormat.ARGB32, false);

        // Zoom out
        var distance = this.CurrentCamera.transform.position.magnitude;
        var originalFieldOfView = this.CurrentCamera.fieldOfView;
        // The view height at that distance is multiplied by 4 and turned back into a field of
        // view, so the distance cancels out; e.g. 60° becomes about 133°.
        var frustumHeight = 2f * distance * Mathf.Tan(this.CurrentCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 4.0f;
        this.CurrentCamera.fieldOfView = 2f * Mathf.Atan(frustumHeight * 0.5f / distance) * Mathf.Rad2Deg;

        yield return new WaitForEndOfFrame();

        // The 64-pixel thumbnail grab starts at viewport point (0.375, 0.375), the lower-left
        // corner of the central quarter of the view.
        bottomLeft = CurrentCamera.ViewportToScreenPoint(new Vector3(0.375f, 0.375f));
        thumbnail.ReadPixels(new Rect(bottomLeft.x, bottomLeft.y, 64, 64), 0, 0);
        thumbnail.Apply();
        thumbnail.name = "ShapeCapture SnapIcon thumb";

        byte[] tBytes = thumbnail.EncodeToPNG();

        // The field of view is restored before the files are written and the cameras are
        // re-enabled.
        this.CurrentCamera.fieldOfView = originalFieldOfView;

		// Files are named after the model's unique ID: the thumbnail as the ID plus ".png", and
		// the large icon as the ID plus "_lrg.png".
		File.WriteAllBytes(MakerAssets.PATH_MESHES + this._currentDataModelMesh.uniqueID + ".png", tBytes);

		File.WriteAllBytes(MakerAssets.PATH_MESHES + this._currentDataModelMesh.uniqueID + "_lrg.png", bytes);
        
        // The model keeps both textures in memory alongside the written files.
        this._currentDataModelMesh.largeTexture = this._snappedIcon;
        this._currentDataModelMesh.texture = thumbnail;

        ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true;
        ReferenceManagerSplash.Instance.editorShapesCamera.enabled = true;
        ReferenceManagerSplash.Instance.designBoundsCamera.enabled = true;
        ReferenceManagerSplash.Instance.manipulationControlsCamera.enabled = true;
        this.shadowCamera.clearFlags = CameraClearFlags.Skybox;
        ReferenceManagerSplash.Instance.popupsCamera.enabled = true;
        this.CurrentCamera.GetComponent<UIViewport>().enabled = true;

        // Called only after both grabs and the camera restore, so the rest of the save sees the
        // finished textures.
        AddToDrawerAndClose();
    }

    /// <summary>
    /// Restarts the title error prompt: stops any iTween on it, resets its scale, shows it and
    /// replays its colour tween from the start colour.
    /// </summary>
    void ShowForgotTitleError()
    {
        iTween.Stop(titleErrorObject);
        titleErrorObject.transform.localScale = Vector3.one;
        titleErrorObject.SetActive(true);
        TweenColor colorTween = titleErrorObject.GetComponent<TweenColor>();
        titleErrorObject.GetComponent<UISprite>().color = colorTween.from;
        colorTween.ResetToBeginning();
        colorTween.PlayForward();
    }

    /// <summary>
    /// Slider callback that shows the same 1–25 cost that CompleteCapture stores, read from
    /// UIProgressBar.current, the control raising the event.
    /// </summary>
    public void CostSliderMoved()
    {
        int cost = Mathf.Clamp(Mathf.RoundToInt(UIProgressBar.current.value * 25), 1, 25);
        this.selectedTokenCostLabel.text = cost.ToString();
    }
}
