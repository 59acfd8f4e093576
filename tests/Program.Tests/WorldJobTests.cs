using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DataModel;
using Xunit;

// Local storage, challenges, files in and out, shape downloads, hero, hub, mascots, quality, product worker,
// autotest runs, crash reports, UI helpers; run through the app's own classes as the start joins them.
public class WorldJobTests
{
    // A new design with a cube, made in the editor and saved on leaving it.
    static string SaveACube()
    {
        // Opens the editor on a new Shaper design; the 60 frames let it finish loading before a
        // shape can be added.
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
        // Adds one shape at the origin by a fixed mesh id; the design's uid is read here so that
        // callers can find its file or wait for its sync.
        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "00000000-0000-4000-8000-000000000001");
        string uid = ShapeManager.Instance.GetDesign().globalUID;
        // The save runs over later frames, so callers that need the server copy still wait for
        // isSynced after this returns.
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        return uid;
    }

    /// <summary>
    /// Starts the routine on the MakerAssets component so that it runs inside the engine loop, then
    /// steps a fixed number of frames; a routine that needs more than that many frames is still
    /// unfinished when the caller's checks run, which is why the image export passes 30.
    /// </summary>
    static void Run(System.Collections.IEnumerator routine, int frames = 10)
    {
        MakerAssets.Instance.StartCoroutine(routine);
        EngineLoop.RunFrames(frames);
    }

    [Fact]
    public void LoadsLocalContentAndDeletesADesign()
    {
        using (Session s = new Session())
        {
            Session.LogInOffline();
            // The offline user's id is -1, as in the "_-1" suffix of the folder that LogInOffline
            // creates, so logging in writes "-1.user".
            Assert.True(File.Exists(MakerAssets.PATH_USER_ROOT + "-1.user"));
            DesignInfo design = new DesignInfo { globalUID = Guid.NewGuid().ToString(), title = "boat" };
            design.Save();
            // LoadLocalContent reads the saved .psv back into ownedDesigns; the check also needs
            // the author set to the logged-in user's name.
            Run(MakerAssets.Instance.LoadLocalContent());
            Assert.Contains(DesignManager.Instance.ownedDesigns, d => d.globalUID == design.globalUID && d.title == "boat" && d.authorName == "kid");
            // Deleting must remove the design's file, which is named by its globalUID with the
            // .psv extension.
            MakerAssets.Instance.DeleteCanvas(design);
            Assert.False(File.Exists(MakerAssets.PATH_DESIGNS + design.globalUID + ".psv"));
        }
    }

    [Fact]
    public void KeepsTheDailyChallengeProgress()
    {
        using (Session s = new Session())
        {
            Session.LogInOffline();
            Challenge daily = MakerAssets.Instance.GetDailyChallenge();
            Assert.False(string.IsNullOrEmpty(daily.title));
            // Records progress under the offline user id -1; Restart quits with settings saved and
            // reloads from the same folder, so "started" can only come back from disk.
            MakerAssets.Instance.UpdateUserChallenge(daily, -1, string.Empty, "started");
            s.Restart();
            Assert.Equal("started", MakerAssets.Instance.GetDailyChallenge().Status);
        }
    }

    [Fact]
    public void ListsAChallengeThatAUserMade()
    {
        using (Session s = new Session(online: true))
        {
            Session.CreateAccount("kid");
            string uid = SaveACube();
            SocialManager.Instance.AddUserChallenge("Build a boat", "Any boat", (int)EnuDesignType.Shaper, uid, (int)Challenge.ChallengeType.custom, HandleSocialEvents.Instance.gameObject);
            EngineLoop.RunFrames(30);
            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.userChallenges;
            ChallengeManager.Instance.ShowChallengeScreen(true);
            // The grid fills after the server answers, so the test waits for the first row object,
            // named "Challenge 1", instead of a fixed frame count.
            Session.Until(() => ChallengeManager.Instance.challengeGrid.transform.Find("Challenge 1") != null);
            Assert.Equal("Build a boat", ChallengeManager.Instance.challenges[0].title);
        }
    }

    [Fact]
    public void ShowsTheHubAndWalksTheHero()
    {
        using (Session s = new Session())
        {
            Session.LogInOffline();
            IsoWorld world = IsoWorld.Instance;
            // Showing the hub activates its root and hides the editor shapes camera, and both are
            // checked next.
            world.ToggleVisibility(true);
            Assert.True(world.isoWorldRoot.activeInHierarchy);
            Assert.False(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.activeSelf);
            Vector3 target = world.hero.transform.position + new Vector3(3f, 0f, 0f);
            world.MoveHeroToLocation(target);
            // The hero walks over many frames, so the test waits until it is within 0.1 units of a
            // point 3 units along x.
            Session.Until(() => Vector3.Distance(world.hero.transform.position, target) < 0.1f);
            // Entering the academy door opens the notice board on the next frame, showing the
            // daily challenge; the button reads "Start" because this user has no progress on it.
            GameObject.Find("academyDoor").GetComponent<DoorEnterTrigger>().Enter();
            EngineLoop.RunFrames(1);
            Assert.Equal(MakerAssets.Instance.GetDailyChallenge().title, world.dailyScreenTitle.text);
            Assert.Equal("Start", world.dailyButtonLabel.text);
            world.BackFromDailyChallenge();
            Assert.False(world.noticeBoardUi.activeSelf);
            world.ToggleVisibility(false);
            // Hiding the hub puts the hero back at its fixed start position.
            Assert.Equal(new Vector3(0, 0, 26.5f), world.hero.transform.position);
            string uid = SaveACube();
            // The rocket pad builds a ViewShape child for the design and records a local user
            // challenge for user -1 under the rocket ship challenge id and this uid; both happen
            // over frames.
            world.RocketPad.DisplayDesign(uid);
            Session.Until(() => world.RocketPad.GetComponentInChildren<ViewShape>() != null);
            Session.Until(() => MakerAssets.Instance.GetLocalUserChallenge(-1, ChallengeManager.Instance.GetRocketShipChallenge().id, uid) != null);
            float ground = world.RocketPad.transform.localPosition.y;
            // Launch moves the pad upwards over frames, so its local y after 10 frames must exceed
            // the height it had on the ground.
            world.RocketPad.Launch(true);
            EngineLoop.RunFrames(10);
            Assert.True(world.RocketPad.transform.localPosition.y > ground);
        }
    }

    [Fact]
    public void MascotsComeDownAndSpeak()
    {
        using (Session s = new Session())
        {
            MaskedMakers makers = MaskedMakers.Instance;
            makers.ComeOnDown();
            Assert.True(makers.AreVisible);
            // The bubble shows at once, but its label text is set over later frames; visibleIdx
            // from LoginManager picks which of the labels is the shown one.
            makers.SaySomething("girl", "Hello maker", true);
            Assert.True(makers.leftSpeechBubble.activeSelf);
            Session.Until(() => makers.leftSpeechLabel[LoginManager.Instance.visibleIdx].text == "Hello maker", 100);
            makers.Leave();
            Assert.False(makers.AreVisible);
            EngineLoop.RunFrames(1);
            // Mascots on the complete screen are found by the clone names of either prefab, since
            // only one of them may be spawned.
            Func<bool> onCompleteScreen = () => GameObject.Find("masked_maker_male(Clone)") != null || GameObject.Find("masked_maker_female(Clone)") != null;
            makers.ShowMaskedMakersOnCompleteScreen();
            Assert.True(onCompleteScreen());
            // With false the mascots leave over later frames rather than at once, so the test
            // waits up to 100 frames for both to be gone.
            makers.HideMaskedMakersOnCompleteScreen(false);
            Session.Until(() => !onCompleteScreen(), 100);
        }
    }

    [Fact]
    public void SetsTheQualityAndKeepsIt()
    {
        using (Session s = new Session())
        {
            // Level 3 also turns the high-quality shaders on; after Restart the level must still
            // be 3, so it is kept with the saved settings, while the quality toggle reads false.
            PerfManager.Instance.SetQuality(3);
            Assert.True(PerfManager.Instance.highQualityShadersOn);
            Assert.Equal(3, QualitySettings.GetQualityLevel());
            s.Restart();
            Assert.Equal(3, QualitySettings.GetQualityLevel());
            Assert.False(UserSettings.Instance.qualityToggle.value);
            // The logo position flag is set by hand so that the next frame, after the resolution
            // change, can be seen to clear it.
            ShapeManager.Instance.logoPositionSet = true;
            Screen.SetResolution(800, 600, false);
            EngineLoop.RunFrames(1);
            Assert.False(ShapeManager.Instance.logoPositionSet);
            Screen.SetResolution(1280, 720, false);
            Session.LogInOffline();
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
            EngineLoop.RunFrames(60);
            // With captureFramerate at 5, each frame counts as a fifth of a second of game time;
            // in the editor the test expects the quality to drop to level 0 within 100 frames.
            Time.captureFramerate = 5;
            Session.Until(() => QualitySettings.GetQualityLevel() == 0, 100);
        }
    }

    [Fact]
    public void PicksAHeroPartAndResetsTheHero()
    {
        using (Session s = new Session())
        {
            Session.LogInOffline();
            // The build ships its own hair meshes, so a hero made from scratch has a part to pick.
            Assert.Contains(MeshManager.Instance.defaultMeshes, m => m.meshType == MeshType.HeroHair); // the build's own hair, for a hero made from the start
            DataModelMesh hair = new DataModelMesh { uniqueID = Guid.NewGuid().ToString(), meshName = "spiky", meshType = MeshType.HeroHair, unlocked = true };
            MeshManager.Instance.AddMeshData(hair);
            // A saved hero design with empty hero data; after LoadLocalContent, GetUserHero
            // returns it for editing.
            DesignInfo saved = new DesignInfo { globalUID = Guid.NewGuid().ToString(), designType = EnuDesignType.Hero, isDataLoaded = true, heroData = new DataModelHero() };
            saved.Save();
            Run(MakerAssets.Instance.LoadLocalContent());
            DesignManager.Instance.selectedDesign = DesignManager.Instance.GetUserHero();
            DesignManager.Instance.StartGoToEditor("Edit", UserSettings.Instance.gameObject);
            EngineLoop.RunFrames(60);
            HeroEditor editor = HeroEditor.Instance;
            // Opening the Hair slot fills partGrid with one child per unlocked hair mesh, named by
            // the mesh's uniqueID.
            editor.SlotSelected("Hair");
            Assert.NotNull(editor.partGrid.transform.Find(hair.uniqueID));
            editor.SelectPartFromHeroEditor(MeshType.HeroHair, "spiky");
            EngineLoop.RunFrames(3);
            // displayedParts is indexed by the part type's offset from HeroSkin; the pick must
            // also be written into the hero's data as the mesh's uid.
            Assert.Equal("spiky", editor.displayedParts[MeshType.HeroHair - MeshType.HeroSkin].name);
            Assert.Contains(DesignManager.Instance.GetUserHero().heroData.parts, p => p.meshUID == hair.uniqueID);
            MeshManager.Instance.AddMeshData(new DataModelMesh { uniqueID = Guid.NewGuid().ToString(), meshName = "curly", meshType = MeshType.HeroHair, unlocked = true });
            editor.SelectPartFromHeroEditor(MeshType.HeroHair, "curly");
            EngineLoop.RunFrames(3);
            Assert.Equal("curly", editor.displayedParts[MeshType.HeroHair - MeshType.HeroSkin].name);
            // ResetHero clears every part, so the spiky hair picked afterwards is the hero's only
            // part and must be at index 0 of the saved parts.
            editor.ResetHero();
            EngineLoop.RunFrames(3);
            Assert.True(editor.IsHeroEmpty());
            editor.SelectPartFromHeroEditor(MeshType.HeroHair, "spiky");
            EngineLoop.RunFrames(3);
            // Finishing writes the hero to the design file named by the saved design's uid, which
            // is read straight from disk below.
            editor.FinishButtonPressed();
            EngineLoop.RunFrames(30);
            DesignInfo back = new DesignInfo();
            back.Deserialize(File.ReadAllBytes(MakerAssets.PATH_DESIGNS + saved.globalUID + ".psv"));
            Assert.Equal(hair.uniqueID, back.heroData.parts[0].meshUID);
        }
    }

    // A new user makes a hero from the login screen before having an account; it is saved (here and on the server) when the account is made.
    [Fact]
    public void ANewUsersHeroIsSavedWithTheNewAccount()
    {
        using (Session s = new Session(online: true))
        {
            DataModelMesh hair = new DataModelMesh { uniqueID = Guid.NewGuid().ToString(), meshName = "spiky", meshType = MeshType.HeroHair, unlocked = true };
            MeshManager.Instance.AddMeshData(hair);
            LoginManager.Instance.OnMakeHeroClicked();
            EngineLoop.RunFrames(60);
            // The hero tutorial opens with the editor; each step's panel must be visible before
            // Next is clicked through SendMessage("OnClick"), and after the last step the tutorial
            // is unlocked and its root hidden.
            PopupTutorial tutorial = PopupTutorials.Instance.ActiveTutorial;
            Assert.Equal("hero", tutorial.name);
            foreach (Step step in tutorial.steps)
            {
                Assert.True(step.panel.activeInHierarchy);
                GameObject.Find("HeroTutorialNext").SendMessage("OnClick");
            }
            Assert.True(tutorial.unlocked && !tutorial.rootPanel.activeSelf);
            HeroEditor.Instance.SelectPartFromHeroEditor(MeshType.HeroHair, "spiky");
            EngineLoop.RunFrames(3);
            HeroEditor.Instance.FinishButtonPressed();
            EngineLoop.RunFrames(30);
            // Without an account, finishing returns to the username panel and stores no design, so
            // ownedDesigns stays empty.
            Assert.True(LoginManager.Instance.usernamePanel.activeSelf);
            Assert.Empty(DesignManager.Instance.ownedDesigns);
            LoginManager.Instance.OnMakeHeroClicked(); // opened again, the temp hero shows and keeps its part
            EngineLoop.RunFrames(60);
            Assert.Equal("spiky", HeroEditor.Instance.displayedParts[MeshType.HeroHair - MeshType.HeroSkin].name);
            HeroEditor.Instance.FinishButtonPressed();
            EngineLoop.RunFrames(30);
            Session.CreateAccount("kid");
            DesignInfo hero = DesignManager.Instance.GetUserHero();
            Session.Until(() => hero.isSynced);
            DesignInfo back = new DesignInfo();
            back.Deserialize(File.ReadAllBytes(MakerAssets.PATH_DESIGNS + hero.globalUID + ".psv"));
            Assert.Equal(EnuDesignType.Hero, back.designType);
            Assert.Equal(hair.uniqueID, back.heroData.parts[0].meshUID);
            UserSettings.Instance.OnLogoutClicked(); // the next new user's hero starts empty, the tutorial at its first step
            EngineLoop.RunFrames(60);
            LoginManager.Instance.OnMakeHeroClicked();
            EngineLoop.RunFrames(60);
            Assert.True(HeroEditor.Instance.IsHeroEmpty());
            // After logout the tutorial restarts at step 0 and the hero editor starts with no
            // parts.
            Assert.Equal(0, PopupTutorials.Instance.ActiveTutorialStep);
        }
    }

    [Fact]
    public void ImportsAShapeAndExportsAPicture()
    {
        using (Session s = new Session())
        {
            Session.LogInOffline();
            string stl = Path.Combine(s.folder, "wedge.stl");
            // A text STL with one facet, so the imported mesh must have exactly three vertices.
            File.WriteAllText(stl, "solid w\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 2 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid w\n");
            // The stubbed file browser returns this path to the next dialog, so the file input
            // picks the STL without a real dialog.
            FileBrowser.Answer(stl);
            Run(MakerAssets.Instance.ShowFileInput(FileInputType.Mesh));
            // The mesh takes its name from the file name without its extension and is saved under
            // its uniqueID with the .msh extension.
            DataModelMesh mesh = MeshImporter.Instance.CurrentMesh;
            Assert.Equal("wedge", mesh.meshName);
            Assert.Equal(3, mesh.vertices.Length);
            Assert.True(File.Exists(MakerAssets.PATH_MESHES + mesh.uniqueID + ".msh"));
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
            EngineLoop.RunFrames(60);
            string png = Path.Combine(s.folder, "boat.png");
            FileBrowser.Answer(png);
            // The export writes the picture to the textures folder and also to the path the
            // browser was told to answer; 30 frames give the routine time to finish.
            Run(MakerAssets.Instance.SaveImageForSharing("boat"), 30);
            Assert.True(File.Exists(MakerAssets.PATH_TEXTURES + "boat.png"));
            Assert.True(File.Exists(png));
        }
    }

    [Fact]
    public void ReportsAnExceptionToTheServer()
    {
        using (Session s = new Session(online: true))
        {
            Directory.CreateDirectory(Path.Combine(s.folder, "2026-12-01_1"));
            File.WriteAllText(Path.Combine(s.folder, "2026-12-01_1", "output_log.txt"), "crashed");
            Session.CreateAccount("kid");
            string reports = Path.Combine(s.folder, "server", "reports.json");
            Session.Until(() => File.Exists(reports) && File.ReadAllText(reports).Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("crashed"))));
            // With sendExceptions set to 1, a logged exception is expected to reach reports.json
            // with its message.
            PlayerPrefs.SetInt("sendExceptions", 1);
            Debug.LogException(new InvalidOperationException("boom"));
            Session.Until(() => File.Exists(reports) && File.ReadAllText(reports).Contains("boom"));
        }
    }

    [Fact]
    public void TheTestBotCreatesItsAccount()
    {
        using (Session s = new Session(online: true))
        {
            // The bot makes its own account, named with the "testbot" prefix and stored under
            // TestBotName; log-in can take up to 2000 frames.
            AutotestController.Instance.InitialiseTestbot();
            Session.Until(() => SocialManager.Instance.m_bIsLoggedIn, 2000);
            Assert.StartsWith("testbot", SocialManager.Instance.m_sUsername);
            Assert.Equal(SocialManager.Instance.m_sUsername, PlayerPrefs.GetString("TestBotName"));
            string log = Path.Combine(Application.persistentDataPath, "autotest_log.txt");
            Assert.Contains("create account testbot", File.ReadAllText(log));
            Session.Until(() => File.ReadAllText(log).Contains("click "), 2000);
            // The autotest log must record the account being created and later clicks, and no
            // log-in step.
            Assert.DoesNotContain("log in", File.ReadAllText(log));
        }
    }

    [Fact]
    public void TheTestBotReplaysAnActivityLog()
    {
        using (Session s = new Session())
        {
            // A one-line activity log for the bot to replay; the username field is marked selected
            // so that the recorded text input lands in it.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "activity_log.txt"), "1280:720,input:kid,0.1\n");
            LoginManager.Instance.usernameInput.isSelected = true;
            AutotestController.Instance.InitialiseTestbot();
            Session.Until(() => LoginManager.Instance.usernameInput.value == "kid", 200);
        }
    }

    [Fact]
    public void UiHelpersFollowTheirWidgets()
    {
        using (Session s = new Session())
        {
            UIPanel panel = new GameObject("Panel").AddComponent<UIPanel>();
            panel.clipping = UIDrawCall.Clipping.SoftClip;
            // The panel clips to 200 units wide while the label is 300 wide, so LabelScroller is
            // expected to shift the label left, below x = 0, within 30 frames.
            panel.baseClipRegion = new Vector4(0f, 0f, 200f, 40f);
            UILabel title = NGUITools.AddChild<UILabel>(panel.gameObject);
            title.gameObject.AddComponent<LabelScroller>();
            title.width = 300;
            title.text = "A title longer than its panel";
            EngineLoop.RunFrames(30);
            Assert.True(title.transform.localPosition.x < 0f);
            SetColourByThreshold mark = panel.gameObject.AddComponent<SetColourByThreshold>();
            mark.sourceWidget = NGUITools.AddChild<UISprite>(panel.gameObject);
            mark.target = title;
            // A yellow source widget makes SetFromSource set the target label to black, as the
            // test expects.
            mark.sourceWidget.color = Color.yellow;
            mark.SetFromSource();
            Assert.Equal(Color.black, title.color);
        }
    }

    [Fact]
    public void DownloadsAShapeFromTheLibrary()
    {
        using (Session s = new Session(online: true))
        {
            string uid = Guid.NewGuid().ToString();
            DataModelMesh made = new DataModelMesh { uniqueID = uid, meshType = MeshType.SimpleMesh, isBaseDataLoaded = true, attachmentPoints = new Vector3[0], attachmentRotations = new Vector3[0], vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, uv = new Vector2[3], normals = new Vector3[3], triangles = new[] { 0, 1, 2 } };
            string server = Path.Combine(s.folder, "server");
            Directory.CreateDirectory(Path.Combine(server, "assets", "meshes"));
            File.WriteAllBytes(Path.Combine(server, "assets", "meshes", uid + ".msh"), made.DoSerializeBase());
            // Single quotes are swapped for double quotes to make valid JSON listing one public
            // shape named "star".
            File.WriteAllText(Path.Combine(server, "meshes.json"), ("[{'uid':'" + uid + "','owner':0,'name':'star','desc':'','type':1,'lang':'en','public':true,'uses':0,'cost':0,'category':'_drawn','modified':'2026-01-01 00:00:00.000'}]").Replace('\'', '"'));
            // Unlocks the shape for user 1, the id the test expects the new account to get.
            File.WriteAllText(Path.Combine(server, "unlocks.json"), "[{\"user\":1,\"mesh\":\"" + uid + "\"}]");
            int exceptions = 0;
            // Counts every logged exception during the whole download-and-place flow; the count
            // must stay 0.
            Application.LogCallback count = (text, stack, type) => exceptions += type == LogType.Exception ? 1 : 0;
            Application.logMessageReceived += count;
            Session.CreateAccount("kid");
            ShapeExplorer.Instance.Search("star"); // a shape found on the server: the sync after a save leaves it there
            Session.Until(() => MeshManager.Instance.GetMeshData(uid) != null);
            string design = SaveACube();
            Session.Until(() => DesignManager.Instance.GetDesign(design)?.isSynced == true);
            DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
            EngineLoop.RunFrames(60);
            // Asks the server for the shape's basic info; the reply is sent to HandleSocialEvents
            // and writes the .mshmeta file that the wait below looks for.
            SocialManager.Instance.GetBasicMeshInfo(new List<string> { uid }, HandleSocialEvents.Instance.gameObject);
            Session.Until(() => File.Exists(MakerAssets.PATH_MESHES + uid + ".mshmeta")); // the reply saves the library shape's info
            // A shape card under the shape panel grid; pressing it places the library shape on the
            // canvas and must leave its .msh file on disk.
            OnDragShape card = NGUITools.AddChild<OnDragShape>(ReferenceManagerStart.Instance.shape3DInShapePanelGrid);
            card.SetMeshInfo(MeshManager.Instance.GetMeshData(uid));
            card.TriggerOnPress();
            Session.Until(() => ShapeManager.Instance.shapes.Count == 1);
            Assert.Equal(uid, ShapeManager.Instance.shapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.meshUID);
            Assert.True(File.Exists(MakerAssets.PATH_MESHES + uid + ".msh"));
            Application.logMessageReceived -= count;
            Assert.Equal(0, exceptions);
        }
    }

    [Fact]
    public void TheProductWorkerSkipsAnEmptyDesign()
    {
        using (Session s = new Session())
        {
            try
            {
                // imageMaker is set before Restart so that the restarted app runs as the product
                // worker; the empty design must not become the editor's design.
                Scene.imageMaker = EnuProductType.NoProduct;
                s.Restart();
                DesignInfo empty = new DesignInfo { designType = EnuDesignType.Shaper };
                ProductCreator.Instance.LoadDesign(0f, empty);
                EngineLoop.RunFrames(10);
                Assert.NotSame(empty, ShapeManager.Instance.GetDesign());
            }
            finally
            {
                // Static state and the screen size are put back even when an assertion fails, so
                // that the next fact starts as a normal app.
                Scene.imageMaker = null;
                Screen.SetResolution(1280, 720, false);
            }
        }
    }

    /// <summary>
    /// Each row gives a product type, the PlayerPrefs queue key it reads, and a file name pattern
    /// in which {0} is replaced by the design uid.
    /// </summary>
    [Theory]
    [InlineData(EnuProductType.NoProduct, "SnapshotRequests", "{0}.png")]
    [InlineData(EnuProductType.STLFile, "STLExportRequests", "m1.stl")]
    [InlineData(EnuProductType.BabylonScene, "STLExportRequests", "{0}*.bin")]
    public void TheProductWorkerMakesAQueuedProduct(EnuProductType product, string queue, string made)
    {
        using (Session s = new Session(online: true))
        {
            Session.CreateAccount("kid");
            string uid = SaveACube();
            Session.Until(() => DesignManager.Instance.GetDesign(uid)?.isSynced == true);
            // A queue entry pairs a name with the design uid; the STL row expects the output file
            // to be named after the part before the "&".
            PlayerPrefs.SetString(queue, "m1&" + uid);
            try
            {
                Scene.imageMaker = product;
                s.Restart();
                Assert.StartsWith("http://127.0.0.1", SocialManager.Instance.m_sAssetRootUrl);
                LoginManager.Instance.usernameInput.value = "kid";
                LoginManager.Instance.passwordInput.value = "secret";
                LoginManager.Instance.OnLoginClicked();
                Session.Until(() => Directory.GetFiles(Path.Combine(s.folder, "server", "assets"), string.Format(made, uid), SearchOption.AllDirectories).Length > 0, 1000);
                Assert.Equal(string.Empty, PlayerPrefs.GetString(queue));
            }
            finally
            {
                Scene.imageMaker = null;
                Screen.SetResolution(1280, 720, false);
            }
        }
    }
}
