// Stand-in for UnityEngine.SceneManagement: one loaded scene (the entry scene the host builds)
// and the DontDestroyOnLoad scene.
using System;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene Main = new Scene("MainScene", 0);
        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1);

        readonly string mName;

        Scene(string name, int handle)
        {
            mName = name;
            buildIndex = handle;
        }

        public string name => mName;
        public int buildIndex { get; }
        public bool isLoaded => mName != null;
        public bool IsValid() => mName != null;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Scene.Main;

        /// <summary>No scene files or bundles exist here: as Unity does for a scene it cannot find, logs and returns null.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return null;
        }
    }
}
