/*
 * Keeps a queue of in-app notifications and shows them one at a time on a single panel. While
 * polling is switched on and the user is logged in and online, Update counts down and asks
 * SocialManager for the user's notifications every pollInterval seconds, passing this gameObject.
 * HandleReplies turns each entry of a successful GetUserNotifications reply into a queued
 * notification through AddInAppNotification. ShowNext moves the head of waitingNotifications into
 * currentlyDisplayedInAppNotification. A click acts on the notification's type or target, and
 * CloseNotification then reports the close and advances the queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ReplyData;

/// <summary>
/// In-app notifications: polls the server for the user's notifications while logged in, shows them
/// one at a time, and opens what a clicked one points at.
/// </summary>
public class NotificationsManager : MonoBehaviour
{
    public class InAppNotification
    {
        public int id;
        public string type = string.Empty;
        public string message = string.Empty;
        public string target_uid;
        public int targetId;
        public bool isChatbot;
        public string location = string.Empty;
    }

    public static NotificationsManager Instance;

    public GameObject notificationPanel;
    public UILabel notificationLabel;
    public UILabel chatbotResponseLabel;
    public float pollInterval = 60f;
    /// <summary>
    /// Countdown to the next poll, refilled with pollInterval when it reaches zero; it stops moving
    /// while polling is off or the user is offline or logged out.
    /// </summary>
    public float secondsBeforeNextPoll;
    public bool readyToFillResponse;
    public bool cameThroughNotification;
    public bool lastNotificationClickedWasChatbot;
    public string lastNotificationTypeClicked = string.Empty;
    /// <summary>
    /// Set when a chatbot notification is queued, not when it is clicked, so it holds the message
    /// of the most recently added chatbot notification.
    /// </summary>
    public string lastChatbotResponse = string.Empty;
    public DateTime lastSetPasswordNotification = DateTime.MinValue;
    public InAppNotification currentlyDisplayedInAppNotification;
    public List<InAppNotification> waitingNotifications = new List<InAppNotification>();
    /// <summary>
    /// Set only by SwitchPollingStatus; it starts false, so nothing is polled until that is called
    /// with true.
    /// </summary>
    bool _polling;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (notificationPanel != null) notificationPanel.SetActive(false);
    }

    void Update()
    {
        if (!_polling || !SocialManager.IsLoggedIn || !SocialManager.IsConnectedToInternet)
        {
            return;
        }
        secondsBeforeNextPoll -= Time.deltaTime;
        if (secondsBeforeNextPoll <= 0)
        {
            secondsBeforeNextPoll = pollInterval;
            SocialManager.Instance.GetUserNotifications(gameObject);
        }
    }

    public void RegisterForNotifications()
    {
    }

    public void SwitchPollingStatus(bool on, bool pollNow = false)
    {
        _polling = on;
        if (pollNow)
        {
            // Zero makes the next Update that passes its checks poll at once instead of waiting
            // out the countdown.
            secondsBeforeNextPoll = 0;
        }
    }

    void HandleReplies(Dictionary<string, object> aData)
    {
        // Other request types, a zero result or a reply without a notifications entry are ignored;
        // the entry must be an array of dictionaries for the cast below to work.
        if ((string)aData["request_type"] != "GetUserNotifications" || Convert.ToInt32(aData["result"]) == 0 || !aData.ContainsKey("notifications"))
        {
            return;
        }
        foreach (Dictionary<string, object> n in (Dictionary<string, object>[])aData["notifications"])
        {
            // int.TryParse leaves targetId at 0 when target_id is not a number.
            int targetId;
            int.TryParse(Text(n, "target_id"), out targetId);
            AddInAppNotification(Convert.ToInt32(n["id"]), Text(n, "type_of"), Text(n, "text"), Text(n, "message"), Text(n, "icon_url"), Text(n, "target_id"),
                Text(n, "text_argument"), Text(n, "text"), Text(n, "message_argument"), targetId, Text(n, "type_of") == "chatbot", string.Empty);
        }
    }

    public void AddInAppNotification(int id, string type, string title, string message, string pictureUrl = "", string targetUid = "", string targetTitle = "", string senderName = "",
        string extra = "", int targetId = 0, bool isChatbot = false, string location = "")
    {
        // && binds tighter than ||, so a notification is dropped only when its id is above zero
        // and matches the shown one or a waiting one; ids of 0 or below are always queued, e.g.
        // two notifications with id 0 both show.
        if (currentlyDisplayedInAppNotification != null && currentlyDisplayedInAppNotification.id == id && id > 0 || waitingNotifications.Exists(w => w.id == id && id > 0))
        {
            return;
        }
        // An empty targetUid is stored as null, which is what OnNotificationClicked tests before
        // looking up a design.
        InAppNotification n = new InAppNotification { id = id, type = type, message = message, target_uid = string.IsNullOrEmpty(targetUid) ? null : targetUid,
            targetId = targetId, isChatbot = isChatbot, location = location };
        if (isChatbot)
        {
            lastChatbotResponse = message;
        }
        waitingNotifications.Add(n);
        if (currentlyDisplayedInAppNotification == null)
        {
            ShowNext();
        }
    }

    void ShowNext()
    {
        // Cleared first so that, with an empty queue, the slot stays null and the next
        // AddInAppNotification shows its notification straight away.
        currentlyDisplayedInAppNotification = null;
        if (waitingNotifications.Count == 0)
        {
            if (notificationPanel != null) notificationPanel.SetActive(false);
            return;
        }
        currentlyDisplayedInAppNotification = waitingNotifications[0];
        waitingNotifications.RemoveAt(0);
        if (notificationLabel != null) notificationLabel.text = currentlyDisplayedInAppNotification.message;
        if (notificationPanel != null) notificationPanel.SetActive(true);
        // Only server notifications with a positive id are reported as shown, and only while
        // online.
        if (currentlyDisplayedInAppNotification.id > 0 && SocialManager.IsConnectedToInternet)
        {
            SocialManager.Instance.NotificationShownToUser(currentlyDisplayedInAppNotification.id);
        }
    }

    public void OnNotificationClicked()
    {
        InAppNotification n = currentlyDisplayedInAppNotification;
        if (n == null)
        {
            return;
        }
        // The click state is recorded before any branch, so it is kept even for the file-ready
        // types that return early without closing the notification.
        lastNotificationTypeClicked = n.type;
        lastNotificationClickedWasChatbot = n.isChatbot;
        readyToFillResponse = n.isChatbot;
        cameThroughNotification = true;
        if (n.type == "design_stl_ready" || n.type == "design_zip_ready")
        {
            StartCoroutine(MakerAssets.Instance.ShowFileInput(n.type == "design_stl_ready" ? FileInputType.Stl : FileInputType.Zip));
            return;
        }
        // With the shape editor open the click only leaves the editor; the target design and
        // chatbot response are not handled, and readyToFillResponse stays true.
        if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled)
        {
            DesignManager.Instance.LeaveEditor(true);
        }
        else if (n.target_uid != null && DesignManager.Instance.GetDesign(n.target_uid) != null)
        {
            OpenTargetDesign(DesignManager.Instance.GetDesign(n.target_uid));
        }
        else if (n.isChatbot)
        {
            FillChatbotResponse();
        }
        CloseNotification();
    }

    public void OpenTargetDesign(DesignInfo design)
    {
        DesignManager.Instance.ShowSelectedGalleryItemAtStart(design);
    }

    public void FillChatbotResponse()
    {
        readyToFillResponse = false;
        if (chatbotResponseLabel != null) chatbotResponseLabel.text = lastChatbotResponse;
    }

    public void CloseNotification()
    {
        // As in ShowNext, the close is reported only for positive ids while online; ShowNext then
        // shows the next waiting notification or hides the panel.
        if (currentlyDisplayedInAppNotification != null && currentlyDisplayedInAppNotification.id > 0 && SocialManager.IsConnectedToInternet)
        {
            SocialManager.Instance.CloseInAppNotification(currentlyDisplayedInAppNotification.id);
        }
        ShowNext();
    }

    public void ClearInAppNotifications()
    {
        // ShowNext drops the current notification as well and hides the panel, without reporting a
        // close to the server.
        waitingNotifications.Clear();
        ShowNext();
    }
}
