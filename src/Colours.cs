using UnityEngine;

/// <summary>
/// The app's named UI colours.
/// </summary>
public class Colours : MonoBehaviour
{
    public static Colours Instance;

    public Color turquoise = new Color(0f, 173f / 255f, 168f / 255f);

    void Awake()
    {
        Instance = this;
    }
}
