using UnityEngine;

/// <summary>
/// The gallery strip of another app flavour (DesignManager.uniflowGallery); its cover requests
/// are told apart by the "Uniflow" name of their receiver.
/// </summary>
public class UniflowGallery : MonoBehaviour
{
}
