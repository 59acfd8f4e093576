// Stand-in for Smart Localization's NGUI label component: shows the text of localizedKey and follows language changes.
using UnityEngine;
using SmartLocalization;

public class SL_NGUILabel : MonoBehaviour
{
    public string localizedKey;

    void Start()
    {
        LanguageManager.Instance.OnChangeLanguage += OnChangeLanguage;
        OnChangeLanguage(LanguageManager.Instance);
    }

    void OnDestroy()
    {
        if (LanguageManager.HasInstance)
        {
            LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
        }
    }

    void OnChangeLanguage(LanguageManager languageManager)
    {
        UILabel label = GetComponent<UILabel>();
        if (label != null && !string.IsNullOrEmpty(localizedKey))
        {
            label.text = languageManager.GetTextValue(localizedKey);
        }
    }
}
