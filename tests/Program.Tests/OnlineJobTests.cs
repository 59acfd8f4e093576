using System;
using System.IO;
using System.Linq;
using UnityEngine;
using DataModel;
using Xunit;

// Start-up, account, gallery and social jobs, run against the server stand-in (online) as the start joins them.
public class OnlineJobTests
{
    static SocialManager Sm { get { return SocialManager.Instance; } }
    static DesignManager Dm { get { return DesignManager.Instance; } }
    const string Cube = "00000000-0000-4000-8000-000000000001";

    // A new account made from the login screen; the app logs it in.
    static void CreateAccount(string name)
    {
        LoginManager.Instance.newUsernameInput.value = name;
        LoginManager.Instance.newPasswordInput.value = "secret";
        LoginManager.Instance.OnCreateAccountClicked();
        Session.Until(() => Sm.m_nUserID > 0 && Sm.m_sUsername == name);
    }

    static void LogIn(string name, int id, string password = "secret")
    {
        LoginManager.Instance.usernameInput.value = name;
        LoginManager.Instance.passwordInput.value = password;
        LoginManager.Instance.OnLoginClicked();
        Session.Until(() => SocialManager.IsLoggedIn && Sm.m_nUserID == id && Sm.m_sUsername == name);
    }

    static void LogOut()
    {
        UserSettings.Instance.OnLogoutClicked();
        Session.Until(() => !SocialManager.IsLoggedIn);
    }

    // A cube on a new design (shared, as finishing it does), saved from the editor (which leaves it); gives the design's uid.
    static string SaveCube(bool shared = false)
    {
        Dm.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, Cube);
        EngineLoop.RunFrames(5);
        string uid = ShapeManager.Instance.GetDesign().globalUID;
        ShapeManager.Instance.GetDesign().isShared = shared;
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        return uid;
    }

    // The gallery tab, then a click on the design's cell.
    static void OpenInGallery(string uid)
    {
        HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
        Session.Until(() => Dm.GetBrowserItemByDesignUid(uid) != null);
        Dm.GetBrowserItemByDesignUid(uid).SendMessage("OnClick");
        EngineLoop.RunFrames(5);
        Assert.Equal(uid, Dm.selectedDesign.globalUID);
    }

    [Fact]
    public void AccountDesignGalleryLikeAndComment()
    {
        using (Session s = new Session(online: true))
        {
            Assert.True(Sm.m_bIsConnectedToInternet);
            CreateAccount("kid");
            int id = Sm.m_nUserID;
            LogOut();
            LogIn("kid", id);
            string uid = SaveCube();
            OpenInGallery(uid);
            SelectedGalleryItem item = SelectedGalleryItem.Instance;
            item.OnLikeClicked();
            item.commentInput[0].value = "Nice";
            item.SubmitComment(null);
            EngineLoop.RunFrames(30);
            s.Restart();
            LogIn("kid", id);
            OpenInGallery(uid);
            item = SelectedGalleryItem.Instance;
            Session.Until(() => item.commentList[0].commentList.Count == 1);
            Assert.Equal("1", item.likesLabel[0].text);
            Assert.True(item.likeButton[0].isSelected);
            Comment.CommentData comment = item.commentList[0].commentList[0].commentData;
            Assert.Equal("kid Nice", comment.userName + " " + comment.text);
        }
    }

    [Fact]
    public void GoesOfflineAndBackOnline()
    {
        using (Session s = new Session(online: true))
        {
            Assert.True(Sm.m_bIsConnectedToInternet);
            Sm.SetForcedOfflineMode(true);
            Assert.False(SocialManager.IsConnectedToInternet);
            Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("ConnectionStatusNotConnected"), UserSettings.Instance.connectionIndicatorLabel.text);
            Sm.SetForcedOfflineMode(false);
            Session.Until(() => SocialManager.IsConnectedToInternet);
        }
    }

    [Fact]
    public void ChangesUsernameAndPassword()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            int id = Sm.m_nUserID;
            Sm.ChangeUsername("kid2", HandleSocialEvents.Instance.gameObject);
            UserSettings.Instance.OnAddChangePasswordClicked();
            PopupUserPassword popup = UserSettings.Instance.popupPassword;
            popup.currentPasswordInput.value = "secret";
            popup.newPasswordInput.value = popup.confirmPasswordInput.value = "better";
            popup.OnSubmitClicked();
            Session.Until(() => !popup.gameObject.activeSelf);
            LogOut();
            LogIn("kid2", id, "better");
        }
    }

    [Fact]
    public void JoinsAClassByCode()
    {
        using (Session s = new Session(online: true))
        {
            File.WriteAllText(Path.Combine(s.folder, "server", "categories.json"), "[{\"id\":7,\"name\":\"Class 7\"}]");
            File.WriteAllText(Path.Combine(s.folder, "server", "codes.json"), "[{\"id\":1,\"code\":\"ABC\",\"category\":7,\"description\":\"Class 7\"}]");
            CreateAccount("kid");
            LoginManager.Instance.classCodeInput.value = "ABC";
            LoginManager.Instance.OnClassCodeSubmitted();
            Session.Until(() => UserSettings.Instance.GetCategoryID() == 7);
        }
    }

    [Fact]
    public void PicksALanguage()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            LanguageSelector languages = LoginManager.Instance.GetComponentInChildren<LanguageSelector>();
            languages.PopupLanguages();
            GameObject flag = languages.languageButtonGrid[0].transform.Find("ja-JP").gameObject;
            flag.SendMessage("OnClick");
            EngineLoop.RunFrames(2);
            Assert.Equal("ja-JP", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
            Assert.Equal("ja-JP", languages.selectedFlagSprite[0].spriteName);
        }
    }

    [Fact]
    public void BrowsesTheGalleryNewestFirstAndMyDesigns()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            SaveCube();
            string second = SaveCube();
            HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
            Search.Instance.OnSortButtonClicked(Dm.buttonNewest);
            Session.Until(() => Dm.GetBrowserItemByIndex(1).designInfo != null);
            Assert.Equal(second, Dm.GetBrowserItemByIndex(0).designInfo.globalUID);
            HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab);
            Session.Until(() => Dm.wrapContent.GetActiveChildCount() == 2);
        }
    }

    [Fact]
    public void SearchesByText()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            string uid = SaveCube();
            HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
            SearchFor("zebra", () => Dm.createNewDesignInfoPanel.activeSelf);
            SearchFor("kid", () => Dm.GetBrowserItemByDesignUid(uid) != null);
            Assert.False(Dm.createNewDesignInfoPanel.activeSelf);
        }
    }

    [Fact]
    public void ViewsADesignAndClosesIt()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            OpenInGallery(SaveCube());
            Assert.True(Dm.selectedGalleryItemRoot.activeSelf);
            Assert.False(Dm.galleryRoot.activeSelf);
            Dm.HideSelectedGalleryItem();
            Assert.False(Dm.selectedGalleryItemRoot.activeSelf);
            Assert.True(Dm.galleryRoot.activeSelf);
        }
    }

    [Fact]
    public void DeletesADesign()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            string uid = SaveCube();
            OpenInGallery(uid);
            Dm.DeleteDesignByUserRequest();
            PopupManager.Instance.CurrentPopup.OnYesClicked();
            Session.Until(() => !File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
            Assert.DoesNotContain(Dm.ownedDesigns, d => d.globalUID == uid && !d.isDeleted);
            s.Restart();
            LogIn("kid", 1);
            EngineLoop.RunFrames(30);
            Assert.DoesNotContain(Dm.ownedDesigns, d => d.globalUID == uid && !d.isDeleted);
        }
    }

    // A text search from the gallery's search box, again until the results show what is looked for (the server may not have the last change yet).
    static void SearchFor(string text, Func<bool> shown)
    {
        Session.Until(() =>
        {
            Search.Instance.input.value = text;
            Search.Instance.SearchButtonPressed();
            EngineLoop.RunFrames(30);
            return shown();
        }, 10);
    }

    [Fact]
    public void RemixesAnotherUsersDesign()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            string uid = SaveCube(true);
            LogOut();
            CreateAccount("pal");
            OpenInGallery(uid);
            SelectedGalleryItem.Instance.OnEditClicked();
            Session.Until(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.shapes.Count == 1);
            SelectedGalleryItem.Instance.OnBuyConfirmed();
            Session.Until(() => Dm.ownedDesigns.Any(d => d.parentUID == uid && d.authorID == Sm.m_nUserID));
        }
    }

    [Fact]
    public void AddsAPhotoToADesign()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            OpenInGallery(SaveCube());
            string png = Path.Combine(s.folder, "photo.png");
            File.WriteAllBytes(png, new Texture2D(32, 32).EncodeToPNG());
            FileBrowser.Answer(png);
            new GameObject("PhotoSlot").AddComponent<PhotoSelector>().ChooseImage(true);
            Session.Until(() => ImageEditor.Instance != null && ImageEditor.Instance.isActiveAndEnabled);
            ImageEditor.Instance.OnAcceptButtonClicked(null);
            Session.Until(() => Dm.selectedDesign.photoList.Count == 1);
            Assert.NotNull(PopupManager.Instance.CurrentPopup);
        }
    }

    [Fact]
    public void TagsADesignAndFindsItByTag()
    {
        using (Session s = new Session(online: true))
        {
            CreateAccount("kid");
            string uid = SaveCube();
            HandleSocialEvents.Instance.AddOrRemoveTags(true, Dm.GetDesign(uid), new[] { "rocket" });
            HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
            SearchFor("rocket", () => Dm.GetBrowserItemByDesignUid(uid) != null);
            HandleSocialEvents.Instance.AddOrRemoveTags(false, Dm.GetDesign(uid), new[] { "rocket" });
            SearchFor("rocket", () => Dm.createNewDesignInfoPanel.activeSelf);
        }
    }

    [Fact]
    public void SyncsAnOfflineUserToANewAccount()
    {
        using (Session s = new Session(online: true))
        {
            Sm.SetForcedOfflineMode(true);
            Directory.CreateDirectory(MakerAssets.PATH_ROOT + "kid_" + Sm.GetMd5Hash("secret") + "_-1");
            LoginManager.Instance.usernameInput.value = "kid";
            LoginManager.Instance.passwordInput.value = "secret";
            LoginManager.Instance.OnLoginClicked();
            EngineLoop.RunFrames(60);
            string uid = SaveCube();
            Sm.SetForcedOfflineMode(false);
            Session.Until(() => Sm.connectionAvailable);
            UserSettings.Instance.OnSyncAccountClicked();
            PopupSyncUser popup = PopupManager.Instance.currentSyncUserPopup;
            Session.Until(() => popup.doYouHaveAccountPanel.activeSelf);
            popup.DontHaveAccountButtonPressed();
            Session.Until(() => Sm.m_nUserID > 0 && SocialManager.IsLoggedIn);
            Session.Until(() => Dm.ownedDesigns.Any(d => d.globalUID == uid && d.authorID == Sm.m_nUserID));
        }
    }
}
