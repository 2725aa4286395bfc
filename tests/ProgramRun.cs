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

        /// <summary>Sends an OfficialLaunchAuthCommand as the login panel does and runs frames until its result.</summary>
        public OfficialLaunchAuthResult Auth(OfficialLaunchAuthCommand command)
        {
            command.RequestId = Guid.NewGuid().ToString("N");
            OfficialLaunchAuthResult? result = null;
            var registration = App.RegisterEvent<OfficialLaunchAuthResult>(e => { if (e.RequestId == command.RequestId) result = e; });
            App.SendCommand(command);
            RunUntil(() => result != null, 15);
            registration.UnRegister();
            Assert.True(result.HasValue, "no result for " + command.Action + "\n" + Log);
            return result.Value;
        }

        /// <summary>The latest verification code the server stand-in sent to the target.</summary>
        public string Code(string target) => (string)Server("GET", "/__test/codes?target=" + Uri.EscapeDataString(target))["data"]?["latest"] ?? (string)Server("GET", "/__test/codes?target=" + Uri.EscapeDataString(target))["latest"];

        /// <summary>Signs in with a phone and an SMS code through the login commands, and waits for EnterGame.</summary>
        public void SignInByPhone(string phone)
        {
            Assert.True(RunUntil(() => App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.AccountCheck));
            Assert.True(Auth(new OfficialLaunchAuthCommand { Action = OfficialLaunchAuthAction.SendLoginPhoneCode, Account = phone }).Success);
            var login = Auth(new OfficialLaunchAuthCommand
            {
                Action = OfficialLaunchAuthAction.PhoneCodeLogin, Account = phone, VerificationCode = Code(phone), ProtocolAccepted = true
            });
            Assert.True(login.SignedIn, login.Message);
            Assert.True(RunUntil(() => App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.EnterGame, 20), Log);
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
