// Stand-in for UnityEngine.SceneManagement: the active scene and the DontDestroyOnLoad scene. No scene
// files exist here: the host gives a scene's content (SetSceneContent: the entry scene "SceneEntry" holds
// what the host builds) and opens the first scene at start; LoadSceneAsync opens a scene whose content is
// known once a loaded AssetBundle holds it, on the next frame, in place of the active scene (its root
// objects are destroyed, as Unity's Single mode does).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene Untitled = new Scene(string.Empty, 0);
        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1);

        readonly string mName;

        internal Scene(string name, int handle)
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

        static readonly Dictionary<string, Action> sContents = new Dictionary<string, Action>();
        static Scene sActive = Scene.Untitled;
        static int sHandles;

        public static Scene GetActiveScene() => sActive;

        /// <summary>The host's: what the named scene holds, built when the scene opens.</summary>
        public static void SetSceneContent(string sceneName, Action build) => sContents[sceneName] = build;

        /// <summary>The host's: Unity opening the build's first scene at start, before the first frame.</summary>
        public static void OpenFirstScene(string sceneName) => Open(sceneName, false);

        /// <summary>As Unity does for a scene it cannot find (content unknown or no loaded bundle holds it), logs and returns null.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!sContents.ContainsKey(sceneName) || !AssetBundle.HoldsScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var operation = new SceneLoadOperation();
            EngineLoop.Post(() =>
            {
                Open(sceneName, true);
                operation.Finish();
            });
            return operation;
        }

        static void Open(string sceneName, bool replace)
        {
            if (replace)
                foreach (var root in SceneObjects.Roots())
                    if (root.scene.buildIndex != Scene.DontDestroyScene.buildIndex) SceneObjects.DestroyNow(root);
            sActive = new Scene(sceneName, ++sHandles);
            sContents[sceneName]();
            sceneLoaded?.Invoke(sActive, LoadSceneMode.Single);
        }

        internal static void Reset() => sActive = Scene.Untitled;

        sealed class SceneLoadOperation : AsyncOperation
        {
            internal void Finish() => SetDone();
        }
    }
}
