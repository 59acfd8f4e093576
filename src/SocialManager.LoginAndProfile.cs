/*
 * Builds WWWForm requests and sends them to the service at m_sServiceUrl. The requests cover
 * logins through several providers, logout, password and profile changes, crash and feedback
 * reports, competition entries, and progress awards. Each public method adds its own fields plus a
 * "method" field naming the server operation, then starts the PerformQuery coroutine with a query
 * name, a receiver GameObject and a timeout. Most account calls share state left by login:
 * m_sUsername, m_nUserID, m_sSessionToken and the value of GetToken(false). The four provider
 * logins and LoginUser set m_bLoggingInOutInProgress before starting their query, and
 * LoginWithGoogle returns at once while that flag is set.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Security.Cryptography;
using SmartLocalization;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using BooleanRTLib;
using System.Linq;

public partial class SocialManager : MonoBehaviour {
    /// <summary>
    /// Logs in, or adds a credential to the current session, using an app-auth token. IsLoggedIn is
    /// read into wasLoggedIn before anything else changes, so both the GetToken argument and the
    /// checkpoint/login choice reflect the state at entry.
    /// </summary>
    public void LoginWithSchoologyAppAuth(string oauthToken) {
        bool wasLoggedIn = IsLoggedIn;
        this.pendingOauthToken = oauthToken;

        WWWForm form = new WWWForm();

        // GetToken receives true only when nobody was logged in, and its result becomes the
        // session token sent in the token field.
        m_sClientSessionToken = GetToken(!wasLoggedIn);

        form.AddField("request_token", m_sOauthToken);
        form.AddField("method", "LoginWithSchoologyAppAuth");
        form.AddField("token", m_sClientSessionToken);

        // A logged-in user is sent as checkpoint=1 together with the current m_nUserID, and anyone
        // else is sent as login=1. In each of the four provider logins the two flags are
        // exclusive.
        if(wasLoggedIn) {
            form.AddField("checkpoint", 1);
            form.AddField("existingUserId", m_nUserID);
        }
        else {
            form.AddField("login", 1);
        }

        form.AddField("version", appVersion);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        // AutoLogin is stored as 1 before the request is even sent, so it does not depend on the
        // reply.
        PlayerPrefs.SetInt("AutoLogin", 1);
        // The flag is raised before the coroutine starts, and LoginWithGoogle ignores calls while
        // it is true.
        m_bLoggingInOutInProgress = true;
        // Provider login replies go to LoginManager's GameObject rather than a caller-supplied
        // receiver. They use 60f instead of the 20f most other calls use, and omit the final
        // argument that those calls set to 3.
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithSchoologyAppAuth", LoginManager.Instance.gameObject, 60f));
    }

    /// <summary>
    /// Logs in with a Firebase token plus the Google display name and email.
    /// </summary>
    public void LoginWithGoogleFirebase(string token, string googleName, string email) {
        // && binds tighter than ||, so this reads as (ChallengeManager.Instance exists and
        // CheckpointActive) or the settings panel is active. For example, with no ChallengeManager
        // but the settings panel open, checkpoint is true. LoginWithGoogle uses the same test.
        bool checkpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive || UserSettings.Instance.settingsSettings.activeSelf;
        // A new GUID is generated on every call, stored in pendingGoogleUID and sent as uid_ref.
        // LoginWithGoogle later sends that stored value instead of generating one.
        pendingGoogleUID = GenerateGUID();

        WWWForm form = new WWWForm();
        // The current token is captured here because the next line overwrites
        // m_sClientSessionToken with the Firebase token.
        string oldToken = GetToken(false);

        m_sClientSessionToken = token;

        form.AddField("uid_ref", pendingGoogleUID);
        form.AddField("token", m_sClientSessionToken);
        form.AddField("googleName", googleName);
        form.AddField("email", email);
        form.AddField("method", "LoginWithGoogleFirebase");

        // In checkpoint mode the token field still holds the Firebase token, and the previous
        // token goes in clientSessionToken. m_sClientSessionToken is then set back to the previous
        // token. Example: old token A, Firebase token B gives token=B and clientSessionToken=A,
        // and m_sClientSessionToken ends as A. Outside checkpoint mode it stays B.
        if(checkpoint) {
            form.AddField("checkpoint", 1);
            form.AddField("existingUserId", m_nUserID);
            form.AddField("clientSessionToken", oldToken);
            m_sClientSessionToken = oldToken;
        }
        else {
            form.AddField("login", 1);
        }

        form.AddField("version", appVersion);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        PlayerPrefs.SetInt("AutoLogin", 1);
        m_bLoggingInOutInProgress = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithGoogleFirebase", LoginManager.Instance.gameObject, 60f));
    }

    /// <summary>
    /// Logs in with an OAuth access token. Here checkpoint is simply the current IsLoggedIn, not
    /// the challenge/settings test.
    /// </summary>
    public void LoginWithGoogleAppAuth(string accessToken) {
        bool checkpoint = IsLoggedIn;

        pendingGoogleUID = GenerateGUID();
        WWWForm form = new WWWForm();

        // A logged-in user keeps the token from GetToken(false). Otherwise the access token itself
        // becomes the session token, so the token and accessToken fields then carry the same
        // string.
        m_sClientSessionToken = checkpoint ? GetToken(false) : accessToken;

        form.AddField("uid_ref", pendingGoogleUID);
        form.AddField("token", m_sClientSessionToken);
        form.AddField("accessToken", accessToken);
        form.AddField("method", "LoginWithGoogleAppAuth");

        if(checkpoint) {
            form.AddField("checkpoint", 1);
            form.AddField("existingUserId", m_nUserID);
        }
        else {
            form.AddField("login", 1);
        }

        form.AddField("version", appVersion);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        PlayerPrefs.SetInt("AutoLogin", 1);
        m_bLoggingInOutInProgress = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithGoogleAppAuth", LoginManager.Instance.gameObject, 60f));
    }
    
    /// <summary>
    /// Sends the Google login step, using as uid_ref the pendingGoogleUID left by
    /// LoginWithGoogleFirebase or LoginWithGoogleAppAuth. It returns without sending anything while
    /// another login or logout is flagged as in progress.
    /// </summary>
    public void LoginWithGoogle(GameObject pReceiver) {
        if (m_bLoggingInOutInProgress) {
            return;
        }

        bool checkpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive || UserSettings.Instance.settingsSettings.activeSelf;
        WWWForm form = new WWWForm();

        // Unlike LoginWithSchoologyAppAuth, the GetToken argument here comes from the
        // challenge/settings checkpoint test, not from IsLoggedIn. It is true only outside a
        // checkpoint.
        m_sClientSessionToken = GetToken(!checkpoint);

        form.AddField("uid_ref", pendingGoogleUID);
        form.AddField("token", m_sClientSessionToken);
        form.AddField("method", "LoginWithGoogle");

        if(checkpoint) {
            form.AddField("checkpoint", 1);
            form.AddField("existingUserId", m_nUserID);
        }
        else {
            form.AddField("login", 1);
        }

        form.AddField("version", appVersion);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        PlayerPrefs.SetInt("AutoLogin", 1);
        m_bLoggingInOutInProgress = true;
        // This login is the only one that replies to the caller's pReceiver instead of
        // LoginManager.
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginWithGoogle", pReceiver, 60f));
    }

    /// <summary>
    /// Returns method + "&amp;" + escaped url + "&amp;" + escaped parameter list. Each entry is
    /// written as key=value without escaping, in the dictionary's enumeration order, because
    /// nothing here sorts them. The joined list is then escaped as a whole, so its inner = and
    /// &amp; become percent-escapes too. Example: method POST and {a:1, b:2} give "POST&amp;" +
    /// escaped url + "&amp;" + escaped "a=1&amp;b=2".
    /// </summary>
    string MakeBaseString(string url, string method, Dictionary<string, string> oauth_config) {
        string u = method + "&" + WWW.EscapeURL(url) + "&";
        var cp = oauth_config;
        List<string> pairs = new List<string>();
        foreach(var kp in cp) {
            pairs.Add(kp.Key + "=" + kp.Value);
        }
        u += WWW.EscapeURL(string.Join("&", pairs.ToArray()));
        return u;
    }
        
    /// <summary>
    /// Requests a password-reset link, sending only the username and the method name. No token or
    /// session credential is included.
    /// </summary>
    public void SendForgetPasswordLink(string sUsername, GameObject pReceiver) {
        WWWForm form = new WWWForm();

        form.AddField("username", sUsername);
        form.AddField("method", "SendForgetPasswordLink");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendForgetPasswordLink", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Authenticates with the stored session token in the password field and GetToken(false) in the
    /// token field, which is the pattern most calls below follow.
    /// </summary>
    public void ChangePassword(string sNewPassword, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        // The new clear password is stored in m_sPasswordClear while the request is built, before
        // any reply arrives.
        m_sPasswordClear = sNewPassword;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        // For every application except Maker3D the username is also sent as email. Several methods
        // below repeat this.
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        // The password field carries m_sSessionToken as stored, not a hash. LogoutUser instead
        // hashes token plus session token.
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("newPassword", sNewPassword);

        // user_id is added only while m_bIsLoggedIn is true, as in most calls below.
        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "ChangePassword");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "ChangePassword", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Same credentials as ChangePassword, but it never adds the email field and stores nothing
    /// locally.
    /// </summary>
    public void ChangeUsername(string newUsername, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("newUsername", newUsername);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }
        form.AddField("method", "ChangeUsername");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "ChangeUsername", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Registers a notification device token under the current account, using the session-token
    /// credential pattern.
    /// </summary>
    public void AddNotificationDeviceToken(string sDeviceToken, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("deviceToken", sDeviceToken);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }
        form.AddField("method", "AddNotificationDeviceToken");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddNotificationDeviceToken", pReceiver, 20f, 3));
    }

    /*
  * Adds a notification message to a particular user's inbox
  */
    public void AddNotificationForUser(string notificationType, int userId, string notificationText, string notificationTextArgument, string targetId, string icon_url, string message, string message_argument,
        bool isLocalized, GameObject pReceiver) {
        // The form carries only the given fields and the method name. It has no username, password
        // or token.
        WWWForm form = new WWWForm();
        
        form.AddField("type_of", notificationType);
        form.AddField("user_id", userId);
        form.AddField("text", notificationText);
        form.AddField("text_argument", notificationTextArgument);
        form.AddField("target_id", targetId);
        form.AddField("icon_url", icon_url);
        form.AddField("message", message);
        form.AddField("message_argument", message_argument);

        // is_localized is sent only when true, so false adds no field at all.
        if(isLocalized) {
            form.AddField("is_localized", 1);
        }

        form.AddField("method", "AddNotificationForUser");
        
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddNotificationForUser", pReceiver, 20f, 3));
        
    }
    
    /// <summary>
    /// Builds one of three credential sets: a username login, a token login when the username is
    /// empty and both stored tokens are set, or neither.
    /// </summary>
    public void LoginUser(string sUserName, GameObject pReceiver, string sGroupLoginUsername=null, string clearPassword="", string overridePassword="") {
        WWWForm form = new WWWForm();

        // A non-empty username is stored and a new token is fetched with GetToken(true). The
        // password field is then GetMd5Hash(token + m_sPassword), or GetMd5Hash(token +
        // overridePassword) when the override is not empty.
        if(sUserName != string.Empty) {
            m_sUsername = sUserName;

            m_sClientSessionToken = GetToken(true);
            string hash = string.Empty;
            if(overridePassword == string.Empty)
                hash = GetMd5Hash(m_sClientSessionToken + m_sPassword);
            else
                hash = GetMd5Hash(m_sClientSessionToken + overridePassword);

            form.AddField("username", sUserName);
            form.AddField("password", hash);

            // groupUsername is added only when the caller passes one; the default of null skips
            // it.
            if(sGroupLoginUsername != null)
                form.AddField("groupUsername", sGroupLoginUsername);
        }
        else if(m_sClientSessionToken != string.Empty && m_sSessionToken != string.Empty) {
            // When we get a blank sUserName expect m_sClientSessionToken and m_sSesssionToken have been set previously
            string sHash = GetMd5Hash(m_sClientSessionToken + m_sSessionToken);

            // A token login identifies the user by m_nUserID and useToken=1 instead of a username.
            form.AddField("user_id", m_nUserID);
            form.AddField("password", sHash);
            form.AddField("useToken", 1);
        }

        // Reached in all three cases. When sUserName is empty and either token is empty, the form
        // has no username, user_id or password but is still sent. A forcedCompetitionId of -1
        // means no forcedCompId field.
        if(Competition.Instance.forcedCompetitionId != -1) {
            form.AddField("forcedCompId", Competition.Instance.forcedCompetitionId);
        }

        // When not empty, the clear password is sent as-is beside the hashed one.
        if(clearPassword != string.Empty) {
            form.AddField("clearPassword", clearPassword);
        }

        form.AddField("version", appVersion);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        form.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        form.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        // The token is added after the branches, so it holds whatever m_sClientSessionToken is
        // now. On a username login that is the new value from GetToken(true); otherwise it is the
        // earlier one.
        form.AddField("token", m_sClientSessionToken);
        form.AddField("method", "LoginUser");

        // A missing IgnoreHTTPS pref reads as 0, so the field is sent only when the pref is
        // explicitly 1.
        if(PlayerPrefs.GetInt("IgnoreHTTPS", 0) == 1) {
            form.AddField("ignoreHTTPS", 1);
        }

        m_bLoggingInOutInProgress = true;
        // With runInBackground true the Unity player keeps updating when the app loses focus, so
        // the login coroutine keeps running.
        Application.runInBackground = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LoginUser", pReceiver, 60f));
    }

    /// <summary>
    /// Hashes GetToken(false) + m_sSessionToken, the same combination as LoginUser's token branch,
    /// rather than sending the raw session token as the profile calls do.
    /// </summary>
    public void LogoutUser(GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHash = GetMd5Hash(sHashedToken + m_sSessionToken);

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHash);
        form.AddField("token", sHashedToken);
        form.AddField("method", "LogoutUser");

        // Raising this flag also makes LoginWithGoogle ignore calls while the logout is pending.
        m_bLoggingInOutInProgress = true;
        Application.runInBackground = true;

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LogoutUser", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Builds a one-line device summary and forwards the log in one of two ways. It goes as
    /// exception details when exceptionCondition holds a non-empty value, and otherwise as a crash
    /// report marked not encoded. No receiver is passed in either case.
    /// </summary>
    public void ReceiveLogcat(string log) {

        string s =
            "Device type: " + SystemInfo.deviceType.ToString() +
            " / name: " +    SystemInfo.deviceName +
            " / model: " + SystemInfo.deviceModel +
            " / operating system: " + SystemInfo.operatingSystem +
            " / Application.platform: " + Application.platform;

        if(exceptionCondition != null && exceptionCondition != string.Empty) {
            EmailExceptionDetails(exceptionCondition, s, exceptionStack, log, null);
        }
        else {
            EmailCrashReport(s, log, false, null);
        }

    }

    /// <summary>
    /// Opt-in: nothing is sent unless the sendExceptions pref exists and is non-zero.
    /// </summary>
    public void EmailExceptionDetails(string condition, string deviceInfo, string stackTrace, string encodedLogFile, GameObject pReceiver = null) {
        if(!PlayerPrefs.HasKey("sendExceptions") || PlayerPrefs.GetInt("sendExceptions") == 0) {
            return;
        }

        // The last query and response are appended to the stack trace after blank lines, so the
        // report shows the most recent server exchange.
        stackTrace = stackTrace + "\n\n" + lastQuery + "\n\n" + lastResponse;

        WWWForm form = new WWWForm();

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("device_info", deviceInfo);
        form.AddField("condition", condition);
        form.AddField("stack_trace", stackTrace);

        // The log is attached only when it is non-empty and a second pref, sendExceptionLogs,
        // exists and is non-zero. A missing key counts as off.
        if(encodedLogFile != string.Empty && PlayerPrefs.HasKey("sendExceptionLogs") && PlayerPrefs.GetInt("sendExceptionLogs") != 0) {
            form.AddField("output_log", encodedLogFile);
        }

        form.AddField("method", "EmailExceptionDetails");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailExceptionDetails", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Unlike EmailExceptionDetails, this checks no pref before sending.
    /// </summary>
    public void EmailCrashReport(string deviceInfo, string data, bool isEncoded, GameObject pReceiver = null) {

        WWWForm form = new WWWForm();

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("device_info", deviceInfo);
        form.AddField("output_data", data);
        // bool.ToString gives "True" or "False", so is_encoded is sent as text.
        form.AddField("is_encoded", isEncoded.ToString());

        form.AddField("method", "EmailCrashReport");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailCrashReport", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Sends a user question or feedback with the account credentials and device info. The email
    /// address is read through SocialManager.Instance.
    /// </summary>
    public void EmailUserQuestion(string question, string deviceInfo, string encodedLogFile, bool isFeedback, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("question", question);
        form.AddField("email_address", SocialManager.Instance.m_sEmail);
        form.AddField("device_info", deviceInfo);

        // feedback=1 is added only for feedback, so a question carries no flag.
        if(isFeedback) {
            form.AddField("feedback", 1);
        }

        // An empty log string adds no output_log field.
        if(encodedLogFile != string.Empty) {
            form.AddField("output_log", encodedLogFile);
        }

        form.AddField("method", "EmailUserQuestion");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "EmailUserQuestion", pReceiver, 20f, 3));
        	
    }

    /// <summary>
    /// Sends the screen bytes as a binary field named Data and passes null as the receiver.
    /// </summary>
    public void SendScreenData(byte[] aData) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddBinaryData("Data", aData);
        form.AddField("method", "SendScreenData");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendScreenData", null, 20f, 3));
    }

    /// <summary>
    /// Sends the mesh bytes as stl_data, using filename as the upload's file name and also as a
    /// separate text field. The timeout is 60f, like the login calls.
    /// </summary>
    public void UploadMeshForValidation(string filename, byte[] fileData, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("filename", filename);
        form.AddBinaryData("stl_data", fileData, filename);
        form.AddField("method", "UploadMeshForValidation");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "UploadMeshForValidation", pReceiver, 60f, 3));
    }

    /// <summary>
    /// Needs no credentials; the form holds only the method name.
    /// </summary>
    public void GetBuyOptions(GameObject pReceiver) {
        WWWForm form = new WWWForm();

        form.AddField("method", "GetBuyOptions");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetBuyOptions", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Updates display name and description through SetUserInfo, without an option field.
    /// </summary>
    public void SetUserInfo(string sDisplayName, string sDescription, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("DisplayName", sDisplayName);
        form.AddField("Description", sDescription);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetUserInfo", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Sends the curriculum number under the current account's credentials.
    /// </summary>
    public void SetUserCurriculum(int curriculum, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("curriculum", curriculum);

        form.AddField("method", "SetUserCurriculum");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetUserCurriculum", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Calls the server's SetUserInfo with option 3 and only a Description, but passes
    /// SetProfileSettings to PerformQuery as the query name. SetStudentInfo sends option 1,
    /// SetEmail and SetNonStudentInfo send option 2, and SetUserInfo sends no option.
    /// </summary>
    public void SetProfileSettings(string sDescription, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("option", 3);
        form.AddField("Description", sDescription);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetProfileSettings", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Uses option 2 with only Email and passes SetAccountSettings as the query name. Unlike most
    /// profile calls, it never copies the username into an email field.
    /// </summary>
    public void SetEmail(string sEmail, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("option", 2);
        form.AddField("Email", sEmail);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetAccountSettings", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Carries only the credentials and the method name.
    /// </summary>
    public void IncrementStlDownloads(GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        form.AddField("method", "IncrementStlDownloads");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "IncrementStlDownloads", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Asks for the description of design_id within competition cId.
    /// </summary>
    public void FetchCompetitionEntryDescription(int cId, string design_id, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("competition_id", cId);
        form.AddField("design_id", design_id);

        form.AddField("method", "FetchCompetitionEntryDescription");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "FetchCompetitionEntryDescription", pReceiver, 20f, 3));
    }
    /// <summary>
    /// id_to_replace is always sent, as an empty string by default. not_finalized=1 is added only
    /// when notFinalized is true.
    /// </summary>
    public void SubmitDesignToCompetition(int cId, string design_id, string submission_description, string age_group, bool notFinalized, GameObject pReceiver, string id_to_replace="") {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("competition_id", cId);
        form.AddField("design_id", design_id);
        form.AddField("description", submission_description);
        form.AddField("age_group", age_group);
        form.AddField("id_to_replace", id_to_replace);

        if(notFinalized) {
            form.AddField("not_finalized", 1);
        }

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SubmitDesignToCompetition");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SubmitDesignToCompetition", pReceiver, 20f, 3));
    }

    /// <summary>
    /// num_to_return passes the caller's count through unchanged.
    /// </summary>
    public void GetCompetitionEntries(int cId, int num, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("competition_id", cId);
        form.AddField("num_to_return", num);

        form.AddField("method", "GetCompetitionEntries");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetCompetitionEntries", pReceiver, 20f, 3));
    }
    /// <summary>
    /// Looks up the competition status of one design by its UID.
    /// </summary>
    public void GetDesignCompetitionStatus(string designUID, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("design_id", designUID);

        form.AddField("method", "GetDesignCompetitionStatus");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetDesignCompetitionStatus", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Uses option 1 together with the new password, DisplayName, CategoryUID, language and
    /// version.
    /// </summary>
    public void SetStudentInfo(string sNewPassword, string sFullName, int nCategoryID, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("newPassword", sNewPassword);
        form.AddField("option", 1);
        form.AddField("DisplayName", sFullName);
        form.AddField("CategoryUID", nCategoryID);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("version", appVersion);

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetStudentInfo", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Uses the same option value as SetEmail, adding the new password and schoolName.
    /// </summary>
    public void SetNonStudentInfo(string sNewPassword, string sEmail, string schoolName, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("newPassword", sNewPassword);
        form.AddField("option", 2);
        form.AddField("Email", sEmail);
        form.AddField("schoolName", schoolName);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetNonStudentInfo", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Carries only the credentials, email copy and user_id.
    /// </summary>
    public void UserHasLevelledUp(GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "UserHasLevelledUp");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "UserHasLevelledUp", pReceiver, 20f, 3));
    }

    /// <summary>
    /// user_id is always sent here, even when not logged in. A pointsValue of -1 omits the field:
    /// AwardPoints("x") sends none, while AwardPoints("x", null, false, 50) sends 50. silent=1 is
    /// added only when silent is true.
    /// </summary>
    public void AwardPoints(string completionName, GameObject pReceiver = null, bool silent=false, int pointsValue=-1) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("user_id", m_nUserID);
        if(pointsValue != -1) {
            form.AddField("pointsValue", pointsValue);
        }
        if(silent) {
            form.AddField("silent", 1);
        }
        form.AddField("completionName", completionName);

        form.AddField("method", "AwardPoints");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "AwardPoints", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Sends the token count with user_id always included, as AwardPoints does.
    /// </summary>
    public void AwardTokens(int tokens, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);
        form.AddField("user_id", m_nUserID);
        form.AddField("tokens", tokens);

        form.AddField("method", "AwardTokens");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "AwardTokens", pReceiver, 20f, 3));
    }

    /// <summary>
    /// Reports a finished tutorial by name.
    /// </summary>
    public void UserCompletedTutorial(string tutorialName, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("tutorialName", tutorialName);

        form.AddField("method", "UserCompletedTutorial");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "UserCompletedTutorial", pReceiver, 20f, 3));
    }
    /// <summary>
    /// The receiver is optional and defaults to null.
    /// </summary>
    public void UserCreatedFirstDesign(GameObject pReceiver = null) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        if(application != EnuApplication.Maker3D) {
            form.AddField("email", m_sUsername);
        }

        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        if(m_bIsLoggedIn) {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "UserCreatedFirstDesign");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "UserCreatedFirstDesign", pReceiver, 20f, 3));
    }

    /// <summary>
    /// user_id is sent unconditionally, and designUID is added after the method field.
    /// </summary>
    public void AddUserCompletionByName(string completionName, string designUID, GameObject pReceiver) {
        string sHashedToken = GetToken(false);
        string sHashedPassword = m_sSessionToken;

        WWWForm form = new WWWForm();

        form.AddField("username", m_sUsername);
        form.AddField("password", sHashedPassword);
        form.AddField("token", sHashedToken);

        form.AddField("user_id", m_nUserID);
        form.AddField("completionName", completionName);

        form.AddField("method", "AddUserCompletionByName");

        form.AddField("designUID", designUID);

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddUserCompletionByName", pReceiver, 20f, 3));
    }
}
