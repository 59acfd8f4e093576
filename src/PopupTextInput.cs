using UnityEngine;

/// <summary>
/// A popup with text inputs: proxy credentials, or a licence (class) code checked by the server.
/// </summary>
public class PopupTextInput : MonoBehaviour
{
    public UILabel titleLabel;
    public UIInput usernameInput;
    public UIInput passwordInput;
    public UIInput licenseInput;
    public GameObject licenseLoadingIndicator;
    public GameObject licenseErrorObject;
    public EnuTextInputPopupType inputType;

    public void Fill(EnuTextInputPopupType inputType, PopupType popupType)
    {
        this.inputType = inputType;
        if (usernameInput != null) usernameInput.value = PlayerPrefs.GetString("proxyUsername");
    }

    public void OnSubmitClicked()
    {
        if (inputType == EnuTextInputPopupType.SetProxyCredentials)
        {
            SocialManager.Instance.SetProxyInfo(true, PlayerPrefs.GetString("proxyHost"), PlayerPrefs.GetString("proxyPort"), usernameInput.value, passwordInput.value);
            Close();
        }
        else if (licenseInput != null && licenseInput.value.Trim() != string.Empty)
        {
            if (licenseLoadingIndicator != null) licenseLoadingIndicator.SetActive(true);
            SocialManager.Instance.VerifyCode(licenseInput.value.Trim(), HandleSocialEvents.Instance.gameObject);
        }
    }

    public void UpdateLicenceSection()
    {
        HideLicenceInputLoadingIndicator(true);
        Close();
    }

    public void HideLicenceInputLoadingIndicator(bool success)
    {
        if (licenseLoadingIndicator != null) licenseLoadingIndicator.SetActive(false);
        if (licenseErrorObject != null) licenseErrorObject.SetActive(!success);
    }

    public void Close()
    {
        if (PopupManager.Instance.currentTextPopup == this)
        {
            PopupManager.Instance.currentTextPopup = null;
        }
        Destroy(gameObject);
    }
}
