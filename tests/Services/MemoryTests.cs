using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Services
{
    public class MemoryTests
    {
        // With the local service turned on in the data folder's config, the login starts it on a free port of
        // 8765-8769 for the account's memory namespace and hands it the access token; logging out ends it.
        [Fact]
        public void LocalMemoryServiceRunsForTheSignedInAccountAndEndsOnLogout()
        {
            // The config is changed before the program starts, so the service is already enabled
            // at sign-in.
            var folder = ProgramRun.NewFolder(assets =>
            {
                var path = Path.Combine(assets, "Config", "AIBackendConfig.json");
                var config = JObject.Parse(File.ReadAllText(path));
                config["LocalService"]["Enable"] = true;
                config["LocalService"]["AutoStart"] = true;
                File.WriteAllText(path, config.ToString());
                StandIn.Place("LocalMemoryService", Path.Combine(assets, "..", "ObviTroServices", "local-memory-service"), "local-memory-service.exe");
            });
            try
            {
                using var run = ProgramRun.Start(folder);
                var service = ProgramRun.App.GetSystem<AILocalMemoryServiceSystem>();
                run.SignInByPhone("13800370001");
                // Starting the service and handing it the token can take up to 30.
                Assert.True(run.RunUntil(() => service.State == AILocalMemoryServiceState.Ready, 30), run.Log);

                string ns = ProgramRun.App.GetModel<AccountSessionModel>().MemoryNamespaceId;
                var info = JObject.Parse(File.ReadAllText(Path.Combine(folder, "persistent", "memory", "namespaces", ns, "local-memory-service.json")));
                Assert.True((bool)info["token_accepted"]);
                Assert.Equal(Path.Combine(folder, "persistent", "memory", "namespaces", ns, "local_memory.db"), (string)info["database"]);
                // Any of the five ports passes, since the program picks one that is free.
                Assert.InRange((int)info["port"], 8765, 8769);

                ProgramRun.App.GetSystem<AccountAuthSystem>().LogoutWithRemoteWait(null);
                // Both the state and the process must end; a pid that no longer exists counts as
                // ended.
                Assert.True(run.RunUntil(() => service.State == AILocalMemoryServiceState.Disabled && StandIn.Ended((int)info["pid"]), 10), run.Log);
            }
            finally { Directory.Delete(folder, true); }
        }

        // AIMemoryApi (no caller in the program) at the class, over the program's own backend channel.
        [Fact]
        public void CloudMemoriesAreSavedFoundListedAndDeleted()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800380001");
            var api = new AIMemoryApi(AIChannelFactory.CreateBackendHttpChannel(), AIRuntimeDriver.Instance);
            // Success and failure both store the response, so a failed call returns with its
            // status code rather than timing out the wait.
            ChannelResponse Call(Action<Action<ChannelResponse>, Action<ChannelResponse>> send)
            {
                ChannelResponse response = null;
                send(r => response = r, r => response = r);
                Assert.True(run.RunUntil(() => response != null), run.Log);
                return response;
            }
            // Reads the "data" member of the JSON body; a body that is not a JSON object throws
            // here.
            JToken Data(ChannelResponse response) => JObject.Parse(response.Text)["data"];

            var saved = Data(Call((ok, fail) => api.Save(new[]
            {
                new MemoryMessage { role = "user", content = "我最喜欢的水果是芒果" },
                new MemoryMessage { role = "user", content = "周末要去爬山" }
            }, ok, fail)));
            Assert.Equal(2, (int)saved["saved"]);

            // The query must match only the first message, not the one about the weekend.
            var found = (JArray)Data(Call((ok, fail) => api.Query("芒果", ok, fail)))["results"];
            Assert.Equal("我最喜欢的水果是芒果", (string)Assert.Single(found)["content"]);

            string id = (string)found[0]["id"];
            Assert.True(Call((ok, fail) => api.Delete(id, ok, fail)).IsSuccess);
            // Deleting the same id a second time must fail with 404.
            Assert.Equal(404, Call((ok, fail) => api.Delete(id, ok, fail)).StatusCode);
            // GetAll and GetStatus fit Call's two-callback shape as method groups. After the
            // delete only the other memory is left.
            Assert.Equal("周末要去爬山", (string)Assert.Single(Data(Call(api.GetAll))["memories"])["content"]);
            var status = Data(Call(api.GetStatus));
            Assert.Equal(ProgramRun.App.GetModel<AccountSessionModel>().MemoryNamespaceId, (string)status["namespace"]);
        }
    }
}
