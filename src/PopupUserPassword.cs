/*
 * Runs a password form that checks its inputs locally before sending a new password to the server.
 * OnEnable clears the three inputs and shows the current-password field only in CHANGE mode.
 * OnSubmitClicked validates the inputs, then either shows a localized error or sets UserSettings'
 * waiting flag and starts the request. HidePasswordInputLoadingIndicator is the later call that
 * ends the wait on screen. DestroyPopup is a coroutine that deactivates the popup one frame after
 * it starts.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// The add or change password popup of the settings page. The server's reply goes to
/// HandleSocialEvents, which hides the loading indicator here.
/// </summary>
public class PopupUserPassword : MonoBehaviour
{
    /// <summary>
    /// Because this enum is nested, popupType below uses it and not the global PopupType.
    /// </summary>
    public enum PopupType
    {
        NEW,
        CHANGE
    }

    public PopupType popupType;
    public UIInput currentPasswordInput;
    public UIInput newPasswordInput;
    public UIInput confirmPasswordInput;
    public UILabel errorLabel;
    public GameObject loadingIndicator;

    void OnEnable()
    {
        // Clearing on every enable means a reopened popup never shows text from the last attempt.
        UIInput[] inputs = { currentPasswordInput, newPasswordInput, confirmPasswordInput };
        foreach (UIInput input in inputs)
        {
            if (input != null) input.value = string.Empty;
        }
        // In NEW mode this field is hidden, and OnSubmitClicked skips the current-password check
        // as well.
        if (currentPasswordInput != null) currentPasswordInput.gameObject.SetActive(popupType == PopupType.CHANGE);
        if (errorLabel != null) errorLabel.gameObject.SetActive(false);
    }

    public void OnSubmitClicked()
    {
        string error = null;
        // The current password is checked first, so a wrong one reports only that error and the
        // match check is not reached.
        if (popupType == PopupType.CHANGE && currentPasswordInput != null && !SocialManager.Instance.ComparePassword(currentPasswordInput.value))
        {
            error = "PopupContentWrongPassword";
        }
        else if (newPasswordInput.value == string.Empty || (confirmPasswordInput != null && confirmPasswordInput.value != newPasswordInput.value))
        {
            // An empty new password also lands here; with no confirm input, only emptiness is
            // checked.
            error = "PopupContentPasswordsDontMatch";
        }
        if (errorLabel != null)
        {
            errorLabel.gameObject.SetActive(error != null);
            // error holds a localization key, and it is turned into display text only here.
            if (error != null) errorLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue(error);
        }
        if (error != null)
        {
            // Invalid input stops here, so no request is sent and the loading indicator stays off.
            return;
        }
        if (loadingIndicator != null) loadingIndicator.SetActive(true);
        UserSettings.Instance.isWaitingForServerResponse = true;
        // The reply goes to HandleSocialEvents' object, not to this popup.
        SocialManager.Instance.ChangePassword(newPasswordInput.value, HandleSocialEvents.Instance.gameObject);
    }

    public void HidePasswordInputLoadingIndicator(bool success)
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
        // On failure only the label's visibility changes; its text stays as last set.
        if (!success && errorLabel != null)
        {
            errorLabel.gameObject.SetActive(true);
        }
    }

    public IEnumerator DestroyPopup()
    {
        // Deactivation waits one frame after the coroutine starts, and the object is only set
        // inactive.
        yield return null;
        gameObject.SetActive(false);
    }
}
