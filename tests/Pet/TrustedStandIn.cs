// Test helper: points the program's web requests at the server stand-in's https certificate as a trusted
// root (the networking stand-in's OBVI_TRUSTED_CERTIFICATE setting), so its default certificate checks accept
// the language packs the stand-in serves. The setting is removed on Dispose.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace Tests.Pet
{
    sealed class TrustedStandIn : IDisposable
    {
        readonly string mFile = Path.GetTempFileName();
        /// <summary>The stand-in's https address (a language pack's URL).</summary>
        public readonly Uri Https;

        public TrustedStandIn(ProgramRun run)
        {
            var https = Https = new Uri((string)run.Server("GET", "/game/localization/manifest")["data"]["languagePacks"][0]["url"]);
            using var tcp = new TcpClient(https.Host, https.Port);
            // Only reads the certificate the stand-in presents; the program's own checks are untouched.
            using var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => true);
            tls.AuthenticateAsClient(https.Host);
            File.WriteAllBytes(mFile, tls.RemoteCertificate.GetRawCertData());
            Environment.SetEnvironmentVariable("OBVI_TRUSTED_CERTIFICATE", mFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OBVI_TRUSTED_CERTIFICATE", null);
            File.Delete(mFile);
        }
    }
}
