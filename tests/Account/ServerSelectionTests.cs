using System.IO;
using Newtonsoft.Json.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Account
{
    public class ServerSelectionTests
    {
        [Fact]
        public void TestBuildAppliesAndSavesTheChosenServer()
        {
            // A copied asset folder with the test build and server selection turned on, plus an
            // extra "staging" record.
            var folder = ProgramRun.NewFolder(assets =>
            {
                var path = Path.Combine(assets, "Config", "AIBackendConfig.json");
                var config = JObject.Parse(File.ReadAllText(path));
                var environment = config["LaunchEnvironment"];
                environment["IsTestVersion"] = true;
                environment["ShowServerSelection"] = true;
                ((JArray)environment["Servers"]).Add(new JObject { ["Id"] = "staging", ["DisplayName"] = "Staging", ["BackendBaseUrl"] = "http://x/", ["RealtimeChatWsUrl"] = "ws://x/" });
                File.WriteAllText(path, config.ToString());
            });
            using var run = ProgramRun.Start(folder);

            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIServerSelection>() != null), run.Log);
            var panel = UIKit.GetPanel<UIServerSelection>();
            // No server is active until a choice is confirmed on the panel.
            Assert.False(ProgramRun.App.GetModel<AIBackendConfigModel>().HasActiveServer);
            // Index 2 must land on the added staging record; the log and the saved id below
            // confirm which one was applied.
            panel.DropdownServer.value = 2;
            panel.BtnEnter.onClick.Invoke();

            // Both entries point at the stand-in; the model names the record it applied.
            Assert.True(ProgramRun.App.GetModel<AIBackendConfigModel>().HasActiveServer);
            Assert.Contains("[AIBackendConfig] server=staging", run.Log);
            Assert.Equal("staging", ProgramRun.App.GetUtility<ISettingStorage>().Load("Account_SelectedServerId", string.Empty));
            Assert.True(run.RunUntil(() => LaunchLoginEntry.ActivePanel != null && UIKit.GetPanel<UIServerSelection>() == null), run.Log);
            // Reached only if every assertion passed, because a failed Assert throws first.
            Directory.Delete(folder, true);
        }
    }
}
