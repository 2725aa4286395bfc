using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObviTro.RealtimeVoice;
using QFramework;
using UnityEngine;
using Xunit;
using static Tests.Chat.ChatRun;

namespace Tests.Chat
{
    public class CallAndObservationTests
    {
        /// <summary>
        /// One account for this class's tests; other test classes use other numbers.
        /// </summary>
        const string Phone = "13800138004";

        [Fact]
        public void RealtimeCallConnectsThenEndsOnTheMissingMicrophone()
        {
            using var run = SignedIn(Phone);
            var call = ProgramRun.App.GetSystem<AIRealtimeVoiceSystem>();
            // The second attempt checks that a call can start again after one has failed.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                Assert.True(call.StartCall(), call.LastError);
                Assert.True(run.RunUntil(() => call.Status == Lifecycle.Failed, 10), run.Log);
                // The log holds both runs, so it counts occurrences: two "stage=call_ready" split
                // into 3 parts, and 3 − 1 = 2.
                Assert.Equal(attempt, run.Log.Split("stage=call_ready").Length - 1);
                Assert.Equal(LanKit.GetLan("voice.microphoneBusy", "麦克风不可用或正在被占用"), call.LastError);
                Assert.False(LegacyVoiceHandoff.Blocked);
            }
            // Ending a failed call brings it back to Idle.
            call.EndCall();
            Assert.Equal(Lifecycle.Idle, call.Status);
        }

        [Fact]
        public void CaptureRequestIsAnsweredWithASnapshotWhileObservationTicks()
        {
            // Game detection is switched on only in this test's own folder config.
            var folder = ProgramRun.NewFolder(assets =>
            {
                var path = Path.Combine(assets, "Config", "AIBackendConfig.json");
                var config = JObject.Parse(File.ReadAllText(path));
                config["Behavior"]["EnableGameDetect"] = true;
                File.WriteAllText(path, config.ToString());
            });
            string tickError = null;
            // Exceptions from the orchestrator's tick reach the log, not the test, so they are
            // caught here by their stack.
            Application.LogCallback onLog = (message, stack, type) =>
            {
                if (type == LogType.Exception && stack.Contains("AIOrchestratorSystem")) tickError = message;
            };
            Application.logMessageReceived += onLog;
            try
            {
                using var run = SignedIn(Phone, folder);
                var id = (string)run.Server("POST", "/__test/observation/capture?account=" + Phone)["data"]["request_id"];
                JToken seen = null;
                // Polls until a snapshot carrying this request's id shows up.
                Assert.True(run.RunUntil(() => (seen = run.Server("GET", "/__test/observation?account=" + Phone)["data"]["snapshots"]
                    .FirstOrDefault(s => (string)s["request_id"] == id)) != null, 10), run.Log);
                // No game window can be in front here (detection is Windows-only), so the screen's plain frame is sent.
                Assert.False((bool)seen["detected"]);
                Assert.True((int)seen["screenshot_bytes"] > 0);
                Assert.Null(tickError);
            }
            finally
            {
                // Unhooked in finally so later tests don't record errors into this closure. The
                // run is already disposed here, so its folder can go.
                Application.logMessageReceived -= onLog;
                Directory.Delete(folder, true);
            }
        }
    }
}
