// Stand-in for the Unity engine's UnityEngine.UI InputField: the text is kept, nothing drawn.
namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
