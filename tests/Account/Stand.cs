// Test helper for the account tests: accounts made on the server stand-in directly (input for the program's jobs),
// and a stand-in that outlives one program run, so a restart in the same data folder meets the same server state.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Tests.Account
{
    /// <summary>
    /// Same shape as SharedServer.Call: a method, a path under the server URL, and an optional body
    /// sent as JSON; it returns the parsed reply.
    /// </summary>
    delegate JObject ServerCall(string method, string path, object body = null);

    static class Stand
    {
        /// <summary>
        /// Reads the newest code the test server recorded for an email or phone. Escaping keeps '@'
        /// and '+' intact in the query, where a bare '+' would read as a space.
        /// </summary>
        public static string Code(ServerCall call, string target) =>
            (string)call("GET", "/__test/codes?target=" + Uri.EscapeDataString(target))["data"]["latest"];

        /// <summary>
        /// The code has to be sent before registering, because Code reads only the latest one.
        /// </summary>
        public static void EmailAccount(ServerCall call, string email, string password)
        {
            call("POST", "/auth/email/code/send", new { email, purpose = "register" });
            call("POST", "/auth/account/register", new { email, password, verification_code = Code(call, email) });
        }

        /// <summary>
        /// A phone-code login is what makes this account, so the code is sent for "login", not
        /// "register".
        /// </summary>
        public static void PhoneAccount(ServerCall call, string phone)
        {
            call("POST", "/auth/phone/code/send", new { phone, purpose = "login" });
            call("POST", "/auth/login/phone-code", new { phone, verification_code = Code(call, phone) });
        }
    }

    /// <summary>A server stand-in for several program runs in one data folder (ProgramRun.Start(folder, false)).</summary>
    sealed class SharedServer : IDisposable
    {
        /// <summary>
        /// One client for all servers and calls. Reusing it avoids opening a new connection pool
        /// for each request.
        /// </summary>
        static readonly HttpClient sHttp = new HttpClient();
        readonly WebApplication mApp;
        public readonly string Url;
        public readonly string Folder;

        public SharedServer()
        {
            // Port 0 lets the OS pick a free port. Task.Run keeps the blocking .Result off the
            // caller's synchronization context.
            mApp = Task.Run(() => Backend.BackendServer.Start("http://127.0.0.1:0")).Result;
            // The URL actually bound, read after start. The trailing slash is trimmed so paths
            // that begin with '/' join cleanly.
            Url = mApp.Urls.First().TrimEnd('/');
            Folder = ProgramRun.NewFolder(assets =>
            {
                var path = Path.Combine(assets, "Config", "AIBackendConfig.json");
                var config = JObject.Parse(File.ReadAllText(path));
                // Every server entry is pointed here, so the program reaches this server whichever
                // entry it picks.
                foreach (var entry in config["LaunchEnvironment"]["Servers"])
                {
                    entry["BackendBaseUrl"] = Url + "/";
                    entry["RealtimeChatWsUrl"] = Url.Replace("http://", "ws://") + "/ws/chat";
                }
                File.WriteAllText(path, config.ToString());
            });
        }

        public JObject Call(string method, string path, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            // The status code is not checked: error replies also come back as parsed JSON for the
            // test to assert on.
            var text = Task.Run(async () => await (await sHttp.SendAsync(request)).Content.ReadAsStringAsync()).Result;
            // An empty body gives an empty object instead of a parse exception.
            return string.IsNullOrEmpty(text) ? new JObject() : JObject.Parse(text);
        }

        public void Dispose()
        {
            // The server is stopped before its folder is removed.
            Task.Run(async () => { await mApp.StopAsync(); await mApp.DisposeAsync(); }).Wait();
            // A folder still held open is left behind rather than failing the dispose.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
