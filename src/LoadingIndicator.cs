/*
 * Turns the spinner each frame at a rate that does not depend on frame rate, resizes the child
 * sprite named "Background (Overlay)" and destroys itself on request.
 */
using UnityEngine;

/// <summary>
/// A full-screen overlay with a turning spinner, shown while something loads.
/// </summary>
public class LoadingIndicator : MonoBehaviour
{
    public Transform spinner;
    public float degreesPerSecond = 360f;

    void Update()
    {
        if (spinner != null)
        {
            // At 360 degrees per second the spinner makes one full turn each second.
            spinner.Rotate(0f, 0f, -degreesPerSecond * Time.deltaTime);
        }
    }

    public void SetSize(Vector3 size)
    {
        Transform background = transform.Find("Background (Overlay)");
        UISprite sprite = background != null ? background.GetComponent<UISprite>() : null;
        if (sprite != null)
        {
            // Sizes are cut to whole pixels, so 100.7 becomes 100.
            sprite.width = (int)size.x;
            sprite.height = (int)size.y;
        }
    }

    public void DeleteMe()
    {
        Destroy(gameObject);
    }
}
