/*
 * Builds a running scene in code, the way a saved scene would load. Load finds the MonoBehaviour
 * types that expose a static Instance of their own type and makes one inactive GameObject for
 * each. It fills their serialized fields through Fill and Resolve, sets each Instance, and lets
 * Dress add the hand-wired parts. It then points SocialManager at a loopback host and activates
 * the roots so Awake and Start run. Managers and Prefabs are shared by Fill, Resolve, Add and
 * Child, so those helpers work only while Load is running and after it has set both. Set
 * imageMaker before calling Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

// Builds the scene as a saved one would: one GameObject per manager, serialized references filled, lists and strings empty.
public static class Scene
{
    /// <summary>
    /// Maps each manager type to its single component. Resolve returns the entry for any field
    /// whose declared type is exactly that type, so references between managers all land on the
    /// same object. Load clears it, so a second Load never resolves to the objects of an earlier
    /// one.
    /// </summary>
    public static Dictionary<Type, MonoBehaviour> Managers = new Dictionary<Type, MonoBehaviour>();

    /// <summary>
    /// An inactive holder for objects that Resolve treats as prefabs, so they never wake. Load
    /// recreates it each time.
    /// </summary>
    static GameObject Prefabs;

    // The product worker's build of the scene (SocialManager.isImageMaker set) and the product it makes.
    public static EnuProductType? imageMaker;

    // The app's files (persistent data, the build's streaming assets, the current directory) under one folder.
    public static void UseFolder(string data)
    {
        Application.rootFolder = data;
        // The directory must exist before it becomes the current directory, and creating one that
        // already exists does nothing.
        Directory.CreateDirectory(data);
        Directory.SetCurrentDirectory(data);
        string buildDate = Path.Combine(Application.streamingAssetsPath, "build_date.txt");
        // Written only when missing, so an existing date survives later runs. The value is the UTC
        // day in yyyy-MM-dd form.
        if (!File.Exists(buildDate)) File.WriteAllText(buildDate, DateTime.UtcNow.ToString("yyyy-MM-dd"));
    }

    // port: where the server stand-in listens (or, offline, where nothing does); 0 picks a free one.
    public static void Load(int port = 0)
    {
        // Without this, Resolve could hand new fields a manager left over from an earlier Load.
        Managers.Clear();
        // A fresh scene's gesture reader: one object, no listeners left from an earlier scene of this process.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(IT_Gesture).TypeHandle);
        // Each public static event is expected to be field-like, stored in a private static field
        // of the same name. Setting that field to null drops every handler.
        foreach (EventInfo e in typeof(IT_Gesture).GetEvents(BindingFlags.Static | BindingFlags.Public))
            typeof(IT_Gesture).GetField(e.Name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        // A gesture object is added only when an active one can't be found.
        if (UnityEngine.Object.FindObjectOfType<IT_Gesture>() == null) new GameObject("IT_Gesture").AddComponent<IT_Gesture>();
        Prefabs = new GameObject("Prefabs");
        // Objects under an inactive parent get no Awake, so the prefabs stay dormant until they
        // are instantiated.
        Prefabs.SetActive(false);
        List<GameObject> roots = new List<GameObject>();
        // The order comes from ManagerTypes, which sorts by name.
        foreach (Type t in ManagerTypes())
        {
            GameObject go = new GameObject(t.Name);
            // Components added to an inactive object don't Awake. Every manager therefore waits
            // until its references and singletons are set and the roots are switched on below.
            go.SetActive(false);
            roots.Add(go);
            Managers[t] = (MonoBehaviour)go.AddComponent(t);
        }
        // Filling begins only after every manager exists, so Resolve finds a manager by type
        // instead of building a second copy. Each chain starts with the manager itself.
        foreach (KeyValuePair<Type, MonoBehaviour> m in Managers)
            Fill(m.Value, new List<Component> { m.Value });
        // Every singleton is set before any Awake runs, as the scene's script execution order ensures.
        foreach (KeyValuePair<Type, MonoBehaviour> m in Managers)
            InstanceField(m.Key)?.SetValue(null, m.Value);
        // Dress reads the Instance fields, so it must come after they are set.
        Dress();
        Point((SocialManager)Managers[typeof(SocialManager)], "127.0.0.1:" + (port == 0 ? FreePort() : port));
        ((SocialManager)Managers[typeof(SocialManager)]).isImageMaker = imageMaker.HasValue;
        ((SocialManager)Managers[typeof(SocialManager)]).productCreatorType = imageMaker ?? EnuProductType.NoProduct;
        // Activating the roots runs Awake and OnEnable on the managers and on their filled
        // children, and Start follows on the next frame.
        foreach (GameObject go in roots) go.SetActive(true);
        // The worker's Start points the asset root at a remote host: the start points it back here after that.
        SocialManager social = (SocialManager)Managers[typeof(SocialManager)];
        // The local asset root is captured now, before the worker's Start replaces it.
        // StartCoroutine needs the object active, so this call has to follow the activation.
        if (imageMaker.HasValue) social.StartCoroutine(PointAssetsAfterStart(social, social.m_sAssetRootUrl));
        // A manager that switched itself off on waking (the image editor) is no singleton until shown.
        foreach (KeyValuePair<Type, MonoBehaviour> m in Managers)
            if (!m.Value.isActiveAndEnabled) InstanceField(m.Key)?.SetValue(null, null);
    }

    // What a saved scene holds beyond its references: the parts that the app reaches through GetComponent at start.
    static void Dress()
    {
        // The return value is discarded; the child only has to exist so it can be found under the
        // panel.
        Child<UIButton>(HeroEditor.Instance.heroFinishPanel, "FinishButton");
        Child<UILabel>(DesignManager.Instance.buttonClass.gameObject, "Label");
        Child<MeshRenderer>(ReferenceManagerSplash.Instance.editorHero.gameObject, "Body");
        Add<ZenFulcrum.EmbeddedBrowser.Browser>(SampleWebView.Instance.webViewObjectStandalone);
        Add<TweenColor>(UserSettings.Instance.connectionIndicatorLabel.gameObject);
        Add<UILabel>(UserSettings.Instance.addChangePasswordButton);
        // Add returns an existing label component unchanged, and then only its key is set.
        Add<SL_NGUILabel>(UserSettings.Instance.addChangePasswordButton).localizedKey = "SettingsPasswordAdd"; // the password button's label, renamed by a password change
        Add<UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration>(IsoWorld.Instance.isoWorldCamera.gameObject);
        GameObject shapesCamera = ReferenceManagerSplash.Instance.editorShapesCamera.gameObject;
        Add<UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration>(shapesCamera);
        Add<UIViewport>(shapesCamera).sourceCamera = null; // the editor's view fills the screen
        Add<UnityStandardAssets.ImageEffects.BloomOptimized>(shapesCamera);
        Add<UnityStandardAssets.ImageEffects.ScreenSpaceAmbientOcclusion>(shapesCamera);
        // Index 0 exists only if Fill gave this array a slot. Fill does that for arrays of objects
        // or components on a type with a visibleIdx field.
        LoginManager.Instance.offlineAddPasswordInput[0] = Child<UIInput>(LoginManager.Instance.gameObject, "OfflinePasswordInput");
        Add<StudentDetails>(LoginManager.Instance.studentCardPrefab);
        // Passing false keeps the grid's local position under its new parent.
        LoginManager.Instance.studentGrid.transform.SetParent(LoginManager.Instance.groupLoginPanel.transform, false); // the cards show with their panel only
        ReferenceManagerStart start = ReferenceManagerStart.Instance;
        // The negative x and y put the drawer to the upper left, and z = 1000 places it in front
        // of the UI cameras as the comment describes.
        Add<UIGrid>(start.shape3DInShapePanelGrid).transform.localPosition = new Vector3(-900, 400, 1000); // the drawer along the top, before the UI cameras
        start.shape3DInShapePanelGrid.layer = LayerMask.NameToLayer("PopupLoadDrawerItems"); // the drawer's layer, which its cards take: a press on one is not on the canvas
        GameObject card = PopulateAssets.Instance.shapeTemplate.gameObject; // a drawer card, pressed and dragged by the pointer
        // A 180 by 180 box, one unit deep, for the pointer to hit.
        Add<BoxCollider>(card).size = new Vector3(180, 180, 1);
        Add<MeshRenderer>(start.flashObject);
        Add<ParticleSystem>(start.toonCountdownPrefab);
        Child<UISlider>(start.bendShapePanel, "Slider");
        Add<UIGrid>(start.shape3DInVoxelGrid);
        // There are six colours, so six buttons named Colour0 to Colour5 are made, each taking the
        // colour at its index.
        Color[] palette = { Color.red, Color.yellow, Color.green, Color.blue, Color.white, Color.black };
        GameObject paletteRoot = Child<Transform>(start.gameObject, "Palette").gameObject;
        start.paletteButtons = new PaletteColor[palette.Length];
        for (int i = 0; i < palette.Length; i++)
        {
            start.paletteButtons[i] = Child<PaletteColor>(paletteRoot, "Colour" + i);
            Add<BoxCollider>(start.paletteButtons[i].gameObject);
            // Fill gives a new renderer its own Standard material, so tinting it here tints only
            // this button. Colour2, for example, becomes green.
            Add<MeshRenderer>(start.paletteButtons[i].gameObject).sharedMaterial.color = palette[i];
        }
        DesignManager.Instance.competitionFinishPanel.panelType = PanelType.competition;
        FinishPanel entry = DesignManager.Instance.competitionFinishPanel;
        // Each error object gets its own TweenColor.
        foreach (GameObject error in new[] { entry.missingTitleError, entry.missingDescriptionError, entry.missingEmailError, entry.ageGroupError, entry.notAgreedError })
            Add<TweenColor>(error); // flashed when its field is left empty
        FinishPanel finish = DesignManager.Instance.regularFinishPanel;
        finish.titleInput = start.polaroidTitleInput; // the polaroid's inputs are the finish panel's
        finish.descriptionInput = start.polaroidDescriptionInput;
        finish.rateChallengeStars = new UISprite[5]; // the lit stars, each on the tappable star named by the rating it gives
        // Star i sits on a child named i+1, and its lit sprite is a "Lit" child below that. For i
        // = 0 this is "1/Lit", for i = 4 it is "5/Lit".
        for (int i = 0; i < 5; i++) finish.rateChallengeStars[i] = Child<UISprite>(Child<Transform>(finish.rateChallengePanel, (i + 1).ToString()).gameObject, "Lit");
        GameObject[] shields = CompleteStepsHandler.Instance.buttonShields;
        // Only the slots Fill left in the array are replaced; the length is unchanged, so an empty
        // array stays empty.
        for (int i = 0; i < shields.Length; i++)
            (shields[i] = Child<Transform>(CompleteStepsHandler.Instance.gameObject, "Shield" + i).gameObject).SetActive(false); // shown by the finish tutorial
        ColorPicker.Instance.onChange.Add(new EventDelegate(ColorPicker.Instance.ApplyToPalette));
        ColorPicker picker = ColorPicker.Instance; // the wheel: in the picker's panel (hidden until shown), before the UI cameras
        picker.transform.SetParent(start.shaperCustomColorPickerPanel.transform, false);
        // The wheel sits in front by four radii. A radius of 100, for example, puts it at z = 400.
        picker.transform.localPosition = new Vector3(0, 0, 4 * picker.wheelRadius);
        picker.gameObject.layer = LayerMask.NameToLayer("UI");
        // The box matches the wheel's diameter on both axes.
        Add<BoxCollider>(picker.gameObject).size = new Vector3(2 * picker.wheelRadius, 2 * picker.wheelRadius, 1);
        picker.brightnessSlider.onChange.Add(new EventDelegate(picker.OnBrightnessChanged));
        // The panel is switched off after the wheel is moved into it, so the wheel is hidden along
        // with it.
        start.shaperCustomColorPickerPanel.SetActive(false);
        foreach (UIButton tab in new[] { start.toolsTabButton, start.challengeTabButton, start.workspaceTabButton, start.printerTabButton })
            Add<UISprite>(tab.gameObject);
        Child<UISprite>(ShapeManager.Instance._shear, "Background");
        foreach (GameObject b in new[] { ShapeManager.Instance._shear, ShapeManager.Instance._flip, ShapeManager.Instance._snapping })
            Add<UIButtonSelectable>(b);
        GameObject ground = ReferenceManagerEditor.Instance.platformBaseRenderer.gameObject; // the turntable: shapes rest on z = 0
        ground.name = "simpleBase"; // the names DesktopInputManager looks for on a voxel click
        ReferenceManagerEditor.Instance.hitboxCollider.name = "Hitbox";
        ground.layer = LayerMask.NameToLayer("Shapes");
        ground.tag = "BackGround";
        BoxCollider groundBox = Add<BoxCollider>(ground);
        // With this centre and a depth of 1, the box spans z 0 to 1 across a 1000 by 1000 area.
        groundBox.center = new Vector3(0, 0, 0.5f);
        groundBox.size = new Vector3(1000, 1000, 1);
        // The voxel volume: a voxel to a 5 mm tile of the turntable, centred on it and built up from it (-z) as ModifyTerrain builds up its z.
        PicaVoxel.Volume volume = World.Instance.modifyTerrain.voxelObject;
        volume.VoxelSize = 5f;
        // A 180 degree turn about x flips y and z, so the volume builds toward -z.
        ReferenceManagerEditor.Instance.voxelObject.transform.localRotation = Quaternion.Euler(180, 0, 0);
        // This shifts the volume by half its voxel extent. XSize and YSize of 32, for example,
        // give (-80, 80, 0). After the flip, that centres it on the turntable.
        ReferenceManagerEditor.Instance.voxelObject.transform.localPosition = new Vector3(-volume.XSize, volume.YSize, 0) * volume.VoxelSize / 2;
        MeshImporter.Instance.panel.SetActive(false);
        ShapeCapture.Instance.rootPanel.SetActive(false);
        CompleteStepsHandler.Instance.standardRewardPanel.SetActive(false);
        ReferenceManagerSplash splash = ReferenceManagerSplash.Instance;
        foreach (Camera c in new[] { splash.popupsCamera, splash.loginScreenCamera, splash.manipulationControlsCamera, start.homePageCamera, start.uiBarsHomeScreenCamera, start.uiBarsEditorScreenCamera, start.otherUICamera })
            Add<UICamera>(c.gameObject);
        LanguageSelector languages = Child<LanguageSelector>(LoginManager.Instance.gameObject, "LanguageSelector");
        // Each language uses its code as its sprite name as well.
        languages.languages = Array.ConvertAll(new[] { "en-GB", "en-US", "fa-IR", "ja-JP", "ko-KR", "zh-CHS" }, c => new Language { languageCode = c, spriteName = c });
        languages.selectedFlagSprite = new[] { Child<UISprite>(languages.gameObject, "SelectedFlag") };
        languages.languageButtonGrid = new[] { Child<UIGrid>(languages.gameObject, "Flags") };
        // Made under the inactive holder, so the flag button behaves as a prefab.
        GameObject flag = Child<UISprite>(Prefabs, "FlagButton").gameObject;
        Add<UIButton>(flag);
        languages.languageButton = new[] { flag };
        foreach (GameObject grid in new[] { DesignManager.Instance.gridPanel, TemplateBrowser.Instance.gridPanel })
        {
            Add<UIPanel>(grid);
            // The scroll bar is a new child of the same grid, and PanelScroller later reads this
            // UIScrollView.
            Add<UIScrollView>(grid).verticalScrollBar = Child<UIProgressBar>(grid, "ScrollBar");
        }
        Add<UISprite>(HeroEditor.Instance.buyButtonObject);
        Add<UIButton>(HeroEditor.Instance.partButtonPrefab);
        Child<Transform>(HeroEditor.Instance.partButtonPrefab, "lock");
        Child<Transform>(HeroEditor.Instance.partButtonPrefab, "incompatible");
        Add<Animator>(((AutotestController)Managers[typeof(AutotestController)]).fingerPrefab);
        // The test bot's tasks sit on the widgets they drive (the login on the login screen); its control button by its controls.
        AutotestController bot = (AutotestController)Managers[typeof(AutotestController)];
        Child<UISprite>(bot.fingerPrefab, "Finger"); // the finger up, then pressed, as a replay shows them
        Child<UISprite>(bot.fingerPrefab, "FingerPressed");
        // These objects are the ones Fill built for the two task fields. They are destroyed before
        // the tasks are moved onto their real widgets.
        UnityEngine.Object.DestroyImmediate(bot.loginTestTask.gameObject);
        UnityEngine.Object.DestroyImmediate(bot.autotestTaskInput.gameObject);
        bot.loginTestTask = Add<AutotestTaskLogin>(LoginManager.Instance.loginRoot);
        // The class back button below gets priority 2, so it outranks this login task.
        bot.loginTestTask.priority = 1;
        bot.autotestTaskInput = Add<AutotestTaskInput>(((Search)Managers[typeof(Search)]).input.gameObject);
        // The input is set explicitly, although the task would fall back to the UIInput on its own
        // object.
        bot.autotestTaskInput.input = ((Search)Managers[typeof(Search)]).input;
        foreach (UIButtonSelectable tab in new[] { HomeMenu.Instance.galleryTab, HomeMenu.Instance.myDesignsTab })
            Add<AutotestTask>(tab.gameObject);
        Child<AutotestControlButton>(bot.testControlsRoot, "AutotestControlButton").controls = bot.testControlsButtonsRoot;
        UIButton classBack = Child<UIButton>(LoginManager.Instance.classChoicePanel, "classBackButton"); // skips the class step
        // Wired by method name, so a rename of OnBackButtonClicked breaks this only at run time.
        classBack.onClick.Add(new EventDelegate(LoginManager.Instance, "OnBackButtonClicked"));
        Add<AutotestTask>(classBack.gameObject).priority = 2;
        HeroEditor hero = HeroEditor.Instance;
        hero.skinColour = Color.white; // the empty hero's skin, as after a logout (IsHeroEmpty)
        hero.hairColours = new[] { Color.black, new Color(0.4f, 0.2f, 0.1f), new Color(0.9f, 0.8f, 0.4f), new Color(0.7f, 0.3f, 0.1f), Color.grey };
        hero.presetColourButtons = new ColourPreset[5];
        // Five preset buttons, Preset0 to Preset4, each with a Primary and a Secondary sprite.
        for (int i = 0; i < 5; i++)
        {
            hero.presetColourButtons[i] = Child<ColourPreset>(hero.gameObject, "Preset" + i);
            hero.presetColourButtons[i].sprites = new[] { Child<UISprite>(hero.presetColourButtons[i].gameObject, "Primary"), Child<UISprite>(hero.presetColourButtons[i].gameObject, "Secondary") };
        }
        // The hero tutorial that DesignManager starts on a new user's hero: a panel, three steps, a next button.
        PopupTutorial heroTutorial = new PopupTutorial { name = "hero", rootPanel = Child<UIPanel>(PopupTutorials.Instance.gameObject, "HeroTutorial").gameObject };
        // Three steps, HeroStep0 to HeroStep2, appended to the tutorial's step list.
        for (int i = 0; i < 3; i++) heroTutorial.steps.Add(new Step { panel = Child<UIWidget>(heroTutorial.rootPanel, "HeroStep" + i).gameObject });
        EventDelegate next = new EventDelegate(PopupTutorials.Instance, "NextPressed");
        // The first parameter of NextPressed is given the value true.
        next.parameters[0] = new EventDelegate.Parameter(true);
        Child<UIButton>(heroTutorial.rootPanel, "HeroTutorialNext").onClick.Add(next);
        PopupTutorials.Instance.tutorials.Add(heroTutorial);
        Add<ImageEditor>(PopupManager.Instance.imageEditorPrefab);
        // Replaces whatever array Fill made, so the maze is the only game.
        GameMaker.Instance.games = new GameBase[] { Add<MazeMaker>(GameMaker.Instance.gameObject) }; // the maze with its start and end markers and its hero
        SelectedGalleryItem.Instance.editButton[0].name = "Button (Edit)";
        UIInput commentInput = SelectedGalleryItem.Instance.commentInput[0];
        Add<SL_NGUIInput>(commentInput.gameObject);
        SuggestionInput mentions = Add<SuggestionInput>(commentInput.gameObject);
        // At most five suggestions are offered.
        mentions.maxSuggestions = 5;
        Add<AtUserButton>(mentions.suggestionButtonPrefab);
        Add<UIButton>(mentions.suggestionButtonPrefab);
        // Both handlers go on the comment input itself, so typing and submitting reach the
        // suggestion list.
        commentInput.onChange.Add(new EventDelegate(mentions.OnValueChanged));
        commentInput.onSubmit.Add(new EventDelegate(mentions.OnSubmit));
        foreach (TagsFlow tags in new[] { SelectedGalleryItem.Instance.tagsFlow[0], ShapeExplorer.Instance.tagsFlow })
        {
            Add<UISprite>(tags.tagPrefab.tagBackground);
            Add<BoxCollider>(tags.tagPrefab.gameObject);
            // Every tag made from this prefab therefore starts without a delete cross.
            tags.tagPrefab.deleteCross.SetActive(false); // shown by SetData on a deletable tag
        }
        ShapeExplorer.Instance.tagsFlow.itemType = EnuItemType.Mesh;
        Add<UIDragCamera>(ShapeExplorer.Instance.packTemplate.gameObject); // the pack prefab's Awake joins it to the featured view
        DesignManager.Instance.buttonWorld.name = "Worldwide"; // the scope it sends; "World" is the World manager's object
        DesignManager.Instance.buttonSchool.name = "School";
        DesignManager.Instance.buttonClass.name = "Class";
        SelectedGalleryItem.Instance.copyButton[0].name = "Button (Copy)";
        SelectedGalleryItem.Instance.replayButton[0].name = "Button (Replay)";
        SelectedGalleryItem.Instance.arButton[0].name = "Button (AR)";
        DesignManager.Instance.wrapContent.columnCount = 5;
        // Ten items in five columns make two rows.
        for (int i = 0; i < 10; i++)
            Child<BrowserItemClick>(DesignManager.Instance.wrapContent.gameObject, "GalleryItem" + i);
        Add<LookAt>(IsoWorld.Instance.RocketGuy);
        IsoWorld.Instance.RocketGuyUI.SetActive(false);
        IsoWorld.Instance.isoWorldRoot.SetActive(false); // the hub shows from the challenge tab
        Add<Animator>(IsoWorld.Instance.clickMarker);
        foreach (DoorType door in Enum.GetValues(typeof(DoorType)))
            Child<DoorEnterTrigger>(IsoWorld.Instance.isoWorldRoot, door + "Door").doorType = door;
        IsoWorld.Instance.heroExitRoomTransforms = new Transform[8]; // one per door, then the rocket guy's
        // Eight exits, Exit0 to Exit7, one per array slot.
        for (int i = 0; i < 8; i++) IsoWorld.Instance.heroExitRoomTransforms[i] = Child<Transform>(IsoWorld.Instance.isoWorldRoot, "Exit" + i);
        // The typewriter goes on the label's object, and GetComponent returns the label that Child
        // just made there.
        MaskedMakers.Instance.leftSpeechLabel = new[] { Add<TypewriterEffect>(Child<UILabel>(MaskedMakers.Instance.leftSpeechBubble, "Label").gameObject).GetComponent<UILabel>() };
        splash.editorHero.lookAt = Add<LookAt>(splash.editorHero.gameObject);
        splash.editorHero.navMeshAgent = Add<UnityEngine.AI.NavMeshAgent>(splash.editorHero.gameObject);
        DesignManager.Instance.selectedGalleryItem = null; // runtime state: nothing is selected in a saved scene
        GearsManager gears = GearsManager.Instance; // runtime state too: no gear is powered or selected, no rod drawn
        // These objects are the ones Fill made for fields a saved scene leaves empty. The pins are
        // reached through their transforms so every entry exposes gameObject the same way.
        foreach (Component c in new Component[] { gears.poweredGear, gears.selectedGear, gears.inProgressRod, gears.pinStart.transform, gears.pinEnd.transform })
            UnityEngine.Object.DestroyImmediate(c.gameObject);
        // The fields are cleared after destruction so they hold null rather than destroyed
        // objects.
        gears.poweredGear = gears.selectedGear = null;
        gears.inProgressRod = null;
        gears.pinStart = gears.pinEnd = null;
        Add<MeshRenderer>(ReferenceManagerEditor.Instance.platformObject);
        Add<MeshRenderer>(ReferenceManagerEditor.Instance.simplePlatformObject);
        ShapeManager.Instance.platformColorsWindows = new Color[] { Color.grey, Color.grey, Color.grey, Color.grey, Color.grey, Color.grey };
        TemplateBrowser.Instance.wrapContent.columnCount = 4;
        // Twelve templates in four columns make three rows.
        for (int i = 0; i < 12; i++)
            Child<BrowserItemClick>(TemplateBrowser.Instance.wrapContent.gameObject, "Template" + i);
        UIButton templatesButton = Child<UIButton>(TemplateBrowser.Instance.gameObject, "templatesButton"); // opens the template panel, then searches
        // The handlers run in order, so the panel is visible before the search starts.
        templatesButton.onClick.Add(new EventDelegate(() => TemplateBrowser.Instance.browserPanel.SetActive(true)));
        templatesButton.onClick.Add(new EventDelegate(TemplateBrowser.Instance.SearchWithCurrentSettings));
        Add<FollowObject>(ShapeCapture.Instance.outlineCamera.gameObject);
        Add<FollowObject>(ShapeCapture.Instance.shadowCamera.gameObject);
        Add<UnityStandardAssets.ImageEffects.Blur>(ShapeCapture.Instance.shadowCamera.gameObject);
        GameObject moviePopup = Child<Transform>(HelpManager.Instance.gameObject, "MoviePopup").gameObject;
        // The movie panel moves into the popup and is hidden along with it.
        HelpManager.Instance.currentMoviePanel.transform.SetParent(moviePopup.transform, false);
        moviePopup.SetActive(false);
        foreach (Camera c in new[] { ShapeCapture.Instance.blockerCaptureCamera, ShapeCapture.Instance.shaperCaptureCamera })
        {
            Add<UIViewport>(c.gameObject);
            Add<CameraOrbit>(c.gameObject);
        }
        // The UI helpers on the widgets they work on, their references set as a saved scene sets them.
        IsoWorld.Instance.dailyScreenTitle.gameObject.AddComponent<LabelScroller>();
        PanelScroller up = Child<Transform>(DesignManager.Instance.gameObject, "ScrollUp").gameObject.AddComponent<PanelScroller>();
        PanelScroller down = Child<Transform>(DesignManager.Instance.gameObject, "ScrollDown").gameObject.AddComponent<PanelScroller>();
        up.direction = PanelScroller.Direction.Up;
        down.direction = PanelScroller.Direction.Down;
        // This is the UIScrollView added to the grid panel above, which both buttons share.
        up.panelToScroll = down.panelToScroll = DesignManager.Instance.gridPanel.GetComponent<UIScrollView>();
        up.oppositeDirectionButton = down;
        down.oppositeDirectionButton = up;
        down.eventReceiver = DesignManager.Instance.gameObject;
        // Only the down button reports reaching the end of the gallery.
        down.functionName = "OnGalleryEndReached";
        Swiper swiper = Child<Transform>(DesignManager.Instance.gameObject, "ModuleSwiper").gameObject.AddComponent<Swiper>();
        // Each module name gets a child, for example "Shaper", with a "Background" sprite under
        // it. The parent of that sprite is the module object itself, and that object is what
        // becomes the button.
        swiper.moduleButtons = Array.ConvertAll(new[] { "Shaper", "Blocker", "Voxel" }, m => Child<UISprite>(Child<Transform>(swiper.gameObject, m).gameObject, "Background").transform.parent.gameObject);
        paletteRoot.AddComponent<OutputSceneInfo>().objectsToOutput = new[] { paletteRoot };
        start.flashObject.AddComponent<SetRenderQueue>();
        ReferenceManagerEditor.Instance.platformObject.AddComponent<ShaderKeywordLooper>();
        // The tick watches the first palette button, red, and reads its renderer's colour.
        SetColourByThreshold tick = start.paletteButtons[0].gameObject.AddComponent<SetColourByThreshold>();
        tick.source = start.paletteButtons[0].GetComponent<MeshRenderer>();
        tick.target = Child<UISprite>(start.paletteButtons[0].gameObject, "Tick");
        // The picker's changes reach the tick as well as the palette.
        ColorPicker.Instance.onChange.Add(new EventDelegate(tick.SetFromSource));
        bot.testControlsButtonsRoot.AddComponent<SetActiveIfEditor>();
        // The target is the BloomOptimized added to this camera earlier.
        shapesCamera.AddComponent<EnableObjectByPlatform>().target = shapesCamera.GetComponent<UnityStandardAssets.ImageEffects.BloomOptimized>();
        start.helpButton.AddComponent<TransformOnPlatforms>();
        Child<PanelByDevice>(start.gameObject, "SharePanels");
        GameObject smallHelp = Child<Transform>(start.helpButton.transform.parent.gameObject, "helpButtonSmall").gameObject;
        smallHelp.SetActive(false);
        // The small button stays hidden, and the helper on the large button holds it as its
        // substitute.
        start.helpButton.AddComponent<SubstituteOnSmallScreens>().replacement = smallHelp;
        start.tabButtonParent.AddComponent<TransformOnSmallScreens>();
    }

    // The app's server settings at this machine, in the dev form that SetServerUrls reads.
    static void Point(SocialManager sm, string host)
    {
        // With useDev on, the host below is what SetServerUrls reads. The app server addresses
        // carry no scheme, since the protocol is kept separately.
        sm.useDev = true;
        sm.protocol = "http://";
        sm.appServerAddressDebug = sm.appServerAddressLive = sm.appServerAddressFallback = host;
        sm.webServerAddress = sm.webServerAddressFallback = "http://" + host;
        sm.m_sAssetRootUrl = "http://" + host + "/assets/";
    }

    /// <summary>
    /// Yields once, so it resumes on a later frame after the SocialManager's Start has run, then
    /// restores the asset root captured when the coroutine was started.
    /// </summary>
    static System.Collections.IEnumerator PointAssetsAfterStart(SocialManager sm, string assets)
    {
        yield return null;
        sm.m_sAssetRootUrl = assets;
    }

    public static int FreePort()
    {
        // Binding port 0 on loopback lets the operating system choose a free port. It is read back
        // and released at once.
        System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Returns the component already on the object if there is one, left unfilled. A component is
    /// filled only when it is newly added, with a chain that starts at itself.
    /// </summary>
    static T Add<T>(GameObject go) where T : Component
    {
        T c = go.GetComponent<T>();
        if (c != null) return c;
        c = go.AddComponent<T>();
        Fill(c, new List<Component> { c });
        return c;
    }

    /// <summary>
    /// Always makes a new child, even when one with the same name exists, so calling it twice gives
    /// two children.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return Add<T>(go);
    }

    /// <summary>
    /// FlattenHierarchy also finds an inherited static field. A type whose Instance is a property
    /// gets null here, so the callers' ?. skip setting it.
    /// </summary>
    static FieldInfo InstanceField(Type t)
    {
        return t.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
    }

    public static IEnumerable<Type> ManagerTypes()
    {
        List<Type> found = new List<Type>();
        foreach (Type t in typeof(MonoBehaviour).Assembly.GetTypes())
        {
            // Only concrete, non-generic MonoBehaviour types are considered.
            if (!t.IsSubclassOf(typeof(MonoBehaviour)) || t.IsAbstract || t.IsGenericTypeDefinition) continue;
            BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            FieldInfo fi = t.GetField("Instance", f);
            // A field named Instance takes precedence, and the property is checked only when there
            // is no such field.
            PropertyInfo pi = fi == null ? t.GetProperty("Instance", f) : null;
            // The member's type must be exactly t. A subclass that inherits a base class's
            // Instance typed as the base is not counted.
            if (fi?.FieldType == t || pi?.PropertyType == t) found.Add(t);
        }
        // Ordinal name order keeps manager creation, and so filling, the same on every run.
        found.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return found;
    }

    static void Fill(Component owner, List<Component> chain)
    {
        // A renderer with no material gets its own new Standard one.
        if (owner is Renderer r && r.sharedMaterial == null) r.sharedMaterial = new Material(Shader.Find("Standard"));
        // Walks from the concrete type up through its bases and stops at the engine's component
        // classes. Each level reads only the fields it declares.
        for (Type t = owner.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                Type ft = f.FieldType;
                // A field counts as serialized if it is public without NonSerialized, or
                // non-public with SerializeField. Readonly fields are skipped on the next line.
                bool serialized = f.IsPublic ? !f.IsDefined(typeof(NonSerializedAttribute)) : f.IsDefined(typeof(SerializeField), true);
                if (!serialized || f.IsInitOnly) continue;
                // Null strings become "", null arrays become empty arrays, and null List<> fields
                // become new lists.
                if (f.GetValue(owner) == null && (ft == typeof(string) || ft.IsArray || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)))
                    f.SetValue(owner, ft == typeof(string) ? "" : ft.IsArray ? Array.CreateInstance(ft.GetElementType(), 0) : Activator.CreateInstance(ft));
                Type et = ft.IsArray ? ft.GetElementType() : null;
                // Screens laid out per device (visibleIdx) hold one layout's parts.
                if (et != null && (et == typeof(GameObject) || typeof(Component).IsAssignableFrom(et)) && t.GetField("visibleIdx") != null)
                {
                    Array a = (Array)f.GetValue(owner);
                    // An empty array is given one slot. Each null slot is resolved by field name
                    // plus index, so a field named panels gets a child named "panels0".
                    if (a.Length == 0) f.SetValue(owner, a = Array.CreateInstance(et, 1));
                    for (int i = 0; i < a.Length; i++)
                        if (a.GetValue(i) == null) a.SetValue(Resolve(owner, f.Name + i, et, chain), i);
                }
                // A missing material becomes a new Standard material named after the field.
                if (ft == typeof(Material) && f.GetValue(owner) == null) f.SetValue(owner, new Material(Shader.Find("Standard")) { name = f.Name });
                if (!(ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft))) continue;
                // The cast uses the engine's equality, so a destroyed object counts as null and is
                // replaced.
                if ((UnityEngine.Object)f.GetValue(owner) != null) continue;
                f.SetValue(owner, Resolve(owner, f.Name, ft, chain));
            }
        }
    }

    static object Resolve(Component owner, string name, Type ft, List<Component> chain)
    {
        MonoBehaviour manager;
        // A field whose type is exactly a manager's type resolves to that manager.
        if (Managers.TryGetValue(ft, out manager)) return manager;
        // A component already in the chain that fits the type is reused. Find returns the first
        // match, the one closest to the root, and this keeps a back reference from building a new
        // copy. Transform is left out so every new object keeps its own.
        Component up = chain.Find(c => ft.IsInstanceOfType(c) && ft != typeof(Transform));
        if (up != null) return up;
        if (ft == typeof(Collider)) ft = typeof(BoxCollider); // a saved reference is to a concrete collider
        // Any other abstract type can't be added as a component, so the field is left null.
        if (ft.IsAbstract && ft != typeof(GameObject)) return null;
        GameObject go = new GameObject(name);
        // A prefab is kept out of the running scene: under an inactive holder, so it never wakes.
        bool prefab = name.EndsWith("Prefab") || name.EndsWith("Template") || name.StartsWith("prefab");
        go.transform.SetParent(prefab ? Prefabs.transform : owner.transform, false);
        // GameObject and Transform fields receive the bare object, with nothing added and nothing
        // filled.
        if (ft == typeof(GameObject)) return go;
        if (ft == typeof(Transform)) return go.transform;
        try
        {
            if (ft == typeof(ViewShape)) go.AddComponent<MeshFilter>();
            Component c = go.AddComponent(ft);
            // The copied chain keeps sibling fields from seeing each other's objects, while
            // descendants still see this one.
            Fill(c, new List<Component>(chain) { c });
            return c;
        }
        catch (Exception e)
        {
            // If adding the component throws, the field stays null; the empty object made above is
            // left in place.
            Debug.LogException(e);
            return null;
        }
    }
}
