/*
 * Login requests go out through SocialManager, and HandleReplies sorts each reply by its
 * request_type into random-username, prelogin, logout, and login or create-account replies. A
 * successful login copies ids, token, policies, level and language into SocialManager and
 * UserSettings, and saves the username, the id and, when remembered, the password hash to
 * PlayerPrefs. It then hands over to HandleSocialEvents or to an open sync popup. A failure shows
 * the message and goes back to the login panel or the group cards. ShowOnly keeps at most one of
 * the six panels active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using SmartLocalization;

/// <summary>
/// The login screen: its panels and inputs, and the login flow that the server's replies to the
/// login methods drive (they are sent with this object as receiver).
/// </summary>
public class LoginManager : MonoBehaviour
{
    public static LoginManager Instance;

    /// <summary>
    /// Index into the per-layout arrays (offline password inputs, random-name buttons, teacher
    /// password panels). Each array has one slot by default, so only 0 is in range unless they are
    /// resized.
    /// </summary>
    public int visibleIdx;
    public bool hasStarted;
    public bool hasLoggedInThisSession;
    public bool creatingUser;
    public bool loginScreenShowRequested;
    /// <summary>
    /// True while a hero is being made before login; HandleReplies saves TempHeroData under the new
    /// account once one is created.
    /// </summary>
    public bool EditingTempHero;
    public DesignInfo TempHeroData;
    public string usernameInputText = string.Empty;
    public string passwordInputText = string.Empty;
    public string designToLoadAfterLogin = string.Empty;
    public string stlToLoadAfterLogin = string.Empty;
    public string defaultUsername = string.Empty;
    /// <summary>
    /// The next dot FillLoadingCube turns on; HideLoadingDots resets it to 0.
    /// </summary>
    public int _loadingDotIndex;

    public UIInput usernameInput;
    public UIInput passwordInput;
    public UIInput newUsernameInput;
    public UIInput newPasswordInput;
    public UIInput classCodeInput;
    public UIToggle rememberMeToggle;
    public UIInput[] offlineAddPasswordInput = new UIInput[1];
    public UILabel autoLoginLabel;
    public UILabel userButtonLabel;
    public UILabel errorLabel;
    public UILabel teacherPasswordLabel;
    public GameObject[] loadingDots = new GameObject[0];
    public UITweener mainPanelTweener;
    public UITweener makersLogoTweener;

    public GameObject loginRoot;
    public GameObject loginUserPanel;
    public GameObject usernamePanel;
    public GameObject classChoicePanel;
    public GameObject realNamePanel;
    public GameObject letsCreatePanel;
    public GameObject groupLoginPanel;
    public GameObject loginStep1_5;
    public GameObject loginStep3a;
    public GameObject backButton;
    public GameObject loadingIndicator;
    public GameObject autoLoginDotLoadingParent;
    public GameObject studentCardPrefab;
    public GameObject studentGrid;
    public GameObject[] offlineOverlays = new GameObject[0];
    public GameObject[] usernameRandomButton = new GameObject[1];
    public GameObject[] newUserLoadingIndicator = new GameObject[1];
    public GameObject[] realNameLoadingIndicator = new GameObject[1];
    public GameObject[] teacherPasswordPanel = new GameObject[1];
    public List<StudentDetails> schoolInfo = new List<StudentDetails>();

    /// <summary>
    /// The three pending-design fields are set by SetDesignToLoadAfterLoadingEditorScene and read
    /// once in Update.
    /// </summary>
    GameObject _designCaller;
    EnuDesignType _designTypeToLoad;
    bool _designPending;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Restores the last username and the saved password hash; the hash is empty unless
        // remember-me was on at the last successful login.
        usernameInputText = PlayerPrefs.GetString("Username", string.Empty);
        SocialManager.Instance.m_sPassword = PlayerPrefs.GetString("PasswordHash", string.Empty);
        if (usernameInput != null) usernameInput.value = usernameInputText;
        // Remember-me counts as on when no value has been saved yet.
        if (rememberMeToggle != null) rememberMeToggle.value = PlayerPrefs.GetInt("AutoLogin", 1) == 1;
        // No panel shows at start; a later ShowLoginScreen, ShowGroupLoginScreen or
        // OpenUsernamePanel call picks one.
        ShowOnly(null);
        HideLoadingIndicator();
        HideLoadingDots();
        hasStarted = true;
    }

    void Update()
    {
        // Checks every frame until both managers exist, then loads once and clears the flag.
        if (_designPending && ShapeManager.Instance != null && DesignManager.Instance != null)
        {
            _designPending = false;
            DesignInfo design = DesignManager.Instance.selectedDesign;
            // The selected design is reused only if its data is loaded and its type matches.
            // Otherwise null is passed with isNew true, so a new design of the pending type is
            // made.
            bool isNew = design == null || !design.isDataLoaded || design.designType != _designTypeToLoad;
            DesignManager.Instance.FinishGoingToEditor(ShapeManager.Instance.LoadDesign(isNew ? null : design, _designCaller, null, _designTypeToLoad, isNew));
        }
    }

    public void OnLoginClicked()
    {
        // Falls back to the stored text when an input is not assigned; only the username is
        // trimmed.
        usernameInputText = usernameInput != null ? usernameInput.value.Trim() : usernameInputText;
        passwordInputText = passwordInput != null ? passwordInput.value : passwordInputText;
        // An empty username does nothing, with no message and no spinner.
        if (usernameInputText == string.Empty)
        {
            return;
        }
        creatingUser = false;
        // Only the hash from GetMd5Hash is kept, and a successful login saves this same value to
        // PlayerPrefs when remember-me is on.
        SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(passwordInputText);
        ShowLoadingIndicator();
        // Offline no request is sent: LogInOffline(false) is tried, and a false result shows the
        // connection-error text through LoginFailed.
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            if (!SocialManager.Instance.LogInOffline(false))
            {
                LoginFailed(LanguageManager.Instance.GetTextValue("ConnectionError"));
            }
            return;
        }
        // The reply comes back to HandleReplies, since this object is the receiver.
        SocialManager.Instance.LoginUser(usernameInputText, gameObject);
    }

    public void OnCreateAccountClicked()
    {
        bool offline = !SocialManager.Instance.m_bIsConnectedToInternet;
        usernameInputText = newUsernameInput != null ? newUsernameInput.value.Trim() : usernameInputText;
        // Offline, the password comes from the offline input at visibleIdx and is trimmed; online,
        // it comes from newPasswordInput untrimmed.
        passwordInputText = offline ? offlineAddPasswordInput[visibleIdx].value.Trim() : newPasswordInput != null ? newPasswordInput.value : passwordInputText;
        // Both the name and the password must be non-empty, or nothing happens.
        if (usernameInputText == string.Empty || passwordInputText == string.Empty)
        {
            return;
        }
        creatingUser = true;
        SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(passwordInputText);
        ShowLoadingIndicator();
        if (offline)
        {
            // A local user with the next free negative id logs in offline (synced to an account once online).
            int id = Math.Min(0, MakerAssets.Instance.GetLocalUsers().Select(u => u.id).DefaultIfEmpty(0).Min()) - 1;
            // The new id is one below the lowest existing id, capped at -1: ids 5 and -2 give -3,
            // and no local users give -1. The folder name joins the sanitised name, the hash and
            // that id with underscores.
            Directory.CreateDirectory(MakerAssets.PATH_ROOT + MakerAssets.Sanitise(usernameInputText) + "_" + SocialManager.Instance.m_sPassword + "_" + id);
            SocialManager.Instance.LogInOffline();
            return;
        }
        // Online, the plain password goes to the server, and the reply arrives in HandleReplies as
        // CreateAccountWithUsername.
        SocialManager.Instance.CreateAccountWithUsername(usernameInputText, passwordInputText, gameObject);
    }

    // The let's-create panel's hero button: a new hero design on the editor's canvas, the temp hero until an account is made (then saved; opened again, the same one), else the user's own; the editor's hero shows the hero being edited.
    public void OnMakeHeroClicked()
    {
        // The temp hero is reused only while still logged out. Otherwise a fresh hero design is
        // built with a new GUID, the default hero camera and an empty part list.
        SocialManager social = SocialManager.Instance;
        DesignInfo hero = EditingTempHero && !SocialManager.IsLoggedIn ? TempHeroData : new DesignInfo { globalUID = social.GenerateGUID(), designType = EnuDesignType.Hero, isDataLoaded = true, neverSaved = true, authorID = social.m_nUserID, authorName = social.m_sUsername,
            creationDate = DateTime.Now, modificationDate = DateTime.Now, cameraPosition = DesignInfo.defaultHeroCameraPosition, cameraRotation = DesignInfo.defaultHeroCameraRotation, cameraFOV = DesignInfo.defaultHeroCameraFOV,
            heroData = new DataModel.DataModelHero { parts = new List<DataModel.DataHeroPartSetup>() } };
        // While logged out, the hero is kept as the temp hero and not added to owned designs.
        // Logged in, it becomes an owned design at once.
        EditingTempHero = !SocialManager.IsLoggedIn;
        if (EditingTempHero) TempHeroData = hero;
        else DesignManager.Instance.AddNewOwnedDesign(hero);
        // The editor hero is activated before the hero data loads into it, and the design is set
        // on ShapeManager before the editor is opened.
        ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
        HeroEditor.Instance.LoadHeroFromData(hero.heroData, true, false);
        ShapeManager.Instance.SetDesign(hero);
        DesignManager.Instance.StartGoToEditor("Create", gameObject, false, EnuDesignType.Hero);
    }

    public void OnRandomUsernameClicked()
    {
        // The reply reaches HandleReplies as GetRandomUsername, which fills an open sync popup
        // first, or the new-username input otherwise.
        SocialManager.Instance.GetRandomUsername(newUsernameInput != null ? newUsernameInput.value : string.Empty, gameObject);
    }

    public void OnClassCodeSubmitted()
    {
        if (classCodeInput != null && classCodeInput.value.Trim() != string.Empty)
        {
            ShowLoadingIndicator();
            // The reply goes to HandleSocialEvents rather than to HandleReplies, so the spinner
            // stays until something else hides it.
            SocialManager.Instance.VerifyClassCode(classCodeInput.value.Trim(), HandleSocialEvents.Instance.gameObject);
        }
    }

    public void OnForgotPasswordClicked()
    {
        // Uses the name in the login field; an empty name sends nothing.
        string name = usernameInput != null ? usernameInput.value.Trim() : usernameInputText;
        if (name != string.Empty)
        {
            ShowLoadingIndicator();
            SocialManager.Instance.SendForgetPasswordLink(name, HandleSocialEvents.Instance.gameObject);
        }
    }

    /// <summary>
    /// Receives every reply to requests sent with this object as receiver; result is non-zero on
    /// success. PreLogin is tested with Contains before the Login and CreateAccount prefix test, so
    /// any type containing it goes to PreLoginReply.
    /// </summary>
    void HandleReplies(Dictionary<string, object> aData)
    {
        string method = (string)aData["request_type"];
        // Convert.ToInt32 accepts the result as any boxed number or numeric string.
        bool ok = Convert.ToInt32(aData["result"]) != 0;
        if (method == "GetRandomUsername")
        {
            string name = aData.ContainsKey("username") ? (string)aData["username"] : string.Empty;
            if (PopupManager.Instance.currentSyncUserPopup != null)
            {
                PopupManager.Instance.currentSyncUserPopup.SetRandomisedName(name);
            }
            else if (newUsernameInput != null)
            {
                newUsernameInput.value = name;
            }
            return;
        }
        if (method.Contains("PreLogin"))
        {
            PreLoginReply(method, ok, aData);
            return;
        }
        // A logout reply only tells SocialManager; no panel changes here.
        if (method == "LogoutUser")
        {
            SocialManager.Instance.OnLoggedOut();
            return;
        }
        // Any other request type is ignored.
        if (!(method.StartsWith("Login") || method.StartsWith("CreateAccount")))
        {
            return;
        }
        bool created = method == "CreateAccountWithUsername";
        SocialManager social = SocialManager.Instance;
        // Cleared before the success and failure branches, so it ends in both cases.
        social.m_bLoggingInOutInProgress = false;
        if (ok)
        {
            // Each field is copied only when present, so a reply without it keeps the earlier
            // value.
            if (aData.ContainsKey("UserUID")) social.m_nUserID = Convert.ToInt32(aData["UserUID"]);
            if (aData.ContainsKey("session_token")) social.m_sSessionToken = (string)aData["session_token"];
            if (aData.ContainsKey("UserName")) usernameInputText = (string)aData["UserName"];
            if (aData.ContainsKey("tokens")) social.tokens = Convert.ToInt32(aData["tokens"]);
            if (aData.ContainsKey("CategoryUID")) UserSettings.Instance.UpdateUserCategorySettings(Convert.ToInt32(aData["CategoryUID"]));
            if (aData.ContainsKey("SharingPolicy")) social.m_eSharingPolicy = (EnuPolicyScope)Convert.ToInt32(aData["SharingPolicy"]);
            if (aData.ContainsKey("ViewingPolicy")) social.m_eViewingPolicy = (EnuPolicyScope)Convert.ToInt32(aData["ViewingPolicy"]);
            // A reply with groupStudents turns on group login. The group's own name and password
            // hash are kept for logging pupils in from the cards, and the card list is rebuilt
            // from the reply.
            if (aData.ContainsKey("groupStudents"))
            {
                social.m_bGroupLoginActive = true;
                social.m_sGroupUsername = (string)aData["UserName"];
                social.m_sGroupPassword = social.m_sPassword;
                social.studentDetailsList = new List<StudentDetails>();
                // Each pupil entry must hold all six keys; the reply array is cast straight to a
                // dictionary array.
                foreach (Dictionary<string, object> pupil in (Dictionary<string, object>[])aData["groupStudents"])
                {
                    social.studentDetailsList.Add(new StudentDetails(Convert.ToString(pupil["UserUID"]), (string)pupil["UserName"], (string)pupil["PictureUrl"], Convert.ToString(pupil["LevelNum"]), Convert.ToString(pupil["Designs"]), (string)pupil["CategoryName"]));
                }
            }
            else if (created && social.m_bGroupLoginActive)
            {
                // A new pupil made at the cards gets a card.
                social.studentDetailsList.Add(new StudentDetails(Convert.ToString(aData["UserUID"]), (string)aData["UserName"], string.Empty, Convert.ToString(aData["LevelNum"]), "0", string.Empty));
            }
            // Set only when group login is active and this reply has no groupStudents, that is, a
            // pupil logging in under the group.
            social.m_bGroupLoginChosen = social.m_bGroupLoginActive && !aData.ContainsKey("groupStudents");
            // Missing flags count as false.
            social.isTeacher = aData.ContainsKey("isTeacher") && Convert.ToInt32(aData["isTeacher"]) != 0;
            social.banComments = aData.ContainsKey("banComments") && Convert.ToInt32(aData["banComments"]) != 0;
            if (aData.ContainsKey("ValidCompetition")) Competition.Instance.SetCompetitionFromArray((Dictionary<string, object>)aData["ValidCompetition"]);
            if (aData.ContainsKey("LevelNum")) UserSettings.Instance.userLevel = Convert.ToInt32(aData["LevelNum"]);
            if (aData.ContainsKey("points")) UserSettings.Instance.userPoints = Convert.ToInt32(aData["points"]);
            if (aData.ContainsKey("curriculum")) social.curriculum = Convert.ToInt32(aData["curriculum"]);
            if (aData.ContainsKey("language_code"))
            {
                // The user's own language (HandleSocialEvents refreshes no mesh info for it), shown on the flag.
                social.switchingLanguageOnLogin = true;
                LanguageManager.Instance.ChangeLanguage((string)aData["language_code"]);
                social.switchingLanguageOnLogin = false;
                // Expects a LanguageSelector among this object's children.
                GetComponentInChildren<LanguageSelector>().SetCurrentLanguage((string)aData["language_code"]);
            }
            // Keeps the earlier SocialManager username when neither the reply nor the inputs gave
            // one.
            if (usernameInputText != string.Empty) social.m_sUsername = usernameInputText;
            social.m_bIsLoggedIn = true;
            hasLoggedInThisSession = true;
            PlayerPrefs.SetString("Username", social.m_sUsername);
            PlayerPrefs.SetInt("UserID", social.m_nUserID);
            // The hash is saved only when remember-me is on or there is no toggle; otherwise an
            // empty hash is stored, so Start restores none next time.
            PlayerPrefs.SetString("PasswordHash", UpdateAutoLoginFlag() ? social.m_sPassword : string.Empty);
            PlayerPrefs.Save();
            if (created && AutotestController.Instance != null && AutotestController.Instance.creatingUser)
            {
                AutotestController.Instance.CreatedTestbot();
            }
            // An open sync popup with a sync in progress takes the result in place of the normal
            // logged-in flow.
            if (PopupManager.Instance.currentSyncUserPopup != null && social.syncInProgress)
            {
                PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(true);
            }
            else
            {
                HandleSocialEvents.Instance.OnLoggedIn(false, created);
            }
            // A hero made before the account existed gets the new author and is saved.
            // EditingTempHero is cleared first, so later logins do not save it again.
            if (created && EditingTempHero)
            {
                EditingTempHero = false;
                TempHeroData.authorID = social.m_nUserID;
                TempHeroData.authorName = social.m_sUsername;
                HandleSocialEvents.Instance.SaveChanges(TempHeroData, false, 0f, true);
            }
        }
        else
        {
            // -1 stands for a reply without failReason.
            int failReason = aData.ContainsKey("failReason") ? Convert.ToInt32(aData["failReason"]) : -1;
            string suggested = aData.ContainsKey("suggested_username") ? (string)aData["suggested_username"] : string.Empty;
            // Cleared so that HideLoginScreen does not show the class step after a failed attempt.
            creatingUser = false;
            if (PopupManager.Instance.currentSyncUserPopup != null && social.syncInProgress)
            {
                PopupManager.Instance.currentSyncUserPopup.LoginUserResponse(false, failReason, usernameInputText, suggested);
            }
            else
            {
                LoginFailed(aData.ContainsKey("msg") ? (string)aData["msg"] : string.Empty);
            }
        }
    }

    void PreLoginReply(string method, bool ok, Dictionary<string, object> aData)
    {
        HideLoadingIndicator();
        // A failed reply, or one with no url, ends the flow here with the server's message or an
        // empty one.
        if (!ok || !aData.ContainsKey("url"))
        {
            LoginFailed(aData.ContainsKey("msg") ? (string)aData["msg"] : string.Empty);
            return;
        }
        // uid_ref is used first, then request_token, then an empty string.
        string reference = aData.ContainsKey("uid_ref") ? (string)aData["uid_ref"] : aData.ContainsKey("request_token") ? (string)aData["request_token"] : string.Empty;
        // Which pending field is set depends on the request-type prefix; any type without either
        // prefix sets pendingOauthToken.
        if (method.StartsWith("Clever")) SocialManager.Instance.pendingCleverUID = reference;
        else if (method.StartsWith("Google")) SocialManager.Instance.pendingGoogleUID = reference;
        else SocialManager.Instance.pendingOauthToken = reference;
        // The url opens in a web view, and the login itself is then sent by one of the
        // TokenApproved methods.
        StartCoroutine(SampleWebView.Instance.ShowWebView((string)aData["url"]));
    }

    public void OnSchoologyClicked()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.SchoologyAuthPreLogin(gameObject);
    }

    public void OnGoogleClicked()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.GoogleAuthPreLogin(gameObject);
    }

    public void OnCleverClicked()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.CleverPreLogin(gameObject);
    }

    void LoginFailed(string message)
    {
        HideLoadingIndicator();
        HideLoadingDots();
        // The error label is used when assigned, and the popup only when it is not.
        if (errorLabel != null)
        {
            errorLabel.text = message;
            errorLabel.gameObject.SetActive(true);
        }
        else
        {
            ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitle19"), message);
        }
        // During group login the cards come back so another pupil can be picked; otherwise the
        // login panel shows.
        if (SocialManager.Instance.m_bGroupLoginActive) ShowGroupLoginScreen();
        else ShowLoginScreen(false);
    }

    public void ShowInfoPopup(string title, string content)
    {
        PopupManager.Instance.ShowInfoPopup(title, content, LanguageManager.Instance.GetTextValue("ButtonOk"));
    }

    public bool UpdateAutoLoginFlag()
    {
        // No toggle counts as remember; the choice is written to PlayerPrefs, where Start reads it
        // back.
        bool remember = rememberMeToggle == null || rememberMeToggle.value;
        PlayerPrefs.SetInt("AutoLogin", remember ? 1 : 0);
        return remember;
    }

    public void LoginDefaultUser()
    {
        // defaultUsername is used when set; otherwise the last typed or restored name is used.
        usernameInputText = defaultUsername != string.Empty ? defaultUsername : usernameInputText;
        if (SocialManager.IsConnectedToInternet)
        {
            SocialManager.Instance.LoginUser(usernameInputText, gameObject);
        }
        else if (!SocialManager.Instance.LogInOffline(false))
        {
            ShowLoginScreen(false);
        }
    }

    public void SchoologyTokenApproved()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.LoginWithSchoology(gameObject);
    }

    public void GoogleTokenApproved()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.LoginWithGoogle(gameObject);
    }

    public void CleverTokenApproved()
    {
        ShowLoadingIndicator();
        SocialManager.Instance.LoginWithClever(gameObject);
    }

    void ShowOnly(GameObject panel)
    {
        // Passing null hides all six panels.
        GameObject[] panels = { loginUserPanel, usernamePanel, classChoicePanel, realNamePanel, letsCreatePanel, groupLoginPanel };
        foreach (GameObject p in panels)
        {
            if (p != null) p.SetActive(p == panel);
        }
    }

    public void ShowLoginScreen(bool firstRun = false)
    {
        // Cleared because the request is now being met.
        loginScreenShowRequested = false;
        Camera loginCamera = ReferenceManagerSplash.Instance.loginScreenCamera;
        if (loginCamera != null)
        {
            loginCamera.gameObject.SetActive(true);
            loginCamera.enabled = true;
        }
        if (loginRoot != null) loginRoot.SetActive(true);
        // firstRun opens the let's-create panel in place of the login panel.
        ShowOnly(firstRun ? letsCreatePanel : loginUserPanel);
        if (usernameInput != null) usernameInput.value = usernameInputText;
        HideLoadingIndicator();
        HideLoadingDots();
    }

    public IEnumerator HideLoginScreen(bool showMakersIntro)
    {
        // The decision is made one frame after the coroutine starts.
        yield return null;
        // A new account's first step is the class step (a class code, or back), then the screen goes.
        bool classStep = creatingUser && SocialManager.IsConnectedToInternet && classChoicePanel != null && !classChoicePanel.activeSelf;
        // While the class step waits for input, the login timeout stops counting.
        if (classStep) HandleSocialEvents.Instance.countingForLoginTimeout = false;
        HideLoadingIndicator();
        HideLoadingDots();
        // Either only the class panel stays shown, together with the login root and camera, or
        // everything is hidden.
        ShowOnly(classStep ? classChoicePanel : null);
        if (loginRoot != null) loginRoot.SetActive(classStep);
        Camera loginCamera = ReferenceManagerSplash.Instance.loginScreenCamera;
        if (loginCamera != null)
        {
            loginCamera.gameObject.SetActive(classStep);
        }
        if (userButtonLabel != null) userButtonLabel.text = SocialManager.Instance.m_sUsername;
        hasLoggedInThisSession = true;
        if (showMakersIntro && MaskedMakers.Instance != null)
        {
            MaskedMakers.Instance.ComeOnDown();
        }
    }

    public void ShowGroupLoginScreen()
    {
        Camera loginCamera = ReferenceManagerSplash.Instance.loginScreenCamera;
        if (loginCamera != null)
        {
            loginCamera.gameObject.SetActive(true);
        }
        if (loginRoot != null) loginRoot.SetActive(true);
        ShowOnly(groupLoginPanel);
        HideLoadingIndicator();
        // Old cards are destroyed and schoolInfo cleared before the cards are rebuilt, so repeated
        // calls keep one card per pupil.
        foreach (StudentDetails card in studentGrid.GetComponentsInChildren<StudentDetails>(true))
        {
            Destroy(card.gameObject);
        }
        schoolInfo.Clear();
        if (studentCardPrefab == null || studentGrid == null || SocialManager.Instance.studentDetailsList == null)
        {
            return;
        }
        foreach (StudentDetails student in SocialManager.Instance.studentDetailsList)
        {
            StudentDetails card = NGUITools.AddChild(studentGrid, studentCardPrefab).GetComponent<StudentDetails>();
            card.SetDetails(student);
            card.name = student.userName;
            // card is a new variable on each pass, so every click handler logs in its own pupil.
            UIEventListener.Get(card.gameObject).onClick = go => OnStudentChosen(card);
            schoolInfo.Add(card);
        }
    }

    public void OnStudentChosen(StudentDetails student)
    {
        // Set before the request; HandleReplies sets it again from the reply.
        SocialManager.Instance.m_bGroupLoginChosen = true;
        usernameInputText = student.userName;
        ShowLoadingIndicator();
        // The group's username goes as the third argument, and the reply comes back to
        // HandleReplies.
        SocialManager.Instance.LoginUser(student.userName, gameObject, SocialManager.Instance.m_sGroupUsername);
    }

    public void SetStudentInfoPictureUrl(int userId, string pictureUrl)
    {
        if (SocialManager.Instance.studentDetailsList == null)
        {
            return;
        }
        foreach (StudentDetails student in SocialManager.Instance.studentDetailsList)
        {
            // Ids are kept as strings, so the int is compared by its decimal text; every matching
            // entry is updated.
            if (student.userUID == userId.ToString())
            {
                student.pictureUrl = pictureUrl;
            }
        }
    }

    public void OpenUsernamePanel()
    {
        if (loginRoot != null) loginRoot.SetActive(true);
        ShowOnly(usernamePanel);
        if (usernameRandomButton[visibleIdx] != null)
        {
            // The random-name button shows only when online, since GetRandomUsername is a server
            // request.
            usernameRandomButton[visibleIdx].SetActive(SocialManager.Instance.m_bIsConnectedToInternet);
        }
    }

    public void ChooseClassResponse(bool success)
    {
        HideLoadingIndicator();
        // Success closes the login screen; failure keeps the class panel open with the wrong-code
        // text.
        if (success)
        {
            StartCoroutine(HideLoginScreen(false));
        }
        else if (errorLabel != null)
        {
            errorLabel.text = LanguageManager.Instance.GetTextValue("PopupContentWrongClassCode");
            errorLabel.gameObject.SetActive(true);
        }
    }

    public void ShowTeacherPasswordPanel(string textKey)
    {
        HideLoadingIndicator();
        if (teacherPasswordLabel != null) teacherPasswordLabel.text = LanguageManager.Instance.GetTextValue(textKey);
        if (teacherPasswordPanel[visibleIdx] != null) teacherPasswordPanel[visibleIdx].SetActive(true);
    }

    public void PasswordResetDone()
    {
        HideLoadingIndicator();
        if (teacherPasswordPanel[visibleIdx] != null) teacherPasswordPanel[visibleIdx].SetActive(false);
        // After a reset the teacher panel closes and the login panel shows.
        ShowOnly(loginUserPanel);
    }

    public void OnBackButtonClicked(GameObject caller = null)
    {
        UserSettings settings = UserSettings.Instance;
        // Only the first open layer is closed, checked from the editor outwards to the login
        // panels; the next press closes the next layer.
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            DesignManager.Instance.LeaveEditor();
        }
        else if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.rootObject.activeInHierarchy)
        {
            ShapeExplorer.Instance.rootObject.SetActive(false);
        }
        else if (settings.profileSettings != null && settings.profileSettings.activeSelf || settings.settingsSettings != null && settings.settingsSettings.activeSelf)
        {
            settings.OnHideProfileSettingsClicked();
        }
        else if (settings.profileMasterPanel != null && settings.profileMasterPanel.activeSelf)
        {
            settings.HideMasterPanel();
        }
        else if (DesignManager.Instance != null && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
        {
            DesignManager.Instance.HideSelectedGalleryItem();
        }
        else if (classChoicePanel != null && classChoicePanel.activeSelf && SocialManager.IsLoggedIn)
        {
            // Backing out of the class step once logged in just closes the login screen.
            StartCoroutine(HideLoginScreen(false));
        }
        else if (loginRoot != null && loginRoot.activeSelf && (loginUserPanel == null || !loginUserPanel.activeSelf))
        {
            // From any other login panel, back returns to the login panel.
            ShowOnly(loginUserPanel);
        }
    }

    public void SetDesignToLoadAfterLoadingEditorScene(GameObject caller, EnuDesignType designType)
    {
        // Update does the load once ShapeManager and DesignManager exist; a second call before
        // then replaces the pending request.
        _designCaller = caller;
        _designTypeToLoad = designType;
        _designPending = true;
    }

    public IEnumerator LoadStartScene()
    {
        // Only waits, one frame at a time, until ReferenceManagerStart has an instance.
        while (ReferenceManagerStart.Instance == null)
        {
            yield return null;
        }
    }

    public void ShowLoadingIndicator()
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(true);
    }

    public void HideLoadingIndicator()
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
    }

    public void FillLoadingCube()
    {
        // Lights one dot per call and queues the next call half a second later, so four dots are
        // all lit 1.5 seconds after the first call.
        if (_loadingDotIndex < loadingDots.Length && loadingDots[_loadingDotIndex] != null)
        {
            loadingDots[_loadingDotIndex].SetActive(true);
        }
        _loadingDotIndex++;
        // Repeating stops after the last dot, or once the auto-login dot parent is hidden.
        if (_loadingDotIndex < loadingDots.Length && autoLoginDotLoadingParent != null && autoLoginDotLoadingParent.activeSelf)
        {
            Invoke("FillLoadingCube", 0.5f);
        }
    }

    public void HideLoadingDots()
    {
        // Cancelling first stops a queued call from lighting a dot again after the reset.
        CancelInvoke("FillLoadingCube");
        _loadingDotIndex = 0;
        foreach (GameObject dot in loadingDots)
        {
            if (dot != null) dot.SetActive(false);
        }
        if (autoLoginDotLoadingParent != null) autoLoginDotLoadingParent.SetActive(false);
        if (autoLoginLabel != null) autoLoginLabel.gameObject.SetActive(false);
    }

    public void OnLanguageChanged(LanguageManager languageManager)
    {
        if (errorLabel != null) errorLabel.gameObject.SetActive(false);
        // For the fa-IR culture, the user label's text is passed through ArabicFixer to reshape it
        // for display.
        if (languageManager.CurrentlyLoadedCulture.languageCode == "fa-IR" && userButtonLabel != null)
        {
            userButtonLabel.text = ArabicSupport.ArabicFixer.Fix(userButtonLabel.text, false, false);
        }
    }
}
