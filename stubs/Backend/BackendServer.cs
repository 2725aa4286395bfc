// Plain stand-in of the program's server: builds and starts the web app (HTTP endpoints, the chat and voice sockets, the
// once-a-second work for memo reminders, order expiry and journeys). Tests start it in-process with Start(url).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    public static class BackendServer
    {
        // Starts the stand-in on url (e.g. "http://127.0.0.1:5100"; several separated by ';') and returns the running app.
        // The in-memory state is registered as the Store service.
        public static WebApplication Start(string url, BackendOptions options = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(BackendServer).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();
            string[] urls = url.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Language packs are fetched over https only, so an https listener on a free loopback port is added when none is given.
            if (!urls.Any(u => u.StartsWith("https:", StringComparison.OrdinalIgnoreCase))) urls = urls.Append("https://127.0.0.1:0").ToArray();
            builder.WebHost.UseUrls(urls);
            if (urls.Any(u => u.StartsWith("https:", StringComparison.OrdinalIgnoreCase)))
            {
                var certificate = SelfSignedCertificate();
                if (!string.IsNullOrEmpty(options?.CertificateFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.CertificateFile)));
                    File.WriteAllText(options.CertificateFile, certificate.ExportCertificatePem());
                }
                builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
            }
            var store = new Store(options);
            builder.Services.AddSingleton(store);
            var app = builder.Build();

            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
            app.Use(async (ctx, next) =>
            {
                // Localized replies keep their translation fields when the client announces version 1.
                if (ctx.Request.Headers["X-Localization-Version"] == "1") ctx.Response.Headers["X-Localization-Version"] = "1";
                await next();
                if (store.Options.LogRequests && !ctx.Request.Path.StartsWithSegments("/media"))
                    Store.Log(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString.Value?.Split("authorization=")[0] + " -> " + ctx.Response.StatusCode);
            });

            Auth.Map(app, store);
            Game.Map(app, store);
            Memos.Map(app, store);
            Mails.Map(app, store);
            Travel.Map(app, store);
            Credits.Map(app, store);
            Tarot.Map(app, store);
            CloudMemory.Map(app, store);
            Voice.Map(app, store);
            Media.Map(app, store);
            Shop.Map(app, store);
            TestEndpoints.Map(app, store);
            app.Map("/ws/chat", (HttpContext ctx) => store.Hub.RunAsync(ctx));

            int ticks = 0, busy = 0;
            var timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref busy, 1) == 1) return;
                try
                {
                    lock (store.Gate)
                    {
                        Memos.Tick(store);
                        Credits.Tick(store);
                        if (++ticks % 30 == 0)
                            foreach (var user in store.Accounts.Values.Where(store.Hub.IsConnected).ToList()) Travel.Evaluate(store, user);
                    }
                }
                catch (Exception e) { Store.Log("tick failed: " + e); }
                finally { Volatile.Write(ref busy, 0); }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static X509Certificate2 SelfSignedCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
