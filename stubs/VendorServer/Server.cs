// Stand-in for the vendor's servers (licence, sign-in, data, updates, error log, Hubaroc WebSocket):
// not the real service; it refuses or answers unpaid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VendorServer
{
    /// <summary>
    /// Answers the vendor routes over HttpListener on 127.0.0.1. Licence and sign-in calls get 401,
    /// and the paid data calls get 403 with an insufficient-tokens body. The update check gets a
    /// manifest at version 0.0. The error log gets a success, and each body is kept for ErrorLogs.
    /// The hub route gets 401 without any WebSocket upgrade, and every other path gets 404. A port
    /// of 0 takes a probed free port, with five retries if starting fails. One background thread
    /// accepts requests and hands each to the thread pool until Dispose closes the listener.
    /// </summary>
    public sealed class Server : IDisposable
    {
        const string Json = "application/json";
        const string LicenceRefused = "{\"Success\":false,\"Message\":\"Licence refused: this stand-in server holds no licences.\"}";
        const string SignInRefused = "{\"Success\":false,\"Message\":\"Unauthorized: sign-in is not available on this stand-in server.\"}";
        const string Unpaid = "{\"Success\":false,\"Message\":\"Insufficient tokens.\"}";
        // Version "0.0" is the lowest that System.Version parses, so the client never finds it newer.
        const string NoNewerVersion = "{\"Success\":true,\"Manifest\":{\"Version\":\"0.0\",\"DownloadUrl\":null,\"ReleaseNotes\":\"No newer version.\"}}";

        readonly List<string> _errorLogs = new List<string>();
        HttpListener _listener;
        Thread _thread;

        public string Url { get; private set; }

        /// <summary>Bodies received by POST /api/error/log-plugin-error, oldest first (a copy).</summary>
        public IReadOnlyList<string> ErrorLogs { get { lock (_errorLogs) return _errorLogs.ToArray(); } }

        /// <summary>Listens on http://127.0.0.1:port/ (port 0: a free port).</summary>
        public void Start(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port != 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
                try { listener.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 5) { listener.Close(); continue; }
                _listener = listener;
                Url = $"http://127.0.0.1:{chosen}";
                break;
            }
            _thread = new Thread(Loop) { IsBackground = true, Name = "VendorServer" };
            _thread.Start();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Loop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }   // stopped
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var (status, reply) = Answer(request.HttpMethod, path, request.Headers["X-License-Session"], body);
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
            try
            {
                var response = context.Response;
                response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                response.ContentType = Json;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception ex) { Console.WriteLine("reply failed: " + ex.Message); }
        }

        (int Status, string Body) Answer(string method, string path, string licenceSession, string body)
        {
            bool get = method == "GET", post = method == "POST";
            bool Is(string route) => string.Equals(path, route, StringComparison.OrdinalIgnoreCase);
            bool Under(string prefix) => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

            if (post && (Is("/api/license/login") || Is("/api/license/validate") || Is("/api/license/logout")))
                return (401, LicenceRefused);
            if (get && Under("/api/UserData/"))
                return (401, SignInRefused);
            if ((post && Is("/api/auth/revit/login")) || (get && Under("/api/auth/revit/login/")))
                return (401, SignInRefused);
            if ((post && Is("/api/revit/data")) || (get && Is("/api/revit/FinalResult")) || (post && Is("/api/revitBend/dataForBend")))
                return (403, Unpaid);
            if (get && Is("/api/updates/latest"))
                return (200, NoNewerVersion);
            if (post && Is("/api/error/log-plugin-error"))
            {
                lock (_errorLogs) _errorLogs.Add(body);
                Console.WriteLine("error log received:\n" + body);
                return (200, "{\"Success\":true}");
            }
            if (Is("/api/hubaroc/wsHubaroc"))   // no licence session can exist: refuse without the upgrade
                return (401, string.IsNullOrEmpty(licenceSession)
                    ? "{\"Success\":false,\"Message\":\"Unauthorized: X-License-Session missing.\"}"
                    : "{\"Success\":false,\"Message\":\"Unauthorized: unknown licence session.\"}");
            return (404, "{\"Success\":false,\"Message\":\"Not found.\"}");
        }

        public void Dispose()
        {
            var listener = _listener;
            _listener = null;
            try { listener?.Close(); } catch (Exception) { }
            _thread?.Join(2000);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5199;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out int p) && p >= 0 && p <= 65535)
                    port = p;
                else
                {
                    Console.Error.WriteLine("usage: VendorServer [--port N]   (default 5199; 0 picks a free port)");
                    return 2;
                }
            using var server = new Server();
            server.Start(port);
            Console.WriteLine("Vendor stand-in listening on " + server.Url + " (runs until stdin closes)");
            Console.In.ReadToEnd();
            return 0;
        }
    }
}
