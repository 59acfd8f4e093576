using UnityEngine;

/// <summary>
/// The two colours of the 3D scene's gradient background.
/// </summary>
public class GradientBackground : MonoBehaviour
{
    public Color gradientTop = Color.white;
    public Color gradientBottom = Color.white;
}
