/*
 * Starts the hot-update flow. If the game scene is already active, it stops there. Otherwise it
 * initialises ResKit, installs the resource config read from the chosen root, and queues the
 * scene's AssetBundle on a shared loader, then asks Unity to load the scene by name once that
 * bundle loads. Problems with the config throw exceptions, while bundle or scene failures are only
 * logged.
 */
namespace ObviTro.HotUpdate
{
    using System;
    using System.IO;
    using QFramework;
    using UnityEngine;
    using IOPath = System.IO.Path;
    using SceneManager = UnityEngine.SceneManagement.SceneManager;

    /// <summary>
    /// 热更新程序集入口。
    ///
    /// 当前版本的热更流程：
    /// 1. 本类初始化 ResKit、加载当前的 ResDatas；
    /// 2. 用 ResKit 按当前资源配置加载 SceneEntry，不做任何旧资源清理。
    /// </summary>
    public static class HotUpdateEntry
    {
        private const string GameSceneName = "SceneEntry";
        private const string GameSceneBundleName = "sceneentry";

        /// <summary>
        /// Allocated on the first call that gets past the active-scene check, then reused by later
        /// calls; nothing here recycles it.
        /// </summary>
        private static ResLoader sGameSceneLoader;

        public static void Start()
        {
            Debug.Log("[HotUpdate] Hot update entry started.");

            // Returning here skips ResKit.Init and config loading entirely, so calling Start again
            // once the scene is active only logs.
            if (string.Equals(SceneManager.GetActiveScene().name, GameSceneName, StringComparison.Ordinal))
            {
                Debug.Log("[HotUpdate] Game scene is already active: " + GameSceneName);
                return;
            }

            ResKit.Init();

            // The flag picks where the config is read from: true uses the StreamingAssets copy,
            // false the persistent data directory.
            var resourceRoot = AssetBundleSettings.LoadAssetResFromStreamingAssetsPath
                ? Application.streamingAssetsPath
                : Application.persistentDataPath;
            // Installed before the bundle is queued below, so the load runs against this config.
            AssetBundleSettings.AssetBundleConfigFile = LoadCurrentResourceConfig(resourceRoot);

            if (sGameSceneLoader == null)
            {
                sGameSceneLoader = ResLoader.Allocate();
            }

            Debug.Log("[HotUpdate] Loading game scene from AssetBundle. bundle=" + GameSceneBundleName + ", scene=" + GameSceneName);

            // Shared by both callbacks: the per-bundle callback writes it and the completion
            // callback reads it, so the scene load only starts after a successful bundle load.
            var sceneBundleLoaded = false;
            var searchKeys = ResSearchKeys.Allocate(GameSceneBundleName, null, typeof(AssetBundle));
            sGameSceneLoader.Add2Load(searchKeys, (success, resource) =>
            {
                sceneBundleLoaded = success && resource != null;
                if (!sceneBundleLoaded)
                {
                    Debug.LogError("[HotUpdate] Failed to load game scene AssetBundle: " + GameSceneBundleName);
                }
            }, true);
            searchKeys.Recycle2Cache();

            sGameSceneLoader.LoadAsync(() =>
            {
                if (!sceneBundleLoaded)
                {
                    return;
                }

                var loadOperation = SceneManager.LoadSceneAsync(GameSceneName);
                // A null operation means Unity could not start loading a scene by this name.
                if (loadOperation == null)
                {
                    Debug.LogError("[HotUpdate] Unity did not create a scene load operation for " + GameSceneName + ". Verify that the scene exists in AssetBundle " + GameSceneBundleName + ".");
                    return;
                }

                Debug.Log("[HotUpdate] Game scene load operation started: " + GameSceneName);
                loadOperation.completed += _ =>
                {
                    Debug.Log("[HotUpdate] Game scene loaded from AssetBundle: " + GameSceneName);
                };
            });
        }

        internal static ResDatas LoadCurrentResourceConfig(string resourceRoot)
        {
            // For example, a root R gives R/AssetBundles/<platform name>/<ResDatas.FileName>.
            var configPath = IOPath.Combine(
                resourceRoot,
                "AssetBundles",
                AssetBundlePathHelper.GetPlatformName(),
                ResDatas.FileName);
            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("[HotUpdate] Current resource config is missing.", configPath);
            }

            var resourceConfig = new ResDatas();
            resourceConfig.LoadFromFile(configPath);
            // A config that exists but has no asset data groups is rejected, so an empty file
            // throws instead of being installed.
            if (resourceConfig.AllAssetDataGroups.Count == 0)
            {
                throw new InvalidDataException("[HotUpdate] Current resource config is empty: " + configPath);
            }

            Debug.Log("[HotUpdate] Using only current resource config: " + configPath);
            return resourceConfig;
        }
    }
}
