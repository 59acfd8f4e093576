/*
 * Builds a popup of flag buttons for switching the interface language, one per configured language
 * except the one already loaded, and shows the chosen flag. Every array is indexed by
 * LoginManager.Instance.visibleIdx, so each login layout has its own grid, button template and
 * selected-flag sprite.
 */
using System;
using UnityEngine;
using SmartLocalization;
using SmartLocalization.Settings;

[Serializable]
public class Language {
	public string languageCode;
	public string spriteName;
}

public class LanguageSelector : MonoBehaviour {
	public Language[] languages;
	public UISprite[] selectedFlagSprite;
	public UIGrid[] languageButtonGrid;
	public GameObject[] languageButton;

	public void PopupLanguages() {
        // The same call toggles: an empty grid is filled, and a filled one is cleared.
        if (languageButtonGrid[LoginManager.Instance.visibleIdx].transform.childCount == 0) {
            for (int i = 0; i < languages.Length; i++) {
                if (languages[i].languageCode == LanguageManager.Instance.CurrentlyLoadedCulture.languageCode) {
                    continue;
                }

                GameObject newButton = Instantiate(languageButton[LoginManager.Instance.visibleIdx], languageButtonGrid[LoginManager.Instance.visibleIdx].transform);
                newButton.GetComponent<UISprite>().spriteName = languages[i].spriteName;
                newButton.name = languages[i].languageCode;

                EventDelegate del = new EventDelegate(this, "LanguageFlagPicked");
                // Each button's click delegate carries its Language as the argument passed to
                // LanguageFlagPicked.
                del.parameters[0] = new EventDelegate.Parameter(languages[i]);
                newButton.GetComponent<UIButton>().onClick.Add(del);
            }
            languageButtonGrid[LoginManager.Instance.visibleIdx].Reposition();
        } else {
            CloseFlags();
        }
	}

	public void LanguageFlagPicked(Language language) {
		// Picking the current language only updates the flag and closes the popup. A real change
		// is also sent to SocialManager when the user is logged in.
		if(language.languageCode != LanguageManager.Instance.CurrentlyLoadedCulture.languageCode) {
			LanguageManager.Instance.ChangeLanguage(language.languageCode);

            if (SocialManager.IsLoggedIn) {
                SocialManager.Instance.SetLanguage(language.languageCode, HandleSocialEvents.Instance.gameObject);
            }
        }

		selectedFlagSprite[LoginManager.Instance.visibleIdx].spriteName = language.spriteName;
		CloseFlags();

	}

	public void CloseFlags() {
		// Destroys children from last to first. Unity's Destroy is deferred to the end of the
		// frame, so childCount stays unchanged until then.
		for (int i = languageButtonGrid[LoginManager.Instance.visibleIdx].transform.childCount - 1; i >= 0; i--) {
            Destroy(languageButtonGrid[LoginManager.Instance.visibleIdx].GetChild(i).gameObject);
        }
	}

	public void SetCurrentLanguage(string languageCode) {
		foreach (Language lan in languages)
		{
			// An unknown code leaves the flag sprite unchanged.
			if(lan.languageCode == languageCode) {
				selectedFlagSprite[LoginManager.Instance.visibleIdx].spriteName = lan.spriteName;
				break;
			}
		}
	}

}
