/*
 * Handles each finished server reply in HandleReply. It first looks up the pending reply by id and
 * uses the passed-in method, receiver and client data only when no entry matches. Replies for
 * non-login methods are dropped while logged out. It then makes sure the data dictionary has a
 * "result", applies side effects for particular methods to account state, shows any point award,
 * and forwards the dictionary to the receiver's HandleReplies through SendMessage. A result of -1
 * for the current user logs the user out after forwarding, and the matching entry is then removed
 * from _repliesPending. SpeechKey and SpeechBubble pick a random localized line for a category,
 * fill in its placeholders, and pop it up with a scale tween.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;
using SmartLocalization;
using ArabicSupport;


public partial class SocialManager : MonoBehaviour
{
    public static string TIMESTAMP_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
    public static float FLOAT_PRECISION = 10000f;
    public static float FLOAT_BETTER_PRECISION = 1000000f;

    /// <summary>
    /// Exact names match, and four names match by prefix, so any method name that only starts with
    /// one of those prefixes also passes. sMethod must not be null: the equality checks fail
    /// quietly, but the first StartsWith call then throws NullReferenceException.
    /// </summary>
    public bool IsValidLoginMethod(string sMethod) {
        return sMethod == "LoginUser" ||
            sMethod == "LogoutUser" || 
            sMethod == "CreateAccountWithUsername" ||
            sMethod == "LoginWithQR" ||
            sMethod == "LoginWithWeChat" ||
            sMethod == "LoginWithSchoology" ||
            sMethod == "LoginWithSchoologyAppAuth" ||
            sMethod == "LoginWithClever" ||
            sMethod == "LoginWithGoogleFirebase" ||
            sMethod == "LoginWithGoogleAppAuth" ||
            sMethod == "LoginWithGoogle" ||
            sMethod.StartsWith("SchoologyAuthPreLogin") ||
            sMethod.StartsWith("GoogleAuthPreLogin") ||
            sMethod.StartsWith("CleverPreLogin") ||
            sMethod.StartsWith("SendForgetPasswordLink") || 
            sMethod == "GetInitialHeroMeshUids" ||
            sMethod == "GetRandomUsername" ||
            sMethod == "SetUserCurriculum";
    }

    /// <summary>
    /// The f-prefixed arguments are read only when no pending reply matches linkedReplyId. In that
    /// case aData starts as null and a default dictionary is built below.
    /// </summary>
    private void HandleReply(string linkedReplyId, string fMethod = "", GameObject fReceiver = null, string fClientData = "") {
        LanguageManager languageMgr = LanguageManager.Instance;


        ReplyToProcess reply = GetReplyById(linkedReplyId);
        GameObject receiver = reply == null ? fReceiver : reply.pReceiver;
        string sMethod = reply == null ? fMethod : reply.sMethod;
        string clientData = reply == null ? fClientData : reply.clientData;
        Dictionary<string, object> aData = reply == null ? null : reply.aData;


        // Outside image-maker mode, a logged-out client only handles login methods and
        // CheckTeacherPin. This return comes before the cleanup at the end, so the pending entry
        // stays in _repliesPending.
        if (!IsValidLoginMethod(sMethod) && !m_bIsLoggedIn && !isImageMaker && sMethod != "CheckTeacherPin") {
            Debug.Log("Ignore " + sMethod + " due to logout");
            return;
        }

        // Joins the method name with the raw result value, for example "AddMesh" and 1 give
        // "AddMesh1". It falls back to "null" or "no result" as the suffix.
        lastResponse = sMethod + (aData == null ? "null" : (aData.ContainsKey("result") ? aData["result"] : "no result"));

        if (aData == null) {
            aData = new Dictionary<string, object>();
            aData.Add("result", 0);
            aData.Add("request_type", sMethod);
        }

        // Later code casts aData["result"] directly, so a missing key would throw
        // KeyNotFoundException; inserting 0 here prevents that.
        if (!aData.ContainsKey("result")) {
            aData.Add("result", 0);
            Debug.LogError("This shouldn't even happen - result added in PrepareReply");
        }

        // Only the presence of the connectionError key matters; its value is never read.
        if (aData.ContainsKey("connectionError")) {
            SetOfflineState();
        }

        // An empty string is still added, because only null is skipped. Dictionary.Add throws if
        // the reply data already holds a clientData key.
        if (clientData != null) {
            aData.Add("clientData", clientData);
        }


        bool bAttemptAutoLogin = false;
        // A result of -1 is the token error (see the logout branch below). If there is no id, or
        // the id matches the current user, the reply goes through with result reset to 0 and
        // logout is flagged. An id for another user drops the reply with no forwarding and no
        // pending-list cleanup. The id value must be a string for the cast.
        if ((int)aData["result"] == -1) {
            if (aData.ContainsKey("id") == false || (string)aData["id"] == m_nUserID.ToString()) {
                bAttemptAutoLogin = true;
                aData["result"] = 0; // don't worry about it - they'll still get logged out
            } else {
                Debug.Log("Ignore token error if it relates to old user (e.g. from retry of slow response)");
                return;
            }
        }

        // When both msg and msgKey are present, the localized msgKey text wins, and the raw msg is
        // used only without a LanguageManager. If msgKey is absent, sMsg stays empty even when msg
        // is set.
        string sMsg = string.Empty;
        if (aData.ContainsKey("msg")) {
            if (languageMgr && aData.ContainsKey("msgKey")) {
                sMsg = languageMgr.GetTextValue((string)aData["msgKey"]);
            }
            else if (aData.ContainsKey("msgKey")) {
                sMsg = (string)aData["msg"];
            }
        }

        // Login methods need no handling of their own here; they go straight on to the points and
        // forwarding steps.
        if (IsValidLoginMethod(sMethod)) {
        }
        else if (sMethod == "ChangePassword" || sMethod == "SetAccountSettings") {
            // A non-zero result counts as success in every branch of this chain.
            if ((int)aData["result"] != 0) {
                // set password safely
                if (sMethod == "SetAccountSettings") {
                    if (UserSettings.Instance.emailInput != null) {
                        m_sEmail = UserSettings.Instance.emailInput.value;
                    }

                    DesignManager.Instance.HideLoadingIndicator();
                } else {
                    PasswordUpdated(m_sPasswordClear);
                }
            }
        }
        else if (sMethod == "ChangeUsername") {
            if ((int)aData["result"] != 0) {
                UsernameUpdated((string)aData["username"]);
            }
        }
        else if (sMethod == "GetMissingMeshes" || sMethod == "GetDesignData" || sMethod == "GetMeshData") {
            // The original receiver travels inside the data under "receiver", and the message goes
            // to the HandleSocialEvents object instead.
            aData.Add("receiver", receiver);
            receiver = HandleSocialEvents.Instance.gameObject;
        }
        else if (sMethod == "AddMesh") {
            // Clears the waiting flag whatever the result is.
            if (isImageMaker && ProductCreator.waitingOnAddMesh) {
                ProductCreator.waitingOnAddMesh = false;
            }

        } else if (sMethod == "SetExportFlag") {
            if ((int)aData["result"] != 0) {
                // The first four keys must exist once CanExportKeychain does, or the casts throw.
                // The toy-designer and gears flags fall back to false when their keys are missing.
                // Only the string "t" means true.
                if (aData.ContainsKey("CanExportKeychain")) {
                    m_bCanExportKeychain = (string)aData["CanExportKeychain"] == "t";
                    m_bCanExportDoodler = (string)aData["CanExportDoodler"] == "t";
                    m_bCanExportAvatar = (string)aData["CanExportAvatar"] == "t";
                    m_bCanExportBlocker = (string)aData["CanExportBlocker"] == "t";
                    m_bCanExportToyDesigner = aData.ContainsKey("CanExportToyDesigner") && (string)aData["CanExportToyDesigner"] == "t";
                    m_bCanExportGears = aData.ContainsKey("CanExportGears") && (string)aData["CanExportGears"] == "t";
                }
            } else {

                // The body is the server message, or a generic error when there is none, followed
                // by a contact line. English text is used when no LanguageManager exists.
                if (languageMgr) {
                    PopupManager.Instance.ShowInfoPopup(languageMgr.GetTextValue("PopupTitle56"), (sMsg != string.Empty ? sMsg : languageMgr.GetTextValue("PopupContent11")) + "\n" + languageMgr.GetTextValue("PopupContent44"), languageMgr.GetTextValue("ButtonOk"));
                } else {
                    PopupManager.Instance.ShowInfoPopup("Buy Export Addon Error", (sMsg != string.Empty ? sMsg : "Unknown error has occurred.") + "\nPlease contact our support team.", "OK");
                }
            }
        } else if (sMethod == "GetShouldCensor") {
            if ((int)aData["result"] != 0) {
                // The censor value must be a bool. It is stored in PlayerPrefs as 1 or 0 so it
                // survives a restart.
                m_bShouldCensorGirlCharacter = (bool)aData["censor"];
                PlayerPrefs.SetInt("ShouldCensor", m_bShouldCensorGirlCharacter ? 1 : 0);

            }
        }

        // get points and token awards

        if (aData.ContainsKey("new_points_info")) {
            // points_added, current_points and tokens come as ints, while level_end,
            // points_required and level come as numeric strings. int.Parse throws FormatException
            // on anything else. pts_required is level_end minus points_required, so "500" and
            // "300" give 200.
            Dictionary<string, object> new_points_info = (Dictionary<string, object>)aData["new_points_info"];
            int pts_added = (int)new_points_info["points_added"];
            int current_pts = (int)new_points_info["current_points"];
            int pts_required = int.Parse((string)new_points_info["level_end"]) - int.Parse((string)new_points_info["points_required"]);
            int totalRequired = int.Parse((string)new_points_info["level_end"]);
            int currentLevel = int.Parse((string)new_points_info["level"]);
            string lvlTitle = (string)new_points_info["title"];
            int tokens = 0;
            if (new_points_info.ContainsKey("tokens")) {
                tokens = (int)new_points_info["tokens"];
            }
                
            // Counts as a challenge win only when the reply carries challengeReward and the shape
            // editor is enabled.
            bool bChallengeWin = aData.ContainsKey("challengeReward") && ShapeManager.Instance.isEditorEnabled;

            UserSettings.Instance.AwardPoints(pts_added, current_pts, pts_required, totalRequired, currentLevel, lvlTitle, tokens, bChallengeWin); //Show new points animation
        }


        // A destroyed receiver tests false through Unity's bool conversion, and an inactive one
        // gets no message.
        if (receiver && receiver.activeInHierarchy) {
            receiver.SendMessage("HandleReplies", aData);
        }


        // Runs after forwarding, so the receiver sees the reply, already rewritten to result 0,
        // before OnLoggedOut. It is skipped for LogoutUser itself and when nobody is logged in.
        // The popup only appears while online.
        if (!isImageMaker && bAttemptAutoLogin && sMethod != "LogoutUser" && IsLoggedIn)
        //Log out if the token is invalid and the user is still logged in
        {
            AnalyticsManager.Instance.LogEvent("User:LogOutDueToToken", -1.0f);

            m_bLoggingInOutInProgress = true;
            OnLoggedOut();

            if (m_bIsConnectedToInternet) {
                //Popup message for token issue.
                LoginManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitle79"), LanguageManager.Instance.GetTextValue("PopupContent73"));
            }

        } else if (isImageMaker && bAttemptAutoLogin) {
            Debug.Log("token outdated for method " + sMethod);
        }


        // Scans from the end and removes only the first entry with this id.
        for (int i = _repliesPending.Count - 1; i >= 0; i--) {
            if (_repliesPending[i].id == linkedReplyId) {
                _repliesPending.RemoveAt(i);
                break;
            }
        }
    }
}



/// <summary>
/// Serializable so that categories and their key lists can be filled in the inspector.
/// </summary>
[System.Serializable]
public class SpeechKey
{
    public string category;
    public string[] keys;
}


public class SpeechBubble : MonoBehaviour
{

    public GameObject speechBubbleObject;
    public UILabel speechLabel;

    public SpeechKey[] speechKeys;

    /// <summary>
    /// Linear search that returns the first entry whose category matches, or null.
    /// </summary>
    private SpeechKey GetSpeechKeyByCategory(string category)
    {
        foreach (SpeechKey speechKey in speechKeys)
        {
            if (speechKey.category == category)
            {
                return speechKey;
            }
        }

        return null;
    }

    /// <summary>
    /// An unknown category produces an empty string, which hides the bubble.
    /// </summary>
    public void SaySomething(string category, string stringArg = "") 
    {
        string speechString = string.Empty;
        SpeechKey speechKey = GetSpeechKeyByCategory(category);

        if (speechKey != null) {
            // Random.Range with ints excludes the upper bound, so any index from 0 to Length-1 can
            // be chosen. The keys array must not be empty.
            string key = speechKey.keys[UnityEngine.Random.Range(0, speechKey.keys.Length)];
            Debug.Log(LanguageManager.Instance.GetTextValue(key));

            // Returning here leaves the label and the bubble exactly as they were.
            if(string.IsNullOrEmpty(LanguageManager.Instance.GetTextValue(key))) {
                Debug.LogError("Localization doesn't contain \"" + key + "\"");
                return;
            }

            // <arg> is always replaced by the username. After that only one of <tok>, <cost> or
            // <string> is filled in, checked in that order.
            speechString = LanguageManager.Instance.GetTextValue(key).Replace("<arg>", SocialManager.Instance.m_sUsername);

            if(speechString.Contains("<tok>")) {
                speechString = speechString.Replace("<tok>", ShapeExplorer.Instance.displayCard.dataModelMesh.cost.ToString());
            } else if(speechString.Contains("<cost>")) {
                speechString = speechString.Replace("<cost>", DesignManager.Instance.selectedDesign.cost.ToString());
            } else if(speechString.Contains("<string>")) {
                speechString = speechString.Replace("<string>", stringArg);
            }
            // Persian text is reshaped by ArabicFixer after all substitutions, so the inserted
            // values are reshaped as well.
            if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR") {
                speechString = ArabicFixer.Fix(speechString, false, false);
            }
        }

        speechLabel.text = speechString;
        // Scaling is reset to zero first, so each new line grows from nothing to full size over
        // 0.75 s with the easeOutBack overshoot.
        speechBubbleObject.transform.localScale = Vector3.zero;
        if (speechString != string.Empty) {
            speechBubbleObject.SetActive(true);
            iTween.ScaleTo(speechBubbleObject, iTween.Hash("scale", Vector3.one, "time", 0.75f, "easetype", "easeOutBack"));
        } else {
            speechBubbleObject.SetActive(false);
        }
    }

    public void Hide() {
        speechBubbleObject.SetActive(false);
    }
}
