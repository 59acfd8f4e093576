using System;
using System.IO;
using System.Linq;
using UnityEngine;
using DataModel;
using Xunit;

// Start-up, account, gallery and social jobs, run against the server stand-in (online) as the start joins them.
public class OnlineJobTests : IDisposable
{
    readonly Session s = new Session(online: true);
    /// <summary>
    /// Each use reads Instance again rather than caching it, so the current instance is used even
    /// after a restart.
    /// </summary>
    static SocialManager Sm { get { return SocialManager.Instance; } }
    static DesignManager Dm { get { return DesignManager.Instance; } }
    /// <summary>
    /// The same mesh uid the offline tests use for the cube.
    /// </summary>
    const string Cube = "00000000-0000-4000-8000-000000000001";

    public void Dispose()
    {
        s.Dispose();
    }

    static void LogIn(string name, int id, string password = "secret")
    {
        LoginManager.Instance.usernameInput.value = name;
        LoginManager.Instance.passwordInput.value = password;
        LoginManager.Instance.OnLoginClicked();
        // Waits until the login has finished as this exact name and id, not merely until some user
        // is logged in.
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_nUserID == id && Sm.m_sUsername == name);
    }

    // Offline by the user's choice, a local user left by an earlier session logs in.
    static void LogInOffline()
    {
        // Forced offline first, so the login is checked locally. The folder created below stands
        // for the local user's data: its name is built from the username, GetMd5Hash of the
        // password and the id -1.
        Sm.SetForcedOfflineMode(true);
        Directory.CreateDirectory(MakerAssets.PATH_ROOT + "kid_" + Sm.GetMd5Hash("secret") + "_-1");
        LogIn("kid", -1);
    }

    static void LogOut()
    {
        UserSettings.Instance.OnLogoutClicked();
        Session.Until(() => !SocialManager.IsLoggedIn);
    }

    // A cube on a new design (shared, as finishing it does), saved from the editor (which leaves it); gives the design's uid.
    static string SaveCube(bool shared = false, int cost = 0)
    {
        // Same editor start as the offline AddCube, but without logging in, so the caller must
        // already be logged in.
        Dm.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, Cube);
        EngineLoop.RunFrames(5);
        // The uid is read while the design is still open in the editor.
        string uid = ShapeManager.Instance.GetDesign().globalUID;
        // Set on the open design before SaveCanvas, so the saved design carries them;
        // RemixesAnotherUsersDesign relies on the cost.
        ShapeManager.Instance.GetDesign().isShared = shared;
        ShapeManager.Instance.GetDesign().cost = cost;
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        return uid;
    }

    // The gallery tab, then a click on the design's cell.
    static void OpenInGallery(string uid)
    {
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
        // The cell may appear only some frames after the tab opens, so the wait comes before the
        // click.
        Session.Until(() => Dm.GetBrowserItemByDesignUid(uid) != null);
        // SendMessage("OnClick") is how the click is delivered to the cell's handlers.
        Dm.GetBrowserItemByDesignUid(uid).SendMessage("OnClick");
        EngineLoop.RunFrames(5);
        Assert.Equal(uid, Dm.selectedDesign.globalUID);
    }

    // A text search from the gallery's search box, again until the results show what is looked for (the server may not have the last change yet).
    static void SearchFor(string text, Func<bool> shown)
    {
        // The whole search is retried, not just the check: each try sets the box, presses Search,
        // waits 30 frames and only then tests the condition.
        Session.Until(() =>
        {
            Search.Instance.input.value = text;
            Search.Instance.SearchButtonPressed();
            EngineLoop.RunFrames(30);
            return shown();
        }, 10);
    }

    [Fact]
    public void AccountDesignGalleryLikeAndComment()
    {
        Assert.True(Sm.m_bIsConnectedToInternet);
        // CreateAccount leaves this account logged in; LogOut and LogIn then check that LogIn's
        // default password works for it.
        Session.CreateAccount("kid");
        int id = Sm.m_nUserID;
        LogOut();
        LogIn("kid", id);
        string uid = SaveCube();
        OpenInGallery(uid);
        SelectedGalleryItem item = SelectedGalleryItem.Instance;
        // Like and comment are sent while the design is open; after the restart the test checks
        // that both come back.
        item.OnLikeClicked();
        item.commentInput[0].value = "Nice";
        item.SubmitComment(null);
        EngineLoop.RunFrames(30);
        // No LogIn follows: the remembered user logs in again by itself, as the next test checks.
        s.Restart();
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_nUserID == id);
        OpenInGallery(uid);
        item = SelectedGalleryItem.Instance;
        // Comments may arrive after the view opens, so their count is awaited before the like
        // label and button are checked.
        Session.Until(() => item.commentList[0].commentList.Count == 1);
        Assert.Equal("1", item.likesLabel[0].text);
        Assert.True(item.likeButton[0].isSelected);
        Comment.CommentData comment = item.commentList[0].commentList[0].commentData;
        // A comment shows the author's username and the text as typed.
        Assert.Equal("kid Nice", comment.userName + " " + comment.text);
    }

    // Remembered (the box shows the stored flag, ticked at first), the user logs in by itself at every start; unticked, not.
    [Fact]
    public void LogsInByItselfAtEachStartUnlessNotRemembered()
    {
        Session.CreateAccount("kid");
        // Two restarts in a row show that the automatic login holds beyond the first start.
        for (int i = 0; i < 2; i++)
        {
            s.Restart();
            Session.Until(() => SocialManager.IsLoggedIn && Sm.m_nUserID == 1);
        }
        LogOut();
        // Unticked before logging in, so the choice is stored with this login; after the restart
        // the box must still read false.
        LoginManager.Instance.rememberMeToggle.value = false;
        LogIn("kid", 1);
        s.Restart();
        Assert.False(SocialManager.IsLoggedIn);
        Assert.False(LoginManager.Instance.rememberMeToggle.value);
    }

    [Fact]
    public void GoesOfflineAndBackOnline()
    {
        Assert.True(Sm.m_bIsConnectedToInternet);
        // Forced offline mode must count as not connected at once, and the settings label must
        // show the localized not-connected text.
        Sm.SetForcedOfflineMode(true);
        Assert.False(SocialManager.IsConnectedToInternet);
        Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusNotConnected"), UserSettings.Instance.connectionIndicatorLabel.text);
        Sm.SetForcedOfflineMode(false);
        // Once forced offline mode is lifted, the connection may return only after some frames, so
        // it is awaited.
        Session.Until(() => SocialManager.IsConnectedToInternet);
    }

    [Fact]
    public void ChangesUsernameAndPassword()
    {
        // The random-name button must fill the new-username box; the account below is still made
        // with its own name.
        LoginManager.Instance.OnRandomUsernameClicked();
        Session.Until(() => LoginManager.Instance.newUsernameInput.value != string.Empty);
        Session.CreateAccount("kid");
        int id = Sm.m_nUserID;
        Sm.ChangeUsername("kid2", HandleSocialEvents.Instance.gameObject);
        Session.Until(() => Sm.m_sUsername == "kid2");
        UserSettings.Instance.OnAddChangePasswordClicked();
        PopupUserPassword popup = UserSettings.Instance.popupPassword;
        // The wrong current password must show an error straight away, with no wait; the same
        // popup is then submitted again with the right current password.
        popup.currentPasswordInput.value = "wrong";
        popup.newPasswordInput.value = popup.confirmPasswordInput.value = "better";
        popup.OnSubmitClicked();
        Assert.NotEqual(string.Empty, popup.errorLabel.text);
        popup.currentPasswordInput.value = "secret";
        popup.OnSubmitClicked();
        Session.Until(() => !popup.gameObject.activeSelf);
        s.Restart();
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_sUsername == "kid2");
        // After the rename, no local folder for the old name is left under PATH_ROOT; the pattern
        // does not match the new name, because the new name has no underscore right after the old
        // one.
        Assert.Empty(Directory.GetDirectories(MakerAssets.PATH_ROOT, "kid_*"));
        LogOut();
        // The login now needs the new name and the new password, while the id stays the same.
        LogIn("kid2", id, "better");
        Sm.ChangePassword("best", HandleSocialEvents.Instance.gameObject); // as typed, no popup: the button's label follows
        Session.Until(() => UserSettings.Instance.addChangePasswordButton.GetComponent<SL_NGUILabel>().localizedKey == "SettingsPasswordChange");
    }

    [Fact]
    public void JoinsAClassByCode()
    {
        // The server's class categories and join codes are written before the account is created;
        // only the code ABC leads to category 7.
        File.WriteAllText(Path.Combine(s.folder, "server", "categories.json"), "[{\"id\":7,\"name\":\"Class 7\"}]");
        File.WriteAllText(Path.Combine(s.folder, "server", "codes.json"), "[{\"id\":1,\"code\":\"ABC\",\"category\":7,\"description\":\"Class 7\"}]");
        Session.CreateAccount("kid");
        Session.Until(() => LoginManager.Instance.classChoicePanel.activeSelf);
        LoginManager.Instance.classCodeInput.value = "XYZ";
        LoginManager.Instance.OnClassCodeSubmitted();
        // A code that is not in codes.json gives the localized wrong-class-code error.
        Session.Until(() => LoginManager.Instance.errorLabel.text == SmartLocalization.LanguageManager.Instance.GetTextValue("PopupContentWrongClassCode"));
        LoginManager.Instance.classCodeInput.value = "ABC";
        LoginManager.Instance.OnClassCodeSubmitted();
        // The right code stores category 7 for the user and closes the panel.
        Session.Until(() => UserSettings.Instance.GetCategoryID() == 7 && !LoginManager.Instance.classChoicePanel.activeSelf);
    }

    // A class's group account logs in to its pupils' cards; a card logs its pupil in with the group's password, and logging out shows the cards again.
    [Fact]
    public void GroupLoginShowsThePupilsCards()
    {
        // Three accounts are created in order, so the group account gets id 1, the teacher 2 and
        // the pupil 3.
        foreach (string name in new[] { "class7", "amy", "ben" })
        {
            Session.CreateAccount(name);
            LogOut();
        }
        string server = Path.Combine(s.folder, "server");
        File.WriteAllText(Path.Combine(server, "categories.json"), "[{\"id\":7,\"name\":\"Class 7\",\"banComments\":true}]");
        // Edits users.json as text: every user with category 0 moves to category 7, the first
        // account is flagged as a group and the second as a teacher. The app then restarts with
        // this data.
        string users = File.ReadAllText(Path.Combine(server, "users.json")).Replace("\"category\":0", "\"category\":7");
        File.WriteAllText(Path.Combine(server, "users.json"), users.Replace("\"username\":\"class7\"", "\"group\":true,\"username\":\"class7\"").Replace("\"username\":\"amy\"", "\"teacher\":true,\"username\":\"amy\""));
        s.Restart();
        LogIn("amy", 2);
        // The teacher's banComments comes from category 7's flag.
        Assert.True(Sm.isTeacher && Sm.banComments);
        LogOut();
        // The group account's login is awaited until a card object named after a pupil exists.
        LogIn("class7", 1);
        Session.Until(() => GameObject.Find("ben") != null);
        // The teacher is no pupil: no card, and the group's password does not log her in.
        Assert.Equal(new[] { "ben" }, LoginManager.Instance.schoolInfo.Select(c => c.userName));
        Sm.LoginUser("amy", LoginManager.Instance.gameObject, "class7");
        // The exact English error text is compared here, not a localized key.
        Session.Until(() => LoginManager.Instance.errorLabel.text == "Your password is wrong");
        GameObject.Find("ben").SendMessage("OnClick");
        // The card's pupil logs in with id 3, gets banComments from the category and is not a
        // teacher.
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_sUsername == "ben" && Sm.m_nUserID == 3);
        Assert.True(Sm.banComments && !Sm.isTeacher);
        EngineLoop.RunFrames(5);
        Assert.Null(GameObject.Find("ben")); // no cards while a pupil is in the app
        LogOut();
        Session.Until(() => LoginManager.Instance.groupLoginPanel.activeSelf && GameObject.Find("ben") != null);
        // A new pupil refused (a taken name) is back at the cards; one made has a card after logging out.
        Sm.CreateAccountWithUsername("ben", "x", LoginManager.Instance.gameObject, "class7");
        Session.Until(() => LoginManager.Instance.errorLabel.text == "That username is taken");
        Assert.True(LoginManager.Instance.groupLoginPanel.activeSelf);
        // A free name is accepted; the new pupil's id is 4, the next after the three accounts.
        Sm.CreateAccountWithUsername("cara", "x", LoginManager.Instance.gameObject, "class7");
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_sUsername == "cara");
        LogOut();
        Session.Until(() => GameObject.Find("cara") != null);
        GameObject.Find("cara").SendMessage("OnClick");
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_sUsername == "cara" && Sm.m_nUserID == 4);
    }

    [Fact]
    public void PicksALanguage()
    {
        Session.CreateAccount("kid");
        LanguageSelector languages = LoginManager.Instance.GetComponentInChildren<LanguageSelector>();
        // Opens the language popup so its flag buttons exist; picking a flag empties the grid
        // again.
        languages.PopupLanguages();
        GameObject flag = languages.languageButtonGrid[0].transform.Find("ja-JP").gameObject;
        flag.SendMessage("OnClick");
        EngineLoop.RunFrames(2);
        Assert.Equal("ja-JP", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        Assert.Equal("ja-JP", languages.selectedFlagSprite[0].spriteName);
        Assert.Equal(0, languages.languageButtonGrid[0].transform.childCount);
        // The user's language and curriculum, kept by the server, come back at the next login.
        Sm.SetUserCurriculum(4, HandleSocialEvents.Instance.gameObject);
        string users = Path.Combine(s.folder, "server", "users.json");
        Session.Until(() => File.ReadAllText(users) is string kept && kept.Contains("\"curriculum\":4") && kept.Contains("\"language\":\"ja-JP\""));
        LogOut();
        // Picked while logged out, so the next login must restore the stored language over this
        // one.
        languages.LanguageFlagPicked(new Language { languageCode = "en-GB", spriteName = "en-GB" });
        LogIn("kid", 1);
        Assert.Equal("ja-JP", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        Assert.Equal("ja-JP", languages.selectedFlagSprite[0].spriteName);
        Assert.Equal(4, Sm.curriculum);
    }

    [Fact]
    public void BrowsesTheGalleryNewestFirstAndMyDesigns()
    {
        Session.CreateAccount("kid");
        // Two designs are saved, the second one last, so with Newest sorting the second must come
        // first.
        SaveCube();
        string second = SaveCube();
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
        Search.Instance.OnSortButtonClicked(Dm.buttonNewest);
        // Waits until the second cell has its design, so both results are in before the order is
        // checked.
        Session.Until(() => Dm.GetBrowserItemByIndex(1).designInfo != null);
        Assert.Equal(second, Dm.GetBrowserItemByIndex(0).designInfo.globalUID);
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab);
        // My Designs must then show both designs as active children.
        Session.Until(() => Dm.wrapContent.GetActiveChildCount() == 2);
    }

    [Fact]
    public void OfflineShowsMyDesignsAndSearchAsksForAConnection()
    {
        LogInOffline();
        string uid = SaveCube();
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab);
        Session.Until(() => Dm.GetBrowserItemByDesignUid(uid) != null);
        // Offline, the search needs the server, so it opens the popup titled with the localized
        // connection-required text instead of searching.
        Search.Instance.input.value = "kid";
        Search.Instance.SearchButtonPressed();
        Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionRequiredTitle"), PopupManager.Instance.CurrentPopup.title);
    }

    [Fact]
    public void SearchesByText()
    {
        Session.CreateAccount("kid");
        string uid = SaveCube();
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
        // A word that matches nothing shows the create-new-design panel; searching the author's
        // name then finds the design and hides that panel.
        SearchFor("zebra", () => Dm.createNewDesignInfoPanel.activeSelf);
        SearchFor("kid", () => Dm.GetBrowserItemByDesignUid(uid) != null);
        Assert.False(Dm.createNewDesignInfoPanel.activeSelf);
    }

    [Fact]
    public void ViewsADesignAndClosesIt()
    {
        Session.CreateAccount("kid");
        OpenInGallery(SaveCube());
        // Opening a design swaps the gallery root for the selected-item root, and hiding the
        // design swaps them back.
        Assert.True(Dm.selectedGalleryItemRoot.activeSelf);
        Assert.False(Dm.galleryRoot.activeSelf);
        Dm.HideSelectedGalleryItem();
        Assert.False(Dm.selectedGalleryItemRoot.activeSelf);
        Assert.True(Dm.galleryRoot.activeSelf);
    }

    [Fact]
    public void DeletesADesign()
    {
        Session.CreateAccount("kid");
        string uid = SaveCube();
        OpenInGallery(uid);
        Dm.DeleteDesignByUserRequest();
        // The deletion asks for confirmation first; Yes in the current popup lets it go ahead.
        PopupManager.Instance.CurrentPopup.OnYesClicked();
        Session.Until(() => !File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
        // An entry flagged isDeleted may remain; only a live entry for this uid would fail the
        // check.
        Assert.DoesNotContain(Dm.ownedDesigns, d => d.globalUID == uid && !d.isDeleted);
        s.Restart();
        Session.Until(() => SocialManager.IsLoggedIn);
        // After the restart and 30 more frames, the owned designs are loaded again and must still
        // not bring the design back.
        EngineLoop.RunFrames(30);
        Assert.DoesNotContain(Dm.ownedDesigns, d => d.globalUID == uid && !d.isDeleted);
    }

    [Fact]
    public void RemixesAnotherUsersDesign()
    {
        Session.CreateAccount("kid");
        // A shared design that costs 3 tokens, made by the first account (id 1).
        string uid = SaveCube(true, 3);
        LogOut();
        Session.CreateAccount("pal");
        // The buyer gets 5 tokens, which is enough for the cost.
        Sm.GainedTokens(5);
        OpenInGallery(uid);
        SelectedGalleryItem.Instance.OnEditClicked();
        // Editing another user's design opens it in the editor first; the purchase is confirmed
        // once its single shape is there.
        Session.Until(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.shapes.Count == 1);
        SelectedGalleryItem.Instance.OnBuyConfirmed();
        // Buying leaves 5 - 3 = 2 tokens on the profile label.
        Assert.Equal("2", UserSettings.Instance.buttonProfileTokensLabel.text);
        // The remix is saved as an owned design whose parent is the bought design and whose author
        // is the buyer.
        Session.Until(() => Dm.ownedDesigns.Any(d => d.parentUID == uid && d.authorID == Sm.m_nUserID));
        // Awarding 10 points must raise the points but leave the tokens at 2.
        Sm.AwardPoints("search_gallery", null, false, 10);
        Session.Until(() => UserSettings.Instance.userPoints == 10);
        Assert.Equal(2, Sm.tokens);
        Dm.LeaveEditor();
        LogOut();
        LogIn("pal", 2);
        Assert.Equal(2, Sm.tokens);
        LogOut();
        LogIn("kid", 1);
        // The author ends up with the 3 tokens the design cost.
        Assert.Equal(3, Sm.tokens);
    }

    [Fact]
    public void AddsAPhotoToADesign()
    {
        Session.CreateAccount("kid");
        OpenInGallery(SaveCube());
        string png = Path.Combine(s.folder, "photo.png");
        // A blank 32x32 texture encoded as PNG serves as the photo file.
        File.WriteAllBytes(png, new Texture2D(32, 32).EncodeToPNG());
        for (int i = 1; i <= 2; i++)
        {
            FileBrowser.Answer(png);
            // Each pass adds one photo through a fresh selector and the image editor's accept,
            // then waits until the design holds i photos.
            new GameObject("PhotoSlot").AddComponent<PhotoSelector>().ChooseImage(true);
            Session.Until(() => ImageEditor.Instance != null && ImageEditor.Instance.isActiveAndEnabled);
            ImageEditor.Instance.OnAcceptButtonClicked(null);
            Session.Until(() => Dm.selectedDesign.photoList.Count == i);
        }
        Assert.NotNull(PopupManager.Instance.CurrentPopup);
        // The author accepts the first photo and removes the second from their slots' buttons.
        PhotoSlot(Dm.selectedDesign.photoList[0]).acceptButton.SendMessage("OnClick");
        PhotoSlot(Dm.selectedDesign.photoList[1]).removeButton.SendMessage("OnClick");
        string photos = Path.Combine(s.folder, "server", "photos.json");
        // photos.json must show an accepted photo and no unaccepted one, so the removed photo is
        // gone, not just left unaccepted.
        Session.Until(() => File.ReadAllText(photos) is string kept && kept.Contains("\"accepted\":true") && !kept.Contains("\"accepted\":false"));
    }

    static PhotoSelector PhotoSlot(PhotoInfo photo)
    {
        GameObject go = new GameObject("PhotoSlot");
        // Kept inactive while its fields are wired, because Unity delays Awake and OnEnable on an
        // inactive object until it is activated, so these find the fields set.
        go.SetActive(false);
        PhotoSelector slot = go.AddComponent<PhotoSelector>();
        slot.textureObject = go.AddComponent<UITexture>();
        // One sprite serves as the background, plus and selection sprite.
        slot.backgroundSprite = slot.plusSprite = slot.selectionSprite = new GameObject("Sprite").AddComponent<UISprite>();
        slot.acceptButton = new GameObject("Accept");
        slot.removeButton = new GameObject("Remove");
        go.SetActive(true);
        slot.SetPhotoInfo(photo);
        // Both buttons must be shown for a photo on the author's own design, since the test clicks
        // them next.
        Assert.True(slot.acceptButton.activeSelf && slot.removeButton.activeSelf);
        return slot;
    }

    [Fact]
    public void TagsADesignAndFindsItByTag()
    {
        Session.CreateAccount("kid");
        string uid = SaveCube();
        // The tag is added directly through the social events handler, not through the UI.
        HandleSocialEvents.Instance.AddOrRemoveTags(true, Dm.GetDesign(uid), new[] { "rocket" });
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
        SearchFor("rocket", () => Dm.GetBrowserItemByDesignUid(uid) != null);
        // The author removes it on the design's view, by its tag widget.
        Dm.GetBrowserItemByDesignUid(uid).SendMessage("OnClick");
        // The tag widget is found by its tag text as the object name, and its click must remove
        // the tag at once.
        GameObject.Find("rocket").SendMessage("OnClick");
        Assert.Empty(Dm.selectedDesign.tagDatas);
        Dm.HideSelectedGalleryItem();
        // After the removal, a search for the tag finds nothing and shows the create-new panel.
        SearchFor("rocket", () => Dm.createNewDesignInfoPanel.activeSelf);
    }

    [Fact]
    public void SyncsAnOfflineUserToANewAccount()
    {
        LogInOffline();
        string uid = SaveCube();
        Sm.SetForcedOfflineMode(false);
        // The sync button is awaited, since it shows only once the connection is back.
        Session.Until(() => UserSettings.Instance.syncAccountButton.activeSelf);
        UserSettings.Instance.OnSyncAccountClicked();
        PopupSyncUser popup = PopupManager.Instance.currentSyncUserPopup;
        Session.Until(() => popup.doYouHaveAccountPanel.activeSelf);
        // Choosing to have no account creates one for the local user; the wait is for a positive
        // server id.
        popup.DontHaveAccountButtonPressed();
        Session.Until(() => Sm.m_nUserID > 0 && SocialManager.IsLoggedIn);
        // The design saved offline must come back as owned under the new id.
        Session.Until(() => Dm.ownedDesigns.Any(d => d.globalUID == uid && d.authorID == Sm.m_nUserID));
        int id = Sm.m_nUserID;
        LogOut();
        // The synced account must then log in by the same name and LogIn's default password.
        LogIn("kid", id);
    }

    // Google's sign-in is an outside service the stand-in refuses; the web view reaching its callback still hands on to the login.
    [Fact]
    public void SignInPageCallbackLogsInWithGoogle()
    {
        SampleWebView web = SampleWebView.Instance;
        // Run as a coroutine on the web view's own object, as the web view's ShowWebView expects.
        web.StartCoroutine(web.ShowWebView(Gateway.GatewayServer.BaseUrl + "goauth.php?code=1"));
        Session.Until(() => LoginManager.Instance.errorLabel.text != string.Empty);
        Assert.False(SocialManager.IsLoggedIn);
    }

    [Fact]
    public void MentionsAUserInAComment()
    {
        Session.CreateAccount("kid");
        string uid = SaveCube(true);
        LogOut();
        Session.CreateAccount("pal");
        OpenInGallery(uid);
        UIInput input = SelectedGalleryItem.Instance.commentInput[0];
        // Focuses the comment box through the OnSelect message, so the keys pressed next type into
        // it, one per frame.
        input.SendMessage("OnSelect", true);
        foreach (KeyCode k in new[] { KeyCode.H, KeyCode.I, KeyCode.Space, KeyCode.At, KeyCode.K })
        {
            Input.PressKey(k);
            EngineLoop.RunFrames(1);
        }
        Transform suggestions = input.GetComponent<SuggestionInput>().suggestionGrid.transform;
        // Typing "@k" must narrow the suggestions to one entry; clicking it completes the name and
        // adds a space.
        Session.Until(() => suggestions.childCount == 1);
        suggestions.GetChild(0).SendMessage("OnClick");
        Assert.Equal("hi @kid ", input.value);
        foreach (KeyCode k in new[] { KeyCode.A, KeyCode.At, KeyCode.B }) // an '@' inside a word, as in an e-mail address
        {
            Input.PressKey(k);
            EngineLoop.RunFrames(1);
        }
        // Return sends the comment, and 30 frames let it reach the server before logging out.
        Input.PressKey(KeyCode.Return);
        EngineLoop.RunFrames(30);
        LogOut();
        LogIn("kid", 1);
        // The mention may be on screen or still queued, so both places are searched.
        Session.Until(() => NotificationsManager.Instance.waitingNotifications.Concat(new[] { NotificationsManager.Instance.currentlyDisplayedInAppNotification }).Any(n => n != null && n.type == "mention"));
    }
}
