// Stand-in for the Unity engine's UnityEngine.UI InputField: the text is kept, the field never has focus, nothing drawn.
namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
    }
}
