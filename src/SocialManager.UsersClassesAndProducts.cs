/*
 * Builds form-encoded requests to the service at m_sServiceUrl for user activity, codes and
 * classes, follows, design photos and the image-maker work queue. Each method fills a WWWForm
 * whose "method" field names the server operation. It then starts PerformQuery as a coroutine with
 * that same name and a receiver GameObject, so the call returns at once and any result reaches the
 * receiver through PerformQuery. User-facing calls share session state: m_sUsername,
 * m_sSessionToken, m_nUserID, m_bIsLoggedIn and a fresh value from GetToken. Calls guarded by
 * isImageMaker send nothing in other builds, and the IEnumerator methods do nothing until the
 * caller starts or yields them.
 */
using dataModel;
using dataModel.Blockerleg;
using JsonFx.Json;
using QRCode;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public partial class SocialManager : MonoBehaviour
{
    /// <summary>
    /// Reports a watched video. Credentials are always sent, but user_id is added only when
    /// m_bIsLoggedIn is true, so a logged-out call still goes out, just without an id.
    /// </summary>
    public void UserPlayedVideo(string videoType, int videoID, int watchedSeconds, GameObject pReceiver)
    {
        // GetToken is called once per request, and the session token is sent unchanged as the
        // password field; GetOwnedDesigns is the one method here that derives the password from
        // both values instead.
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        // Under Maker3D the email field is left out; in every other application the same username
        // value is sent a second time as email.
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("method", "UserPlayedVideo");
        formRequest.AddField("videoType", videoType);
        formRequest.AddField("videoID", videoID);
        formRequest.AddField("watchedSeconds", watchedSeconds);

        // StartCoroutine returns immediately, so the caller gets no result here and has to wait
        // for PerformQuery to reach pReceiver.
        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UserPlayedVideo", pReceiver));
    }

    /// <summary>
    /// Tells the server a design is being edited; it follows the same credential pattern as
    /// UserPlayedVideo.
    /// </summary>
    public void UserEditingDesign(bool duplicated, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        // The bool is sent as an integer: true becomes 1 and false becomes 0.
        formRequest.AddField("duplicated", duplicated ? 1 : 0);
        formRequest.AddField("method", "UserEditingDesign");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UserEditingDesign", pReceiver));
    }

    /// <summary>
    /// Credentials are attached only when logged in, so the title can also be asked for
    /// anonymously. Unlike GetUserInfo, no email field is sent even outside Maker3D.
    /// </summary>
    public void GetUserLevelTitle(string languageCode, GameObject pReceiver)
    {
        WWWForm formRequest = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string sToken = GetToken();
            string sPassword = m_sSessionToken;

            formRequest.AddField("username", m_sUsername);
            formRequest.AddField("password", sPassword);
            formRequest.AddField("token", sToken);
            formRequest.AddField("user_id", m_nUserID);
        }
        formRequest.AddField("languageCode", languageCode);
        formRequest.AddField("method", "GetUserLevelTitle");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetUserLevelTitle", pReceiver));
    }

    /// <summary>
    /// nUserID is the user being looked up and goes in UserUID, while user_id carries m_nUserID,
    /// the caller, and only when logged in.
    /// </summary>
    public void GetUserInfo(int nUserID, GameObject pReceiver)
    {
        WWWForm formRequest = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string sToken = GetToken();
            string sPassword = m_sSessionToken;

            formRequest.AddField("username", m_sUsername);
            if (application != EnuApplication.Maker3D)
            {
                formRequest.AddField("email", m_sUsername);
            }
            formRequest.AddField("password", sPassword);
            formRequest.AddField("token", sToken);
            formRequest.AddField("user_id", m_nUserID);
        }
        formRequest.AddField("UserUID", nUserID.ToString());
        formRequest.AddField("method", "GetUserInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetUserInfo", pReceiver));
    }

    /// <summary>
    /// Looks up a user name in the context of an item. The user id and item type are sent as
    /// decimal strings, and sItemID is passed through exactly as given.
    /// </summary>
    public void GetUserName(int nUserID, string sItemID, int nItemType, GameObject pReceiver)
    {
        WWWForm formRequest = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string sToken = GetToken();
            string sPassword = m_sSessionToken;

            formRequest.AddField("username", m_sUsername);
            if (application != EnuApplication.Maker3D)
            {
                formRequest.AddField("email", m_sUsername);
            }
            formRequest.AddField("password", sPassword);
            formRequest.AddField("token", sToken);
            formRequest.AddField("user_id", m_nUserID);
        }
        formRequest.AddField("UserUID", nUserID.ToString());
        formRequest.AddField("ItemUID", sItemID);
        formRequest.AddField("ItemType", nItemType.ToString());
        formRequest.AddField("method", "GetUserName");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetUserName", pReceiver));
    }

    /// <summary>
    /// Only flags that are true are added, each with the text "True"; a false flag sends no field
    /// at all. With all six false, the request carries only credentials and the method name.
    /// </summary>
    public void SetExportFlags(
        bool bExportKeychain,
        bool bExportDoodler,
        bool bExportAvatar,
        bool bExportBlocker,
        bool bExportToyDesigner,
        bool bExportGears,
        GameObject pReceiver
    )
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }

        if (bExportKeychain) { formRequest.AddField("CanExportKeychain", "True"); }
        if (bExportDoodler) { formRequest.AddField("CanExportDoodler", "True"); }
        if (bExportAvatar) { formRequest.AddField("CanExportAvatar", "True"); }
        if (bExportBlocker) { formRequest.AddField("CanExportBlocker", "True"); }
        if (bExportToyDesigner) { formRequest.AddField("CanExportToyDesigner", "True"); }
        if (bExportGears) { formRequest.AddField("CanExportGears", "True"); }

        // The singular "SetExportFlag" is used both as the server method and as the query name
        // given to PerformQuery.
        formRequest.AddField("method", "SetExportFlag");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetExportFlag", pReceiver));
    }

    /// <summary>
    /// Sends a VerifyCode request with credentials but no Code field, and passes a null receiver,
    /// so no object is told of the outcome.
    /// </summary>
    public void ClearCodes()
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }

        formRequest.AddField("method", "VerifyCode");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "VerifyCode", null));
    }

    /// <summary>
    /// classId uses -1 to mean "not given". The default leaves the classId field out, and any other
    /// value, 0 included, is sent.
    /// </summary>
    public void VerifyCode(string sCode, GameObject pReceiver, int classId=-1)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("Code", sCode);
        if (classId != -1)
        {
            formRequest.AddField("classId", classId);
        }
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        // The device identifier is URL-escaped before it goes into the form, and the form then
        // encodes it as a field value.
        formRequest.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        formRequest.AddField("method", "VerifyCode");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "VerifyCode", pReceiver));
    }

    /// <summary>
    /// Unlike VerifyCode, a null sCode leaves the Code field out entirely; an empty string is still
    /// sent as an empty field.
    /// </summary>
    public void VerifyClassCode(string sCode, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        if (sCode != null) { formRequest.AddField("Code", sCode); }
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        formRequest.AddField("method", "VerifyClassCode");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "VerifyClassCode", pReceiver));
    }

    /// <summary>
    /// Attaches a teacher's email address to the current account, with the same credential pattern
    /// as the code-verification calls.
    /// </summary>
    public void AddTeacherEmail(string email, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("teacherEmail", email);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("method", "AddTeacherEmail");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AddTeacherEmail", pReceiver));
    }

    /// <summary>
    /// The category id is sent as CategoryUID; user_id is added only when logged in.
    /// </summary>
    public void SetCategory(int nCategoryID, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("CategoryUID", nCategoryID);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }

        formRequest.AddField("method", "SetCategory");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetCategory", pReceiver));
    }

    /// <summary>
    /// The field name here is language_code, while GetUserLevelTitle sends its language as
    /// languageCode.
    /// </summary>
    public void SetLanguage(string languageCode, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("language_code", languageCode);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }

        formRequest.AddField("method", "SetLanguage");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetLanguage", pReceiver));
    }

    /// <summary>
    /// Sends only the URL-escaped device identifier and no user credentials, so it can run before
    /// anyone logs in.
    /// </summary>
    public void CheckTeacherPin(GameObject pReceiver)
    {
        WWWForm formRequest = new WWWForm();
        formRequest.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));

        formRequest.AddField("method", "CheckTeacherPin");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "CheckTeacherPin", pReceiver));
    }

    /// <summary>
    /// Stores pin and setAt in teacherPIN and PlayerPrefs unless the cached timestamp is strictly
    /// later. Example: if the cached time is one hour after setAt, the method returns and nothing
    /// changes; equal times, or an incoming time that is later, overwrite the cache.
    /// </summary>
    public void UpdateTeacherPinIfNewer(string pin, string setAt)
    {
        string cachedTeacherPinSetAt = PlayerPrefs.GetString("TeacherPinSetAt");
        // PlayerPrefs.GetString returns an empty string for a missing key, so a device with no
        // cached PIN accepts the incoming one without any comparison.
        if (!string.IsNullOrEmpty(cachedTeacherPinSetAt))
        {
            try
            {
                // DateTime.Parse follows the current culture. An unparseable string throws
                // FormatException, and a null setAt throws ArgumentNullException; both are caught
                // below.
                DateTime incomingSetAt = DateTime.Parse(setAt);
                DateTime cachedSetAt = DateTime.Parse(cachedTeacherPinSetAt);
                if (cachedSetAt > incomingSetAt)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // A parse failure is logged and execution falls through, so the incoming PIN is
                // accepted as if it were newer.
                UnityEngine.Debug.LogError("Couldn't parse datetimes to compare. Exception " + ex.ToString() + ". Assuming newer.");
            }
        }
        teacherPIN = pin;
        // Both keys are written together; the next call compares its setAt against the
        // TeacherPinSetAt value stored here.
        PlayerPrefs.SetString("TeacherPin", pin);
        PlayerPrefs.SetString("TeacherPinSetAt", setAt);
    }

    /// <summary>
    /// Follows a user found by name. user_id is sent unconditionally here, whatever m_nUserID
    /// currently holds, instead of being guarded by m_bIsLoggedIn.
    /// </summary>
    public void SearchForUserAndFollow(string username, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;
        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("user_id", m_nUserID);
        formRequest.AddField("toFollowUsername", username);
        formRequest.AddField("method", "SearchForUserAndFollow");
        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SearchForUserAndFollow", pReceiver));
    }

    /// <summary>
    /// The target id travels as a decimal string in toFollowId, separate from user_id, which
    /// identifies the follower.
    /// </summary>
    public void FollowUser(int nUserID, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;
        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("user_id", m_nUserID);
        formRequest.AddField("toFollowId", nUserID.ToString());
        formRequest.AddField("method", "FollowUser");
        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "FollowUser", pReceiver));
    }

    /// <summary>
    /// Mirror of FollowUser, with the target id sent as a decimal string in toUnfollowId.
    /// </summary>
    public void UnfollowUser(int nUserID, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;
        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("user_id", m_nUserID);
        formRequest.AddField("toUnfollowId", nUserID.ToString());
        formRequest.AddField("method", "UnfollowUser");
        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UnfollowUser", pReceiver));
    }

    /// <summary>
    /// Runs as a coroutine. Because it yields on the started query, a caller that yields on
    /// PreviewDesign resumes only after PerformQuery has finished.
    /// </summary>
    public IEnumerator PreviewDesign(string sDesignID, GameObject pReceiver, bool force = false)
    {
        WWWForm formRequest = new WWWForm();

        // The image maker never sends user credentials, even when a user is logged in.
        if (m_bIsLoggedIn && !isImageMaker)
        {
            string sToken = GetToken();
            string sPassword = m_sSessionToken;

            formRequest.AddField("username", m_sUsername);
            if (application != EnuApplication.Maker3D)
            {
                formRequest.AddField("email", m_sUsername);
            }
            formRequest.AddField("password", sPassword);
            formRequest.AddField("token", sToken);
            formRequest.AddField("user_id", m_nUserID);
        }

        formRequest.AddField("DesignUID", sDesignID);

        // Force is sent whenever this is the image maker, and otherwise only when the caller
        // passes force as true.
        if (isImageMaker || force)
        {
            formRequest.AddField("Force", 1);
        }

        formRequest.AddField("GetDoodlerData", 1);
        formRequest.AddField("GetNewCharacterData", 1);
        // The image-maker branch reads ProductCreator.Instance.currentProduct for its message id
        // and dequeue count, so a current product has to be set before this runs.
        if (isImageMaker)
        {
            formRequest.AddField("ViewingPolicy", 4);
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("GeneratorType", productCreatorType.ToString());
            formRequest.AddField("MessageID", ProductCreator.Instance.currentProduct.messageID);
            formRequest.AddField("DequeueCount", ProductCreator.Instance.currentProduct.dequeueCount);
        }
        else
        {
            // For viewers, the m_eViewingPolicy enum is sent as its integer value.
            formRequest.AddField("ViewingPolicy", (int)m_eViewingPolicy);
        }
        formRequest.AddField("tData", 1);
        formRequest.AddField("method", "PreviewDesign");

        // Unlike most calls in this class, this one passes two extra arguments to PerformQuery.
        yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest,
            "PreviewDesign", pReceiver,
            60f, 3));
    }

    /// <summary>
    /// Image-maker-only calls like this one do nothing in other builds: no request is made, and
    /// pReceiver is never contacted.
    /// </summary>
    public void GetGeneratorData(GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("method", "GetGeneratorData");
            formRequest.AddField("device", SystemInfo.deviceName);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetGeneratorData", pReceiver));
        }
    }

    /// <summary>
    /// An iterator method. In a non-image-maker build it ends at its first step without yielding
    /// anything.
    /// </summary>
    public IEnumerator GetTestMeshId(int offset, int type, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("offset", offset);
            formRequest.AddField("method", "GetTestMeshId");
            formRequest.AddField("type", type);
            formRequest.AddField("userID", "162759");
            formRequest.AddField("date", "2016-01-01");
            yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetTestMeshId", pReceiver));
            // Logged only after the awaited query coroutine has finished.
            Debug.Log("GetTestMeshId completed");
        }
    }

    /// <summary>
    /// MaxAttempts is sent only while ProductCreator.attemptFailures is set; otherwise the field is
    /// absent.
    /// </summary>
    public void GetDesignsToRender(GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("method", "GetDesignsToRender");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            if (ProductCreator.attemptFailures)
            {
                formRequest.AddField("MaxAttempts", 4);
            }
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetDesignsToRender", pReceiver));
        }
    }

    /// <summary>
    /// The default empty requestType is still sent, as an empty RequestType field.
    /// </summary>
    public void GetDesignsToExport(GameObject pReceiver, string requestType="")
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            if (ProductCreator.attemptFailures)
            {
                formRequest.AddField("MaxAttempts", 4);
            }
            formRequest.AddField("method", "GetDesignsToExport");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("RequestType", requestType);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetDesignsToExport", pReceiver));
        }
    }

    /// <summary>
    /// offset and sinceDate are passed through unchanged; sinceDate is sent as the caller's string,
    /// not as a parsed date.
    /// </summary>
    public void GetDesignsToTest(GameObject pReceiver, int offset, string sinceDate)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("method", "GetDesignsToTest");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("offset", offset);
            formRequest.AddField("sinceDate", sinceDate);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetDesignsToTest", pReceiver));
        }
    }

    /// <summary>
    /// Uses the same MaxAttempts rule and device/version fields as GetDesignsToRender.
    /// </summary>
    public void GetDesignsToBabylonify(GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            if (ProductCreator.attemptFailures)
            {
                formRequest.AddField("MaxAttempts", 4);
            }
            formRequest.AddField("method", "GetDesignsToBabylonify");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetDesignsToBabylonify", pReceiver));
        }
    }

    /// <summary>
    /// limit is fixed at 1, so each call asks for at most one mesh.
    /// </summary>
    public void GetMeshesToImport(GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("limit", 1);
            formRequest.AddField("method", "GetMeshesToImport");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetMeshesToImport", pReceiver));
        }
    }

    /// <summary>
    /// Also fixed at limit 1, and MaxAttempts is added only when attemptFailures is set.
    /// </summary>
    public void GetDesignsToSlice(GameObject pReceiver)
    {

        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("limit", 1);
            if (ProductCreator.attemptFailures)
            {
                formRequest.AddField("MaxAttempts", 4);
            }

            formRequest.AddField("method", "GetDesignsToSlice");
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetDesignsToSlice", pReceiver));
        }
    }

    /// <summary>
    /// Reports one queue message as handled. success is sent as the text "True" or "False", from
    /// bool.ToString.
    /// </summary>
    public void SetMeshProcessed(
        string sMessageID, string sPopReceipt, int dequeueCount, bool success, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("MessageID", sMessageID);
            formRequest.AddField("PopReceipt", sPopReceipt);
            formRequest.AddField("DequeueCount", dequeueCount);
            formRequest.AddField("success", success.ToString());
            formRequest.AddField("method", "SetMeshProcessed");
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetMeshProcessed",
                pReceiver));
        }
    }

    /// <summary>
    /// Uploads the Babylon data for a design, along with the message id, pop receipt and dequeue
    /// count used for the queue.
    /// </summary>
    public void SetDesignBabylon(string sDesignUID, byte[] aData, byte[] albedoData, byte[] reflectivityData, string sMessageID,
        string sPopReceipt, int dequeueCount, DateTime modificationDate, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("MessageID", sMessageID);
            formRequest.AddField("DequeueCount", dequeueCount);
            formRequest.AddField("PopReceipt", sPopReceipt);
            // modificationDate is converted to UTC before formatting with TIMESTAMP_FORMAT; a
            // DateTime of Unspecified kind is treated as local time by ToUniversalTime.
            formRequest.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
            formRequest.AddField("device", SystemInfo.deviceName);
            // Textures are sent only when both arrays are non-null. If only one is present,
            // neither is attached and HasTextures is omitted.
            if (albedoData != null && reflectivityData != null)
            {
                formRequest.AddField("HasTextures", "t");
                // File names come from the design id: for design "d1" the parts are named "d1_a"
                // and "d1_r", and the main data below is named "d1".
                formRequest.AddBinaryData("albedo", albedoData, sDesignUID + "_a");
                formRequest.AddBinaryData("reflectivity", reflectivityData, sDesignUID + "_r");
            }
            formRequest.AddBinaryData("data", aData, sDesignUID);
            formRequest.AddField("method", "SetDesignBabylon");
            // Passes float.MaxValue as an extra argument, as the other large binary uploads here
            // do.
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetDesignBabylon",
                pReceiver, float.MaxValue));
        }
    }

    /// <summary>
    /// Sends with a null receiver, so the caller gets no callback; the call only records the high
    /// dequeue count.
    /// </summary>
    public void LogHighGenerateCount(string sQueueName, string sMessageID, string sDesignID, int dequeueCount)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("QueueName", sQueueName);
            formRequest.AddField("MessageID", sMessageID);
            formRequest.AddField("DesignUID", sDesignID);
            formRequest.AddField("DequeueCount", dequeueCount);
            formRequest.AddField("method", "LogHighGenerateCount");
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "LogHighGenerateCount", null));
        }
    }

    /// <summary>
    /// An iterator that yields on the upload, so a caller yielding on it resumes after the query.
    /// IsZip is sent as "True" or "False".
    /// </summary>
    public IEnumerator SendExportedDesign(string sRequestID, byte[] aData, bool bZipped, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("RequestUID", sRequestID);
            formRequest.AddField("IsZip", bZipped.ToString());
            formRequest.AddBinaryData("STLData", aData, sRequestID);
            formRequest.AddField("method", "SendExportedDesign");

            yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SendExportedDesign", pReceiver, float.MaxValue));
        }
    }

    /// <summary>
    /// The STL bytes are named after sMessageID rather than a design id; DesignUpdatedAt is
    /// converted to UTC as in SetDesignBabylon.
    /// </summary>
    public IEnumerator SetDesignSTL(string sMessageID, string sPopReceipt, int dequeueCount, DateTime modificationDate, byte[] aData,
        bool bZipped, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("MessageID", sMessageID);
            formRequest.AddField("PopReceipt", sPopReceipt);
            formRequest.AddField("DequeueCount", dequeueCount);
            formRequest.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
            formRequest.AddField("IsZip", bZipped.ToString());
            formRequest.AddBinaryData("STLData", aData, sMessageID);
            formRequest.AddField("method", "SetDesignSTL");

            yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetDesignSTL", pReceiver, float.MaxValue));
        }
    }

    /// <summary>
    /// Uploads the sliced data as a binary part named after sRequestID, with the same extra
    /// float.MaxValue argument as other large uploads.
    /// </summary>
    public void SendSlicedDesign(string sRequestID, byte[] aData, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("RequestID", sRequestID);
            formRequest.AddBinaryData("Data", aData, sRequestID);
            formRequest.AddField("method", "SendSlicedDesign");
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SendSlicedDesign", pReceiver, float.MaxValue));
        }
    }

    /// <summary>
    /// Uploads the rendered images for a design, together with the queue bookkeeping fields.
    /// </summary>
    public void SetDesignImage(string sMessageID, string sPopReceipt, int dequeueCount, string sDesignUID, DateTime modificationDate,
        byte[] aData, byte[] aThumbnailData, byte[] aPVRData, byte[] aPVRThumbnailData, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("device", SystemInfo.deviceName);
            formRequest.AddField("version", appVersion);
            formRequest.AddField("MessageID", sMessageID);
            formRequest.AddField("PopReceipt", sPopReceipt);
            formRequest.AddField("DequeueCount", dequeueCount);
            formRequest.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
            // The PNG snapshot is always attached. The thumbnail and the two PVR parts are each
            // added only when non-null, and all of them share sDesignUID as the file name.
            formRequest.AddBinaryData("SnapshotData", aData, sDesignUID, "image/png");
            if (aThumbnailData != null)
            {
                formRequest.AddBinaryData("ThumbnailData", aThumbnailData, sDesignUID, "image/png");
            }
            if (aPVRData != null)
            {
                formRequest.AddBinaryData("PVRTexture", aPVRData, sDesignUID, "application/octet-stream");
            }
            if (aPVRThumbnailData != null)
            {
                formRequest.AddBinaryData("PVRThumbnail", aPVRThumbnailData, sDesignUID, "application/octet-stream");
            }
            formRequest.AddField("method", "SetDesignImage");
            // Passes 300f as an extra argument, a different value from the float.MaxValue used by
            // the other binary uploads.
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetDesignImage", pReceiver, 300f));
        }
    }

    /// <summary>
    /// Attaches the movie bytes as video/mp4 under the design id. Unlike the other uploads, no
    /// extra argument is passed to PerformQuery.
    /// </summary>
    public void SetDesignMovie(string sRequestID, string sDesignID, byte[] aData, GameObject pReceiver)
    {
        if (isImageMaker)
        {
            WWWForm formRequest = new WWWForm();
            formRequest.AddField("RequestUID", sRequestID);
            formRequest.AddField("DesignUID", sDesignID);
            formRequest.AddBinaryData("Data", aData, sDesignID, "video/mp4");
            formRequest.AddField("method", "SetDesignMovie");
            StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SetDesignMovie", pReceiver));
        }
    }

    /// <summary>
    /// Adds a photo to a design. Credentials are always sent, and user_id only when logged in.
    /// </summary>
    public void AddDesignPhoto(string sDesignID, byte[] aData, byte[] aThumbnailData, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("DesignUID", sDesignID);
        formRequest.AddField("method", "AddDesignPhoto");

        // The photo is always attached as PNG, and the thumbnail only when non-null; both use the
        // design id as the file name.
        formRequest.AddBinaryData("PhotoData", aData, sDesignID, "image/png");
        if (aThumbnailData != null)
        {
            formRequest.AddBinaryData("ThumbnailData", aThumbnailData, sDesignID, "image/png");
        }

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AddDesignPhoto", pReceiver));
    }

    /// <summary>
    /// The photo to remove is picked by DesignPhotoUID within the DesignUID design.
    /// </summary>
    public void RemoveDesignPhoto(string sDesignID, int nDesignPhotoID, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("DesignUID", sDesignID);
        formRequest.AddField("DesignPhotoUID", nDesignPhotoID);

        formRequest.AddField("method", "RemoveDesignPhoto");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "RemoveDesignPhoto", pReceiver));
    }

    /// <summary>
    /// Credentials are attached only when logged in. Limit and PhotosToSkip are passed through
    /// unchanged, so the caller decides how skipped photos are listed in the string.
    /// </summary>
    public void GetMoreDesignPhotos(string sDesignID, int nLimit, string sPhotosToSkip, GameObject pReceiver)
    {
        WWWForm formRequest = new WWWForm();

        if (m_bIsLoggedIn)
        {
            string sToken = GetToken();
            string sPassword = m_sSessionToken;

            formRequest.AddField("username", m_sUsername);
            if (application != EnuApplication.Maker3D)
            {
                formRequest.AddField("email", m_sUsername);
            }
            formRequest.AddField("password", sPassword);
            formRequest.AddField("token", sToken);
            formRequest.AddField("user_id", m_nUserID);
        }

        formRequest.AddField("DesignUID", sDesignID);
        formRequest.AddField("Limit", nLimit);
        formRequest.AddField("PhotosToSkip", sPhotosToSkip);

        formRequest.AddField("method", "GetMoreDesignPhotos");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetMoreDesignPhotos", pReceiver));
    }

    /// <summary>
    /// No user_id field is sent here, regardless of m_bIsLoggedIn.
    /// </summary>
    public void AcceptDesignPhoto(string sDesignID, int nDesignPhotoID, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("DesignUID", sDesignID);
        formRequest.AddField("DesignPhotoUID", nDesignPhotoID);

        formRequest.AddField("method", "AcceptDesignPhoto");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AcceptDesignPhoto", pReceiver));
    }

    /// <summary>
    /// Sends credentials without user_id or email. curriculum is sent as an integer field alongside
    /// the free-text real name.
    /// </summary>
    public void SubmitRealNameAndCurriculum(string realName, int curriculum, GameObject pReceiver)
    {
        string sToken = GetToken();
        string sPassword = m_sSessionToken;

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("realName", realName);
        formRequest.AddField("curriculum", curriculum);

        formRequest.AddField("method", "SubmitRealNameAndCurriculum");

        StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "SubmitRealNameAndCurriculum", pReceiver));
    }

    /// <summary>
    /// An iterator guarded by isCurrentlyGettingOwnedDesigns, so only one request of this kind is
    /// in flight at a time.
    /// </summary>
    public IEnumerator GetOwnedDesigns(GameObject pReceiver)
    {
        // A call made while another is still running stops at once; its pReceiver gets nothing
        // from this call.
        if (isCurrentlyGettingOwnedDesigns)
        {
            Debug.Log("Ignored GetOwnedDesigns as already in progress");
            yield break;
        }

        isCurrentlyGettingOwnedDesigns = true;

        string sToken = GetToken();
        // The password here is GetMd5Hash applied to the token followed by the session token, not
        // the raw session token the other methods send. Swapping the order of the two values would
        // produce a different value.
        string sPassword = GetMd5Hash(sToken + m_sSessionToken );

        WWWForm formRequest = new WWWForm();
        formRequest.AddField("username", m_sUsername);
        if (application != EnuApplication.Maker3D)
        {
            formRequest.AddField("email", m_sUsername);
        }
        formRequest.AddField("password", sPassword);
        formRequest.AddField("token", sToken);
        formRequest.AddField("tData", 1);
        formRequest.AddField("version", appVersion);
        if (m_bIsLoggedIn) { formRequest.AddField("user_id", m_nUserID); }
        formRequest.AddField("method", "GetOwnedDesigns");

        // Waits for the query coroutine to finish before the guard flag below is cleared.
        yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetOwnedDesigns", pReceiver));

        // The flag is cleared only here. If this coroutine is stopped before the query completes,
        // the flag stays true and later calls are ignored.
        isCurrentlyGettingOwnedDesigns = false;
    }

}
