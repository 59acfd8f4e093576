/*
 * Fills a challenge cell and loads its picture: a thumbnail already held for the user's design or
 * the template is used at once, otherwise the challenge's top design thumbnail is fetched through
 * the social manager. A click hands the challenge to its browser, or to the challenge browser when
 * none is set.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// A challenge's cell in a browser or on the challenge screen: its title, the picture of its top
/// design, and a click that starts it.
/// </summary>
public class ChallengeBrowseObject : MonoBehaviour
{
    public UITexture designTex;
    public GameObject designLoading;
    public GameObject noDesignImageObject;
    public UILabel titleLabel;
    public GameObject completeObject;
    public int browserIndex;
    public Challenge challenge;
    public ChallengeListBrowser browser; // the browser whose list shows the cell; none on the challenge screen

    public void SetChallenge(Challenge newChallenge, int index)
    {
        challenge = newChallenge;
        browserIndex = index;
        if (titleLabel != null) titleLabel.text = challenge.title;
        if (completeObject != null) completeObject.SetActive(challenge.Status == "complete");
        noDesignImageObject.SetActive(false);
        designTex.mainTexture = null;
        // Coroutines can't start on an inactive object, so an inactive cell is left with no
        // picture.
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(LoadImage());
        }
    }

    IEnumerator LoadImage()
    {
        // The user's own design wins over the template when the user has one.
        DesignInfo design = DesignManager.Instance.GetDesign(challenge.UserDesignUID != string.Empty ? challenge.UserDesignUID : challenge.templateDesignUID);
        if (design != null && design.GetThumbnailSnapshot() != null)
        {
            designTex.mainTexture = design.GetThumbnailSnapshot();
            designLoading.SetActive(false);
            yield break;
        }
        string location = challenge.topDesignThumbUrl;
        // With no URL or no connection the placeholder shows instead.
        if (string.IsNullOrEmpty(location) || !SocialManager.Instance.m_bIsConnectedToInternet)
        {
            designLoading.SetActive(false);
            noDesignImageObject.SetActive(true);
            yield break;
        }
        designLoading.SetActive(true);
        yield return SocialManager.Instance.LoadTexturePerformQuery(location, string.Empty, 2, false, string.Empty);
        // The fetched texture is read from the shared dictionary by URL and then removed from it.
        Texture2D tex = SocialManager.Instance.m_dRequestedTextures.ContainsKey(location) ? SocialManager.Instance.m_dRequestedTextures[location] : null;
        SocialManager.Instance.m_dRequestedTextures.Remove(location);
        designLoading.SetActive(false);
        designTex.mainTexture = tex;
        // The placeholder also shows when the download gave nothing.
        noDesignImageObject.SetActive(tex == null);
    }

    void OnClick()
    {
        if (challenge != null)
        {
            (browser != null ? browser : ChallengeBrowser.Instance).SelectChallenge(challenge);
        }
    }
}
