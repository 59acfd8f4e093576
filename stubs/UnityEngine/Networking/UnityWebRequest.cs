// Stand-in for the Unity engine's UnityEngine.Networking namespace (the app imports it; its requests go through WWW).
namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public string url;
    }
}
