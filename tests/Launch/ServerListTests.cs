using System.IO;
using QFramework;
using Xunit;

namespace Tests.Launch
{
    public class ServerListTests
    {
        [Fact]
        public void ConfigWithoutTheProductionServerIsRefused()
        {
            var folder = ProgramRun.NewFolder(assets =>
            {
                var path = Path.Combine(assets, "Config", "AIBackendConfig.json");
                // Renaming the prod entry and the default leaves no prod server. The replaced text
                // must match the JSON's exact spacing, or nothing changes.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"Id\": \"prod\"", "\"Id\": \"test\"").Replace("\"DefaultServerId\": \"prod\"", "\"DefaultServerId\": \"test\""));
            });
            using var run = ProgramRun.Start(folder);
            var config = ProgramRun.App.GetModel<AIBackendConfigModel>();
            Assert.True(run.RunUntil(() => config.IsLoadFinish));
            Assert.Equal("Missing required production server: prod", config.EndpointConfigurationError);
            Assert.False(config.HasActiveServer);
            // The folder is only removed when every assert above passes.
            Directory.Delete(folder, true);
        }
    }
}
