/*
 * Switches on an in-game debug console and provides test commands that open popups and panels.
 * Whether to enable is decided once per session. The command line decides first, and a disable
 * argument beats an enable argument; failing both, a flag file next to the project folder or in
 * persistent data turns it on. While enabled, every scene load activates the first DebugLogManager
 * found in a loaded scene. Initialize runs automatically after the first scene loads and may be
 * called again through Toggle or the hot-update hook, but sInitialized keeps it to one run until
 * the play-mode reset clears the statics. Console fonts are attached only after
 * InitializeFontsAfterResourcesReady has been called, and again on each later scene load.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using IngameDebugConsole;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Miss
{
    public static class RuntimeDebugConsoleActivator
    {
        private const string EnableFlagFileName = "cop-console.enabled";
        private const string EnableCommandLineArgument = "--cop-console";
        private const string DisableCommandLineArgument = "--no-cop-console";

        private static bool sInitialized;
        private static bool sEnabled;
        private static bool sFontResourcesReady;

        /// <summary>
        /// Runs before any scene loads on entering play mode. Clearing the statics matters when the
        /// editor keeps static state between sessions; otherwise sInitialized would stay true and
        /// Initialize would skip.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForEnterPlayMode()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            sInitialized = false;
            sEnabled = false;
            sFontResourcesReady = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            // Toggle and the hot-update hook call this repeatedly, so everything after this guard
            // happens once per session.
            if (sInitialized) return;
            sInitialized = true;
            // Commands are registered whatever the enable decision turns out to be.
            RegisterTestCommands();

            sEnabled = ShouldEnable();
            // Removing before adding keeps exactly one handler attached even if this runs twice.
            // The handler is attached even when the console is disabled, because it also attaches
            // fonts.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;

            if (!sEnabled) return;
            ActivateConsoleIfPresent();
        }

        public static void InitializeAfterHotUpdateLoad()
        {
            Initialize();
        }

        public static void InitializeFontsAfterResourcesReady()
        {
            // The flag is set before attaching, so consoles in scenes loaded later also get a font
            // in OnSceneLoaded.
            sFontResourcesReady = true;
            AttachFontOwners();
        }

        private static void AttachFontOwners()
        {
            foreach (DebugLogManager manager in Resources.FindObjectsOfTypeAll<DebugLogManager>())
            {
                // FindObjectsOfTypeAll also returns assets and objects in unloaded scenes, so
                // those are skipped. Managers that already have the font component are skipped
                // too, so repeated calls add at most one each.
                if (!manager.gameObject.scene.IsValid() || !manager.gameObject.scene.isLoaded ||
                    manager.GetComponent<RuntimeDebugConsoleFont>() != null)
                {
                    continue;
                }

                manager.gameObject.AddComponent<RuntimeDebugConsoleFont>().Initialize(manager);
            }
        }

        public static void Toggle()
        {
            Initialize();
            // The console log window is hidden on every call, whether the bar is being opened or
            // closed.
            DebugLogManager.Instance?.HideLogWindow();
            RuntimeUICommandBar.Toggle();
        }

        public static void ExecuteTestInput(string input)
        {
            // Matching is exact and case-sensitive after trimming. Text that matches no known
            // command falls through to a single-button popup showing that text.
            string command = input.Trim();
            if (command == "ui.feedback")
            {
                // These commands silently do nothing during a language switch or when their panel
                // is already open.
                if (LanguageSwitchUI.IsBusy ||
                    UIKit.GetPanel<QFramework.Example.UIPopUpFeedback>() != null) return;
                QFramework.Example.UIPopUpFeedback.Open(null);
                return;
            }
            if (command == "ui.energy")
            {
                if (LanguageSwitchUI.IsBusy ||
                    UIKit.GetPanel<QFramework.Example.UIPopUpEnergyDetail>() != null) return;
                UIKit.OpenPanel<QFramework.Example.UIPopUpEnergyDetail>();
                return;
            }
            // Matches the bare name, or the name followed by a space, so "ui.confirmX" falls
            // through to the popup. The rest becomes the message: "ui.confirm hello" gives
            // "hello".
            if (command == "ui.confirm" || command.StartsWith("ui.confirm ", StringComparison.Ordinal))
            {
                ShowConfirmation(false, command.Substring("ui.confirm".Length).Trim());
                return;
            }
            if (command == "ui.check" || command.StartsWith("ui.check ", StringComparison.Ordinal))
            {
                ShowConfirmation(true, command.Substring("ui.check".Length).Trim());
                return;
            }
            if (command == "ui.login.steam")
            {
                ShowSteamLogin();
                return;
            }
            if (command == "ui.popup")
            {
                ShowSamplePopup();
                return;
            }
            // Only the prefix is stripped here, because bare "ui.popup" was handled above. For
            // example, ui.popup "a\nb" ends up as a\nb after the quote strip below, and OpenPopup
            // shows it on two lines.
            if (command.StartsWith("ui.popup ", StringComparison.Ordinal))
            {
                command = command.Substring("ui.popup ".Length).Trim();
            }
            // Removes one pair of surrounding quotes. A lone quote character has length 1 and is
            // left as is.
            if (command.Length >= 2 && command[0] == '"' && command[command.Length - 1] == '"')
            {
                command = command.Substring(1, command.Length - 2);
            }
            ShowPopup(command);
        }

        private static void RegisterTestCommands()
        {
            // Removing first keeps the entries from piling up if registration runs again after a
            // play-mode reset. The same name is registered twice, once with no parameter and once
            // with a string parameter.
            DebugLogConsole.RemoveCommand("ui.popup");
            DebugLogConsole.AddCommand("ui.popup", "显示单按钮提示框示例", ShowSamplePopup);
            DebugLogConsole.AddCommand<string>("ui.popup",
                "测试单按钮提示框：ui.popup \"提示内容\"，支持 \\n 换行", ShowPopup);
            DebugLogConsole.RemoveCommand("ui.login.steam");
            DebugLogConsole.AddCommand("ui.login.steam", "打开原 F4 的 Steam 登录测试页", ShowSteamLogin);
        }

        private static void ShowSamplePopup()
        {
            ShowPopup("这是一条提示，试试按钮的悬停和按下效果。");
        }

        private static void ShowConfirmation(bool withCheck, string message)
        {
            // Refuses while a language switch runs or while any of the three popup types is open,
            // so a new confirmation never stacks on one of them.
            if (LanguageSwitchUI.IsBusy ||
                UIKit.GetPanel<QFramework.Example.UIPopUpConfirmCancel>() != null ||
                UIKit.GetPanel<QFramework.Example.UIPopUpConfirmCancelCheck>() != null ||
                UIKit.GetPanel<QFramework.Example.UIPopUpSingleBtn>() != null)
            {
                Debug.LogWarning("[UI Test] 请关闭已有提示框，并等待语言切换完成后重试。");
                return;
            }

            // Blank input falls back to a fixed sample text. Otherwise surrounding quotes are
            // trimmed and each literal backslash-n becomes a line break.
            message = string.IsNullOrWhiteSpace(message)
                ? "这是测试提示，不会执行业务操作。"
                : message.Trim('"').Replace("\\n", "\n");
            // Captured once and shared by whichever of the two popups opens below.
            RectTransform anchor = QFramework.Example.UIPopupFrameFollow.CaptureNotificationFrame();

            if (withCheck)
            {
                QFramework.Example.UIPopUpConfirmCancelCheck.Open(
                    new QFramework.Example.UIPopUpConfirmCancelCheckData(
                        message,
                        value => Debug.Log("[UI Test] 确认，勾选：" + value),
                        value => Debug.Log("[UI Test] 取消，勾选：" + value),
                        false,
                        "记住我的选择（仅测试）")
                    {
                        FollowFrame = anchor
                    });
                return;
            }

            QFramework.Example.UIPopUpConfirmCancel.Open(
                new QFramework.Example.UIPopUpConfirmCancelData(
                    message,
                    () => Debug.Log("[UI Test] 已确认。"),
                    () => Debug.Log("[UI Test] 已取消。"))
                {
                    FollowFrame = anchor
                });
        }

        private static void ShowPopup(string message)
        {
            if (LanguageSwitchUI.IsBusy ||
                QFramework.UIKit.GetPanel<QFramework.Example.UIPopUpSingleBtn>() != null)
            {
                Debug.LogWarning("[UI Test] 请等待语言切换完成，并关闭已有单按钮提示框后重试。");
                return;
            }

            // While the console window is showing, opening is deferred. The coroutine runs on the
            // manager, hides the window after one frame and opens the popup a frame later.
            DebugLogManager manager = DebugLogManager.Instance;
            if (manager != null && manager.IsLogWindowVisible)
            {
                manager.StartCoroutine(ShowPopupNextFrame(manager, message));
                return;
            }

            OpenPopup(message);
        }

        private static IEnumerator ShowPopupNextFrame(DebugLogManager manager, string message)
        {
            yield return null;
            manager.HideLogWindow();
            yield return null;
            // The busy and duplicate checks are repeated because either may have changed during
            // the two frames waited.
            if (LanguageSwitchUI.IsBusy ||
                QFramework.UIKit.GetPanel<QFramework.Example.UIPopUpSingleBtn>() != null)
            {
                yield break;
            }
            OpenPopup(message);
        }

        /// <summary>
        /// A null message becomes empty text. Unlike ShowConfirmation, quotes are not trimmed here.
        /// </summary>
        private static void OpenPopup(string message)
        {
            QFramework.Example.UIPopUpSingleBtn.Open(new QFramework.Example.UIPopUpSingleBtnData(
                (message ?? string.Empty).Replace("\\n", "\n"),
                () => Debug.Log("[UI Test] 单按钮提示框已确认。"))
            {
                FollowFrame = QFramework.Example.UIPopupFrameFollow.CaptureNotificationFrame()
            });
        }

        private static void ShowSteamLogin()
        {
            // Does nothing during a language switch. Otherwise it hides the console window and
            // swaps the official launch panel for the other launch panel.
            if (LanguageSwitchUI.IsBusy) return;
            DebugLogManager.Instance?.HideLogWindow();
            UIKit.ClosePanel<QFramework.Example.UIPanelLaunchOfficial>();
            UIKit.OpenPanel<QFramework.Example.UIPanelLaunchSteam>();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (sEnabled)
            {
                ActivateConsoleIfPresent();
            }

            if (sFontResourcesReady)
            {
                AttachFontOwners();
            }
        }

        private static bool ShouldEnable()
        {
            // The disable argument is searched across all arguments first, so it wins regardless
            // of order: "--cop-console --no-cop-console" yields false. Comparisons ignore case.
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                if (string.Equals(commandLineArgs[i], DisableCommandLineArgument,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                if (string.Equals(commandLineArgs[i], EnableCommandLineArgument,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The flag files are checked only when neither argument is present. Only their
            // existence counts; their contents are never read.
            foreach (string candidatePath in GetCandidateEnableFlagPaths())
            {
                if (File.Exists(candidatePath)) return true;
            }

            return false;
        }

        private static IEnumerable<string> GetCandidateEnableFlagPaths()
        {
            string dataPath = Application.dataPath;
            if (!string.IsNullOrEmpty(dataPath))
            {
                // In the editor Application.dataPath is the Assets folder, so its parent is the
                // project root. In a player it is the data folder, so its parent is the build
                // folder.
                DirectoryInfo projectDir = Directory.GetParent(dataPath);
                if (projectDir != null)
                {
                    yield return Path.Combine(projectDir.FullName, EnableFlagFileName);
                }
            }

            yield return Path.Combine(Application.persistentDataPath, EnableFlagFileName);
        }

        private static void ActivateConsoleIfPresent()
        {
            foreach (DebugLogManager manager in Resources.FindObjectsOfTypeAll<DebugLogManager>())
            {
                // Only the first manager in a valid, loaded scene is activated; the rest are left
                // alone.
                if (manager == null || !manager.gameObject.scene.IsValid() || !manager.gameObject.scene.isLoaded)
                {
                    continue;
                }

                if (manager.transform.parent != null)
                {
                    // Moved to the scene root so that an inactive former parent can no longer keep
                    // the console inactive in the hierarchy.
                    manager.transform.SetParent(null, worldPositionStays: false);
                }

                manager.enabled = true;
                manager.gameObject.SetActive(true);
                return;
            }
        }

    }
}
