// Stand-in for UnityEngine.SceneManagement: no scene is built, but loading a scene by name
// raises sceneLoaded, as Unity does once the scene is in.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
