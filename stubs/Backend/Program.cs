// Plain stand-in of the program's server: entry point.
// Usage: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5100 [--certificate FILE (its https certificate, PEM)]
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Backend
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5100";
            var options = new BackendOptions();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls") url = args[i + 1];
                else if (args[i] == "--certificate") options.CertificateFile = args[i + 1];
            }
            var app = BackendServer.Start(url, options);
            Console.WriteLine("[backend] listening on " + url);
            app.WaitForShutdown();
        }
    }
}
