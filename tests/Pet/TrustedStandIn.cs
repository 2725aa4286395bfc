// Test helper: trusts the server stand-in's https certificate for this machine's .NET clients while a test runs
// (the .NET user root store, as `dotnet dev-certs https --trust` does for a developer's own server), so the
// program's default certificate checks accept the language packs it serves. The trust is removed on Dispose.
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Tests.Pet
{
    sealed class TrustedStandIn : IDisposable
    {
        readonly X509Certificate2 mCertificate;

        public TrustedStandIn(ProgramRun run)
        {
            var https = new Uri((string)run.Server("GET", "/game/localization/manifest")["data"]["languagePacks"][0]["url"]);
            using var tcp = new TcpClient(https.Host, https.Port);
            // Only reads the certificate the stand-in presents; the program's own checks are untouched.
            using var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => true);
            tls.AuthenticateAsClient(https.Host);
            mCertificate = X509CertificateLoader.LoadCertificate(tls.RemoteCertificate.GetRawCertData());
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(mCertificate);
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(mCertificate);
        }
    }
}
