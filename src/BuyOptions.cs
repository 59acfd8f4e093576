/*
 * Opens the shop popup, asks the social manager for the offers with this object as the reply
 * target, and fills its labels from the reply's titles. Close destroys the popup rather than
 * hiding it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shop popup: asks the server for the options on sale and lists them. Buying is not done
/// here; the popup only shows what is offered.
/// </summary>
public class BuyOptions : MonoBehaviour
{
    public static BuyOptions Instance;

    public UILabel[] optionLabels = new UILabel[0];
    public GameObject loadingIndicator;
    public List<string> options = new List<string>();

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        // Clears the static only if it still points at this popup.
        if (Instance == this) Instance = null;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        if (loadingIndicator != null) loadingIndicator.SetActive(true);
        SocialManager.Instance.GetBuyOptions(gameObject);
    }

    void HandleReplies(Dictionary<string, object> aData)
    {
        if (loadingIndicator != null) loadingIndicator.SetActive(false);
        options.Clear();
        // A nonzero result means success; an offer without a title still takes a slot, as an empty
        // label.
        if (Convert.ToInt32(aData["result"]) != 0 && aData.ContainsKey("options"))
        {
            foreach (Dictionary<string, object> option in (Dictionary<string, object>[])aData["options"])
            {
                options.Add(option.ContainsKey("title") ? option["title"].ToString() : string.Empty);
            }
        }
        for (int i = 0; i < optionLabels.Length; i++)
        {
            if (optionLabels[i] == null) continue;
            // Labels beyond the offer count are hidden; offers beyond the labels are not shown.
            optionLabels[i].gameObject.SetActive(i < options.Count);
            if (i < options.Count) optionLabels[i].text = options[i];
        }
    }

    public void Close()
    {
        Destroy(gameObject);
    }
}
