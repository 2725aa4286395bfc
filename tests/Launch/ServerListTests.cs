using System.Collections.Generic;
using Xunit;

namespace Tests.Launch
{
    public class ServerListTests
    {
        static AIServerEndpointConfig Server(string id) => new AIServerEndpointConfig
        {
            Id = id,
            BackendBaseUrl = "http://127.0.0.1:5000",
            RealtimeChatWsUrl = "ws://127.0.0.1:5000/ws/chat",
        };

        [Fact]
        public void ServerListNeedsTheProductionEntry()
        {
            var environment = new AILaunchEnvironmentConfig { Servers = new List<AIServerEndpointConfig> { Server("test") } };
            Assert.False(AIBackendServerResolver.TryValidateEnvironment(environment, true, out var error));
            Assert.Equal("Missing required production server: prod", error);

            environment.Servers.Add(Server("prod"));
            Assert.True(AIBackendServerResolver.TryValidateEnvironment(environment, true, out error));

            environment.Servers.Add(Server(" PROD "));
            Assert.False(AIBackendServerResolver.TryValidateEnvironment(environment, true, out error));
            Assert.Equal("Duplicate server ID: PROD", error);
        }
    }
}
