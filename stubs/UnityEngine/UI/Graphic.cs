// Stand-in for the Unity engine's UnityEngine.UI namespace (the app imports it and uses NGUI instead).
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }
}
