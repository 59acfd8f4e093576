using UnityEngine;

/// <summary>
/// One suggested user in the @mention list under a comment input.
/// </summary>
public class AtUserButton : MonoBehaviour
{
    public UILabel label;
    public GameObject selected;
    public UITexture picture;
    public string userName = string.Empty;
    public int userId;
    public string pictureUrl = string.Empty;

    public void SetUser(string name, int id, string url)
    {
        userName = name;
        userId = id;
        pictureUrl = url;
        if (label != null) label.text = name;
        if (selected != null) selected.SetActive(false);
    }
}
