/*
 * Shows one info or yes/no popup and reports its answer. PopupManager fills it through Fill and
 * decides when it is visible. Answer tells the manager it closed, destroys it and sends the given
 * method to the target with SendMessage, passing the yes/no result only for yes/no popups.
 */
using UnityEngine;

/// <summary>
/// An info or yes/no popup. Its buttons close it and call the method it was given on the target:
/// with the answer for a yes/no popup, without an argument for an info popup.
/// </summary>
public class Popup : MonoBehaviour
{
    public UILabel titleLabel;
    public UILabel contentLabel;
    public UILabel yesLabel;
    public UILabel noLabel;
    public GameObject noButton;
    public GameObject closeButton;

    public string title;
    public GameObject target;
    public string method;
    public bool isYesNo;
    public bool dismissable = true;
    public int priority;

    public void Fill(string title, string content, string yesText, string noText, GameObject target, string method, PopupType popupType, int priority, bool isYesNo)
    {
        this.title = title;
        this.target = target;
        this.method = method;
        this.priority = priority;
        this.isYesNo = isYesNo;
        if (titleLabel != null) titleLabel.text = title;
        if (contentLabel != null) contentLabel.text = content;
        if (yesLabel != null) yesLabel.text = yesText;
        if (noLabel != null) noLabel.text = noText;
        if (noButton != null) noButton.SetActive(isYesNo);
    }

    public void OnYesClicked()
    {
        Answer(true);
    }

    public void OnNoClicked()
    {
        Answer(false);
    }

    public void OnCloseClicked()
    {
        // A non-dismissable popup ignores the close button and can only be answered with yes or
        // no.
        if (dismissable)
        {
            Answer(false);
        }
    }

    void OnDestroy()
    {
        // Covers popups destroyed without an answer; after Answer, this second call does nothing,
        // since the popup is neither waiting nor current.
        if (PopupManager.Instance != null) PopupManager.Instance.PopupClosed(this);
    }

    public void Answer(bool yes)
    {
        // The manager is told first so the next waiting popup is presented; Destroy takes effect
        // at frame end, so the message below still goes out.
        PopupManager.Instance.PopupClosed(this);
        Destroy(gameObject);
        if (target != null && !string.IsNullOrEmpty(method))
        {
            if (isYesNo)
            {
                target.SendMessage(method, yes, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                target.SendMessage(method, SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
