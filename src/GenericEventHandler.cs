using UnityEngine;

/// <summary>
/// Holds the slide panel that is showing now, so only one is out at a time.
/// </summary>
public class GenericEventHandler : MonoBehaviour
{
    public static GenericEventHandler Instance;

    [System.NonSerialized] public PanelSlider visiblePanel;

    void Awake()
    {
        Instance = this;
    }
}
