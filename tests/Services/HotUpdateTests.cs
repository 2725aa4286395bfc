using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using ObviTro.HotUpdate;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Services
{
    public class HotUpdateTests
    {
        static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "ObviTro.HotUpdate.dll");

        static string Sha(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

        // A data folder whose packaged manifest (StreamingAssets/HotUpdate) lists this solution's ObviTro.HotUpdate.dll.
        static string PatchedFolder(string sha256, string minClientVersion = "") => ProgramRun.NewFolder(assets =>
        {
            var folder = Path.Combine(assets, "StreamingAssets", "HotUpdate");
            Directory.CreateDirectory(folder);
            File.Copy(Dll, Path.Combine(folder, "ObviTro.HotUpdate.dll.bytes"));
            File.WriteAllText(Path.Combine(folder, "hotupdate-manifest.json"), new JObject
            {
                ["channel"] = "official", ["hotfixVersion"] = "1.0.1", ["minClientVersion"] = minClientVersion,
                ["files"] = new JArray(new JObject
                {
                    ["kind"] = "hotUpdateDll", ["name"] = "ObviTro.HotUpdate.dll.bytes", ["url"] = "ObviTro.HotUpdate.dll.bytes",
                    ["size"] = new FileInfo(Dll).Length, ["sha256"] = sha256
                })
            }.ToString());
        });

        static LaunchState RunToAccountCheckOrFailed(string folder, Action<ProgramRun> check)
        {
            try
            {
                using var run = ProgramRun.Start(folder, withServer: false);
                var launch = ProgramRun.App.GetModel<LaunchModel>();
                Assert.True(run.RunUntil(() => launch.CurrentState.Value == LaunchState.AccountCheck || launch.CurrentState.Value == LaunchState.Failed), run.Log);
                check(run);
                return launch.CurrentState.Value;
            }
            finally { Directory.Delete(folder, true); }
        }

        // In CodeHotUpdatePrepare the patch of the packaged manifest is copied, verified, made current in the
        // cache and its HotUpdate assembly loaded; its entry finds the game scene already running and leaves it.
        [Fact]
        public void CodeHotUpdateCachesAndLoadsAVerifiedPatch()
        {
            var folder = PatchedFolder(Sha(Dll));
            var state = RunToAccountCheckOrFailed(folder, run =>
            {
                var current = Path.Combine(folder, "persistent", "HotUpdate", "official", "current");
                Assert.True(Directory.Exists(current), run.Log);
                Assert.Equal(Sha(Dll), Sha(Path.Combine(current, "ObviTro.HotUpdate.dll.bytes")));
                Assert.Equal("1.0.1", (string)JObject.Parse(File.ReadAllText(Path.Combine(current, "hotupdate-manifest.json")))["hotfixVersion"]);
                Assert.Contains("[HotUpdate] Game scene is already active: SceneEntry", run.Log);
            });
            Assert.Equal(LaunchState.AccountCheck, state);
        }

        // A patch whose file does not match its checksum is dropped and the launch goes on; a manifest asking for a newer
        // client stops the launch, one asking for this client's version written with four parts does not.
        [Fact]
        public void CodeHotUpdateDropsABadPatchAndStopsAnOutdatedClient()
        {
            var folder = PatchedFolder(new string('0', 64));
            Assert.Equal(LaunchState.AccountCheck, RunToAccountCheckOrFailed(folder, run =>
                Assert.False(Directory.Exists(Path.Combine(folder, "persistent", "HotUpdate", "official", "current")))));

            Assert.Equal(LaunchState.Failed, RunToAccountCheckOrFailed(PatchedFolder(Sha(Dll), "9.0.0"), run =>
                Assert.Equal("Current client version is lower than hot update manifest requirement.",
                    ProgramRun.App.GetModel<LaunchModel>().ErrorMessage.Value)));
            Assert.Equal(LaunchState.AccountCheck, RunToAccountCheckOrFailed(PatchedFolder(new string('0', 64), Application.version + ".0"), _ => { }));
        }

        // The hot-update entry, started as the bootstrap starts it (before any game scene), loads the sceneentry
        // bundle and the SceneEntry scene through ResKit; the scene's GameEntry starts the program.
        [Fact]
        public void HotUpdateEntryLoadsTheGameSceneFromItsBundle()
        {
            var folder = ProgramRun.NewFolder();
            var log = new System.Text.StringBuilder();
            Application.LogCallback onLog = (text, _, type) => { lock (log) log.Append(type).Append(' ').AppendLine(text); };
            Application.logMessageReceivedThreaded += onLog;
            EngineLoop.AssetsRoot = Path.Combine(folder, "Assets");
            EngineLoop.ConfigureFolders(Path.Combine(folder, "persistent"));
            EngineLoop.Install();
            try
            {
                Assert.Null(Program.Start(typeof(GameEntry).Assembly, openEntryScene: false));
                HotUpdateEntry.Start();
                Assert.True(EngineLoop.RunFor(15, () => SceneManager.GetActiveScene().name == "SceneEntry"
                    && ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.AccountCheck), log.ToString());
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<GameEntry>());
            }
            finally
            {
                Application.logMessageReceivedThreaded -= onLog;
                Application.Quit();
                EngineLoop.Reset();
                GameApp.Interface.Deinit();
                AssetBundleSettings.AssetBundleConfigFile = null;
                Directory.Delete(folder, true);
            }
        }
    }
}
