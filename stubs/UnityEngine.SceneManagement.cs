// Stand-in for Unity's scene manager (UnityEngine.SceneManagement): a scene is a name, and loading
// one destroys every root object not kept across scenes.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// The host builds the new scene's objects after this returns.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var root in PlayerLoop.Roots().Where(g => !g.keptAcrossScenes)) Object.Destroy(root);
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
