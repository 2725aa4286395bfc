/*
 * Unity component that boots the game and drives per-frame work for the GameApp architecture.
 * Awake sets up logging, TLS and background cleanup, initializes ResKit, then the architecture,
 * then the systems that need it. After that it may start Steam, and finally sends
 * StartLaunchCommand. Update ticks the process lifetime, AI orchestrator, pet presentation and
 * Steam systems and handles the F4, F5, F6 and F9 debug keys. Quit and destroy shut down the mini
 * game, text chat and Steam, with ProcessExitDiagnostic stages marking each step.
 */
using UnityEngine;
using QFramework;
using System;
using System.Collections.Generic;
using System.Net;
using Sirenix.Serialization;
using ObviTro.HotUpdate.Bootstrap;

namespace QFramework.Example
{
    public class GameEntry : ViewController
    {
        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        /// <summary>
        /// Marked for Odin serialization, since plain Unity serialization cannot store a
        /// Dictionary.
        /// </summary>
        [OdinSerialize] private Dictionary<string, GameObject> mAccessories = new Dictionary<string, GameObject>();

        /// <summary>
        /// Order matters: every GetSystem call below needs GameApp.InitArchitecture to have run
        /// first. When Steam fails to start and is required, the method quits before
        /// StartLaunchCommand is sent.
        /// </summary>
        private void Awake()
        {
            Miss.RuntimeLogFileWriter.InitializeAfterHotUpdateLoad();
            Miss.RuntimeDebugConsoleActivator.InitializeAfterHotUpdateLoad();
            ConfigureNetworkSecurity();
            CleanupRetiredWork();
            ConfigureResKitResourceSource();
            ResKit.Init();
            GameApp.InitArchitecture();
            GameApp.Interface.GetSystem<PetInteractionAudioSystem>().NotifyResourcesInitialized();
            UIAudioRuntimeBootstrap.EnsureGlobalClickSoundListener();
            Miss.RuntimeDebugConsoleActivator.InitializeFontsAfterResourcesReady();

            // Official builds do not depend on Steam APIs.
            if (ShouldUseSteamRuntime())
            {
                var steamFacade = GameApp.Interface.GetSystem<SteamFacadeSystem>();
                if (!steamFacade.InitializeOnLaunch() && steamFacade.IsSteamRequiredForLaunch())
                {
                    Miss.LogUtilits.LogError("[Steam] Steam is required for this build. Quitting.");
                    Application.Quit();
                    return;
                }
            }
            GameApp.Interface.SendCommand(new StartLaunchCommand());
        }

        /// <summary>
        /// Because this is async void, Awake carries on without waiting. A non-empty error string
        /// is logged as a warning, and null or empty means the cleanup succeeded.
        /// </summary>
        private static async void CleanupRetiredWork()
        {
            var error = await ClawPackageDeployment.CleanupRetiredWorkAsync();
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning($"[Work cleanup] Will retry next launch: {error}");
            }
        }

        public static bool ShouldUseSteamRuntime()
        {
            return ShouldUseSteamRuntime(AppChannelRuntime.Channel);
        }

        /// <summary>
        /// Any channel other than official, compared case-insensitively, uses Steam, so a null or
        /// empty channel also counts as Steam.
        /// </summary>
        public static bool ShouldUseSteamRuntime(string channel)
        {
            return !string.Equals(channel, "official", StringComparison.OrdinalIgnoreCase);
        }

        private static void ConfigureNetworkSecurity()
        {
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        private static void ConfigureResKitResourceSource()
        {
        }

        void Update()  // MonoBehaviour 的 Update 直接写，不用 override
        {
            this.GetSystem<ProcessLifetimeSystem>().Tick();

            if (Input.GetKeyDown(KeyCode.F4))
            {
                Miss.RuntimeDebugConsoleActivator.Toggle();
            }

            if (Input.GetKeyDown(KeyCode.F5))
            {
                this.GetSystem<LanguageFontSystem>().LogSnapshot("F5");
            }

            // F6 and F9 are ignored while LanguageSwitchUI reports busy. F6 opens the language
            // test panel if it is closed and closes it if it is open.
            if (!LanguageSwitchUI.IsBusy && Input.GetKeyDown(KeyCode.F6))
            {
                if (UIKit.GetPanel<UILanguageTest>() != null)
                {
                    UIKit.ClosePanel<UILanguageTest>();
                }
                else
                {
                    UIKit.OpenPanel<UILanguageTest>(UILevel.Common);
                }
            }

            if (!LanguageSwitchUI.IsBusy && Input.GetKeyDown(KeyCode.F9))
            {
                // F9 launches the farm game through the command pipeline and logs the message that
                // comes back.
                this.SendCommand(new LaunchMiniGameCommand(
                    "farm",
                    message => Debug.Log("[小游戏] " + message)));
            }
            GameApp.Interface
                .GetSystem<AIOrchestratorSystem>()
                .Tick(Time.deltaTime);
            // Uses unscaled delta time, so pet presentation keeps its pace when Time.timeScale
            // changes.
            this.GetSystem<PetPresentationSystem>().Tick(Time.unscaledDeltaTime);

            // The Steam facade runs only on the Steam runtime.
            if (ShouldUseSteamRuntime())
            {
                this.GetSystem<SteamFacadeSystem>().Tick();
            }
        }

        /// <summary>
        /// MiniGameSystem.Shutdown runs here and again in OnDestroy. The second
        /// FarmGameLauncher.Dispose finds its fields already cleared and does nothing.
        /// </summary>
        private void OnApplicationQuit()
        {
            ProcessExitDiagnostic.Begin("game_entry_on_application_quit");
            ProcessExitDiagnostic.Stage("farm_shutdown_begin");
            this.GetSystem<MiniGameSystem>().Shutdown();
            ProcessExitDiagnostic.Stage("farm_shutdown_finished");
        }

        /// <summary>
        /// Steam shutdown uses the same channel check that decided whether Steam was started in
        /// Awake.
        /// </summary>
        private void OnDestroy()
        {
            ProcessExitDiagnostic.Stage("game_entry_destroy_begin");
            this.GetSystem<MiniGameSystem>().Shutdown();

            ProcessExitDiagnostic.Stage("text_chat_shutdown_begin");
            this.GetSystem<AIChatSystem>().ShutdownPersistentTextChat();
            ProcessExitDiagnostic.Stage("text_chat_shutdown_finished");

            if (ShouldUseSteamRuntime())
            {
                ProcessExitDiagnostic.Stage("steam_sdk_shutdown_begin");
                this.GetSystem<SteamFacadeSystem>().Shutdown();
                ProcessExitDiagnostic.Stage("steam_sdk_shutdown_finished");
            }

            ProcessExitDiagnostic.Stage("game_entry_destroy_finished");
        }
    }
}
