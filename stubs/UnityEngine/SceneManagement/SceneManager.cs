// Stand-in for the Unity engine's SceneManager: the start builds the one scene; loading it again reports it loaded.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded { get { return true; } }
        public bool IsValid() { return name != null; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "Maker3DStart", buildIndex = 0 };
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return active; }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (sceneName != active.name) Debug.LogWarning("Scene " + sceneName + " is not in the build; " + active.name + " stays loaded.");
            sceneLoaded?.Invoke(active, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { return LoadSceneAsync(Name(sceneBuildIndex), mode); }

        static string Name(int index) { return index == active.buildIndex ? active.name : "#" + index; }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(Name(sceneBuildIndex), mode); }
    }
}
