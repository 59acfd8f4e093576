using UnityEngine;

/// <summary>
/// One suggested user in the @mention list under a comment input.
/// </summary>
public class AtUserButton : MonoBehaviour
{
    public UILabel label;
    public GameObject selected;

    public void SetUser(string name, int id, string url)
    {
        if (label != null) label.text = name;
        if (selected != null) selected.SetActive(false);
    }
}
