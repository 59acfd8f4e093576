using UnityEngine;

/// <summary>
/// The "level up" banner shown when the user reaches a new level, until it is closed.
/// </summary>
public class LevelUpStinger : MonoBehaviour
{
    public static LevelUpStinger Instance;

    public GameObject root;
    public UILabel levelLabel;
    public UILabel titleLabel;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        Close(true);
    }

    public bool IsVisible
    {
        get { return root != null && root.activeSelf; }
    }

    public void Show(int level, string title)
    {
        if (levelLabel != null) levelLabel.text = level.ToString();
        if (titleLabel != null) titleLabel.text = title;
        if (root != null) root.SetActive(true);
    }

    public void Close(bool instant)
    {
        if (root != null) root.SetActive(false);
    }
}
