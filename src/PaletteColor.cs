/*
 * Holds three material values on an object: metallic, smoothness and normal strength.
 */
using UnityEngine;

public class PaletteColor : MonoBehaviour
{
    public float metallic;
    public float smoothness;
    public float normalStrength;
}
