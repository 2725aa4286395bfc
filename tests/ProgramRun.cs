// Test helper: starts the program as the host does, in a data folder of its own, beside the server
// stand-in on a free loopback port that the folder's AIBackendConfig server list points at.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class ProgramRun : IDisposable
    {
        public readonly string Folder;
        public readonly string ServerUrl;
        readonly WebApplication mServer;
        readonly bool mKeepFolder;
        static readonly HttpClient sHttp = new HttpClient();
        readonly StringBuilder mLog = new StringBuilder();

        /// <summary>What the program logged during this run (messages, warnings, errors).</summary>
        public string Log { get { lock (mLog) return mLog.ToString(); } }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            lock (mLog) mLog.Append(type).Append(' ').AppendLine(condition);
        }

        ProgramRun(string folder, bool keepFolder, WebApplication server, string serverUrl)
        {
            Folder = folder;
            mKeepFolder = keepFolder;
            Application.logMessageReceivedThreaded += OnLog;
            mServer = server;
            ServerUrl = serverUrl;
        }

        public static string RepoAssets
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var assets = Path.Combine(dir.FullName, "001_QFramework", "Assets");
                    if (Directory.Exists(assets)) return assets;
                }
                throw new DirectoryNotFoundException("001_QFramework/Assets");
            }
        }

        /// <summary>A fresh folder with a copy of the program's data files; <paramref name="edit"/> may change them first.</summary>
        public static string NewFolder(Action<string> edit = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "obvi-test-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(RepoAssets, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, "Assets", Path.GetRelativePath(RepoAssets, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            edit?.Invoke(Path.Combine(folder, "Assets"));
            return folder;
        }

        /// <summary>
        /// Starts the server stand-in (unless <paramref name="withServer"/> is false) and the program in the folder
        /// (a new one when null; a given folder is kept after Dispose, for a restart).
        /// </summary>
        public static ProgramRun Start(string folder = null, bool withServer = true)
        {
            bool keep = folder != null;
            folder ??= NewFolder();
            WebApplication server = null;
            string url = null;
            if (withServer)
            {
                // Off the frame loop's synchronization context, which only runs while frames run.
                server = System.Threading.Tasks.Task.Run(() => Backend.BackendServer.Start("http://127.0.0.1:0")).Result;
                url = server.Urls.First().TrimEnd('/');
                var configPath = Path.Combine(folder, "Assets", "Config", "AIBackendConfig.json");
                var config = JObject.Parse(File.ReadAllText(configPath));
                foreach (var entry in config["LaunchEnvironment"]["Servers"])
                {
                    entry["BackendBaseUrl"] = url + "/";
                    entry["RealtimeChatWsUrl"] = url.Replace("http://", "ws://") + "/ws/chat";
                }
                File.WriteAllText(configPath, config.ToString());
            }
            EngineLoop.AssetsRoot = Path.Combine(folder, "Assets");
            EngineLoop.ConfigureFolders(Path.Combine(folder, "persistent"));
            EngineLoop.Install();
            var run = new ProgramRun(folder, keep, server, url);
            Program.Start(typeof(QFramework.Example.GameEntry).Assembly);
            return run;
        }

        public static IArchitecture App => GameApp.Interface;

        /// <summary>The server stand-in's in-memory state.</summary>
        public Backend.Store Store => (Backend.Store)mServer.Services.GetService(typeof(Backend.Store));

        /// <summary>Runs frames until the condition holds; false when the time ran out first.</summary>
        public bool RunUntil(Func<bool> condition, double seconds = 10) => condition() || EngineLoop.RunFor(seconds, condition);

        /// <summary>Calls the server stand-in directly (its test-only endpoints), on a worker thread.</summary>
        public JObject Server(string method, string path, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), ServerUrl + path);
            if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var text = System.Threading.Tasks.Task.Run(async () => await (await sHttp.SendAsync(request)).Content.ReadAsStringAsync()).Result;
            return string.IsNullOrEmpty(text) ? new JObject() : JObject.Parse(text);
        }

        /// <summary>The latest verification code the server stand-in sent to the target.</summary>
        public string Code(string target) => (string)Server("GET", "/__test/codes?target=" + Uri.EscapeDataString(target))["data"]?["latest"] ?? (string)Server("GET", "/__test/codes?target=" + Uri.EscapeDataString(target))["latest"];

        /// <summary>A left click on a button, toggle or other clickable view, as the event system gives it.</summary>
        public static void Click(Component control)
            => ((UnityEngine.EventSystems.IPointerClickHandler)control).OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));

        /// <summary>The login panel that AccountCheck opens.</summary>
        public QFramework.Example.UIPanelLaunchOfficial LoginPanel
        {
            get
            {
                Assert.True(RunUntil(() => UIKit.GetPanel<QFramework.Example.UIPanelLaunchOfficial>() is var panel && panel != null
                    && panel.gameObject.activeInHierarchy && App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.AccountCheck), Log);
                EngineLoop.RunFrame(); // shown: its parts have started
                return UIKit.GetPanel<QFramework.Example.UIPanelLaunchOfficial>();
            }
        }

        /// <summary>Clicks a login form's button and runs frames until the result of the request it sends.</summary>
        public OfficialLaunchAuthResult Press(UnityEngine.UI.Button button)
        {
            OfficialLaunchAuthResult? result = null;
            var registration = App.RegisterEvent<OfficialLaunchAuthResult>(e => result = e);
            Click(button);
            RunUntil(() => result != null, 15);
            registration.UnRegister();
            Assert.True(result.HasValue, "no request from " + button.name + "\n" + Log);
            return result.Value;
        }

        /// <summary>Types the values into a login form's rows in order, ticks its agreement and clicks its submit button.</summary>
        public OfficialLaunchAuthResult Submit(QFramework.Example.SteamLaunchForm form, params string[] values)
        {
            for (int i = 0; i < values.Length; i++) form.Fields[i].Input.text = values[i];
            if (form.Protocol != null && !form.Protocol.isOn) Click(form.Protocol);
            return Press(form.BtnSubmit);
        }

        /// <summary>Signs in on the login panel's password form with an e-mail account: the result of the request.</summary>
        public OfficialLaunchAuthResult SignInByEmail(string email, string password)
        {
            var login = LoginPanel;
            if (login.PasswordForm.AccountMethod != QFramework.Example.OfficialVerificationMethod.Email)
            {
                Click(login.LoginMethodSelector.BtnToggle);
                Click(login.LoginMethodSelector.BtnEmail);
            }
            return Submit(login.PasswordForm, email, password);
        }

        /// <summary>Signs in on the login panel's code tab with a phone and the SMS code, and waits for EnterGame.</summary>
        public void SignInByPhone(string phone, bool waitForGame = true)
        {
            var login = LoginPanel;
            Click(login.BtnCodeTab);
            login.PhoneCodeForm.Fields[0].Input.text = phone;
            Assert.True(Press(login.PhoneCodeForm.BtnSendCode).Success);
            var result = Submit(login.PhoneCodeForm, phone, Code(phone));
            Assert.True(result.SignedIn, result.Message);
            if (waitForGame) Assert.True(RunUntil(() => App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.EnterGame, 20), Log);
        }

        /// <summary>Moves the pointer onto the pet so that its quick buttons show, opens the expand area where the
        /// button sits in it, and clicks the button.</summary>
        public void ClickPetEntry(Func<QFramework.Example.PetUIController, GameObject> entry)
        {
            EngineLoop.RunFrame(); // the buttons are bound once the view has started
            var pet = QFramework.Example.PetUIController.Default;
            Input.SetMousePosition(Camera.main.WorldToScreenPoint(App.GetModel<PetAssetModel>().CurrentPetInstance.transform.position));
            Assert.True(RunUntil(() => pet.BtnExpand.activeInHierarchy, 2), Log);
            if (!entry(pet).activeInHierarchy) Click(pet.BtnExpand.GetComponent<UnityEngine.UI.Button>());
            Assert.True(RunUntil(() => entry(pet).activeInHierarchy, 2), Log);
            Click(entry(pet).GetComponent<UnityEngine.UI.Button>());
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            Application.Quit();
            EngineLoop.Reset();
            GameApp.Interface.Deinit();
            if (mServer != null) System.Threading.Tasks.Task.Run(async () => { await mServer.StopAsync(); await mServer.DisposeAsync(); }).Wait();
            if (!mKeepFolder) try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
