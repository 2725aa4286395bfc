// Stand-in for the local AI memory service (local-memory-service.exe) that AILocalServiceManager starts with
// --host H --port N --db <namespace folder>/local_memory.db --startup-info-file <file> [--cloud-ws-url URL]
// (or LOCAL_SERVICE_CLOUD_WS_URL). It serves the two calls the program makes on http://H:N:
//   GET  /health        -> {success, data:{status:"ok", database:<db path>, embedding_provider, fallback_reason, execution_provider}}
//   POST /memory/token  -> Bearer <account access token>, body {} -> {code:200, message}; no token -> HTTP 401 {code:401}
// It creates the database file, writes the startup-info file ({pid, host, port, database, token_accepted}, rewritten when a
// token is accepted) and runs until it is ended. No memories are kept here: the program never sends any to it.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class LocalMemoryService
{
    static int Main(string[] args)
    {
        string host = "127.0.0.1", db = null, infoFile = null, cloudWsUrl = Environment.GetEnvironmentVariable("LOCAL_SERVICE_CLOUD_WS_URL");
        int port = 8765;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--host": host = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--db": db = Path.GetFullPath(args[i + 1]); break;
                case "--startup-info-file": infoFile = args[i + 1]; break;
                case "--cloud-ws-url": cloudWsUrl = args[i + 1]; break;
            }
        }
        if (db == null)
        {
            Console.Error.WriteLine("[ERROR] --db is required");
            return 2;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(db));
        if (!File.Exists(db)) File.WriteAllBytes(db, Array.Empty<byte>());

        var listener = new HttpListener();
        listener.Prefixes.Add("http://" + host + ":" + port + "/");
        try { listener.Start(); }
        catch (HttpListenerException e)
        {
            Console.Error.WriteLine("[ERROR] cannot listen on " + host + ":" + port + ": " + e.Message);
            return 3;
        }
        string token = null;
        void WriteInfo()
        {
            if (infoFile == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(infoFile)));
            File.WriteAllText(infoFile, new JsonObject
            {
                ["pid"] = Environment.ProcessId, ["host"] = host, ["port"] = port, ["database"] = db,
                ["cloud_ws_url"] = cloudWsUrl ?? string.Empty, ["token_accepted"] = token != null
            }.ToJsonString());
        }
        WriteInfo();
        Console.WriteLine("local-memory-service listening on " + host + ":" + port);

        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            int status = 200;
            JsonObject body;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/health")
            {
                body = new JsonObject
                {
                    ["success"] = true,
                    ["data"] = new JsonObject
                    {
                        ["status"] = "ok", ["database"] = db, ["embedding_provider"] = "none",
                        ["fallback_reason"] = "no embedding model in the stand-in", ["execution_provider"] = "cpu"
                    }
                };
            }
            else if (request.HttpMethod == "POST" && path == "/memory/token")
            {
                string header = request.Headers["Authorization"] ?? string.Empty;
                string bearer = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : string.Empty;
                if (bearer.Length == 0)
                {
                    status = 401;
                    body = new JsonObject { ["code"] = 401, ["message"] = "missing bearer token" };
                }
                else
                {
                    token = bearer;
                    WriteInfo();
                    body = new JsonObject { ["code"] = 200, ["message"] = "token accepted" };
                }
            }
            else
            {
                status = 404;
                body = new JsonObject { ["code"] = 404, ["message"] = "not found: " + request.HttpMethod + " " + path };
            }
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
