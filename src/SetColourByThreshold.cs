/*
 * Paints a UI widget or a material with one of two colours, depending on whether the brightness of
 * a source renderer or widget colour is above a threshold.
 */
using UnityEngine;

public class SetColourByThreshold : MonoBehaviour
{
    public Renderer source;
    public UIWidget sourceWidget;

    public UIWidget target;
    public Material targetMat;

    public float threshold = 0.5f;

    public Color colorAbove = Color.black;
    public Color colorBelow = Color.white;

    public void SetSource(Renderer newSource)
    {
        if (newSource == null) return;

        source = newSource;
        SetFromSource();
    }

	public void SetFromSource()
    {
        float avg = 0;
        if (source != null)
        {
            // Brightness is the plain mean of red, green and blue, with alpha ignored; e.g. (0.9,
            // 0.6, 0.3) gives 0.6, which beats the default 0.5 so colorAbove is used, while a
            // value exactly equal to the threshold picks colorBelow.
            avg = (source.material.color.r + source.material.color.g + source.material.color.b) / 3.0f;
        }
        else
        {
            // sourceWidget is read only when source is unset, so one of the two has to be
            // assigned.
            avg = (sourceWidget.color.r + sourceWidget.color.g + sourceWidget.color.b) / 3.0f;
        }
        if (avg > threshold)
        {
            // A set target widget takes priority; targetMat is painted only when target is absent.
            if(target)
                target.color = colorAbove;
            else
                targetMat.color = colorAbove;
        }
        else if (target)
            target.color = colorBelow;
        else
            targetMat.color = colorBelow;
    }
}
