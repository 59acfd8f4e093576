using UnityEngine;

/// <summary>
/// Microphone level for recordings. No device here, so the loudness stays at what was set.
/// </summary>
public class MicInput : MonoBehaviour
{
    public float MicLoudness;
}
