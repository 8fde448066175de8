using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace BelmeBex
{
    // The local service that lets a user copilot apply a planned Move/Bend to
    // the model. Requests are handed over through an ExternalEvent, so Revit
    // runs them on its own API thread.
    //
    // Port: tries 5056 first, then 5057-5065.
    internal sealed class MoveApplyService : IDisposable
    {
        public const int FirstPort = 5056;
        const int PortCount = 10;

        HttpListener _listener;
        readonly ExternalEvent _event;
        readonly ApplyHandler _handler = new ApplyHandler();
        readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public int Port { get; private set; }

        public MoveApplyService()
        {
            _event = ExternalEvent.Create(_handler);
        }

        // Per-instance identity, so an AI copilot client can discover which
        // Revit sessions it can reach and ask the right one
        internal static string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeBex");

        /// <summary>
        /// The file is named by process id, so several Revit sessions each keep their own file.
        /// </summary>
        static string InstanceFile => Path.Combine(DataDir, "instances",
            System.Diagnostics.Process.GetCurrentProcess().Id + ".json");

        public static string HostName { get; set; } = "BelmeBex";

        public void Start(string revitVersion)
        {
            // With PortCount 10, this tries ports 5056 through 5065 inclusive. The first port that
            // starts wins.
            for (int port = FirstPort; port < FirstPort + PortCount; port++)
            {
                HttpListener candidate = new HttpListener();
                candidate.Prefixes.Add("http://localhost:" + port + "/");
                try
                {
                    candidate.Start();
                    _listener = candidate;
                    Port = port;
                    break;
                }
                catch (HttpListenerException)
                {
                    // A candidate that failed to start is closed before the next port is tried.
                    candidate.Close();
                }
            }
            if (_listener == null)
            {
                Log("Could not start the apply service: ports " + FirstPort + "-" + (FirstPort + PortCount - 1) + " are all in use.");
                return;
            }
            // The loop starts before the discovery file is written, so the service answers even if
            // the write fails.
            Task.Run(() => AcceptLoop(_cts.Token));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InstanceFile));
                File.WriteAllText(InstanceFile, Json.Serialize(new Dictionary<string, object>
                {
                    ["port"] = Port,
                    ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id,
                    ["revit"] = revitVersion,
                    ["host"] = HostName,
                    ["started"] = DateTime.UtcNow.ToString("o"),
                }));
            }
            catch (Exception) { /* discovery file is best-effort */ }
            Log("Apply service listening on port " + Port + " (Revit " + revitVersion + ")");
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { if (_listener != null && _listener.IsListening) _listener.Stop(); _listener?.Close(); }
            catch (Exception) { /* shutting down */ }
            // Removing the file stops clients from discovering a closed session.
            try { File.Delete(InstanceFile); } catch (Exception) { /* best-effort */ }
            _event.Dispose();
        }

        async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { break; }
                // Each request runs on its own task, so one waiting up to 10 minutes for Revit
                // does not stop new requests from being accepted.
                _ = Task.Run(() => Handle(context));
            }
        }

        // A localhost service is reachable from any webpage, so requests carrying
        // browser headers are refused: a browser always stamps cross-site requests
        // with Origin or Sec-Fetch-* headers, which the AI tool never sends.
        // POST bodies must be JSON and within the size limit.
        internal static string Refusal(HttpListenerRequest request)
        {
            // Browser headers are checked before the method, so even a browser GET is refused.
            if (request.Headers["Origin"] != null || request.Headers["Sec-Fetch-Site"] != null
                || request.Headers["Sec-Fetch-Mode"] != null)
                return "Requests from web browsers are not accepted.";
            // A GET to any path returns the status object.
            if (request.HttpMethod == "GET") return null;
            if (request.HttpMethod != "POST") return "Only GET and POST are accepted.";
            if (!(request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                return "POST requests must be application/json.";
            // The limit is 536870912 = 512 × 1024 × 1024 bytes. A body of unknown length reports
            // -1 and passes this check.
            if (request.ContentLength64 > 536870912L) return "Request too large.";
            return null;
        }

        async Task Handle(HttpListenerContext context)
        {
            int status = 200;
            Dictionary<string, object> result;
            try
            {
                string refusal = Refusal(context.Request);
                if (refusal != null)
                {
                    status = 403;
                    result = Error(refusal);
                    Log("Refused a " + context.Request.HttpMethod + " request: " + refusal);
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    result = new Dictionary<string, object>
                    {
                        ["success"] = true,
                        ["service"] = "BelmeBex apply service",
                        ["host"] = HostName,
                        ["applyDll"] = ApplyLoader.Describe(),
                        ["listener"] = ListenerHost.Status,
                        ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id,
                    };
                }
                else if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/apply-move")
                {
                    status = 404;
                    result = Error("Unknown path " + context.Request.Url.AbsolutePath);
                }
                else
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = await reader.ReadToEndAsync();
                    Dictionary<string, object> request = Json.ParseObject(body);
                    // A body without a string "action" of "show-elements", including one that
                    // parses to null, goes to the apply path unchanged.
                    object action = request == null ? null
                        : request.TryGetValue("action", out var value) ? value : null;
                    // Showing elements uses the API (pan/zoom + selection), not
                    // the apply path
                    ApplyJob job = action as string == "show-elements"
                        ? new ApplyJob(app => RevitShow.Show(app,
                            (((request.TryGetValue("uids", out var uids) ? uids : null) as List<object>)
                                ?? new List<object>()).ConvertAll(uid => Convert.ToString(uid))))
                        : new ApplyJob(body);
                    // The job is enqueued before Raise so that Execute finds it when it runs.
                    _handler.Jobs.Enqueue(job);
                    _event.Raise();
                    // The 10-minute wait races the handler for the job. On timeout, setting
                    // Claimed first makes Execute skip the job, so a request already answered as
                    // failed is never applied later. If Execute has already claimed it, the
                    // exchange returns 1 and the result is awaited instead.
                    result = await Task.WhenAny(job.Done.Task,
                        Task.Delay(TimeSpan.FromMinutes(10))) == (Task)job.Done.Task
                        || Interlocked.Exchange(ref job.Claimed, 1) != 0
                        ? await job.Done.Task
                        : Error("Revit did not run the request within 10 minutes. Close any open dialog in Revit and try again.");
                }
            }
            catch (Exception error)
            {
                // Parse errors and other failures in this block become 400 with the exception
                // message.
                status = 400;
                result = Error(error.Message);
            }

            byte[] bytes;
            try
            {
                bytes = Encoding.UTF8.GetBytes(Json.Serialize(result));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            finally
            {
                // The response is closed even if serializing or writing fails, so the client is
                // not left waiting.
                context.Response.Close();
            }
        }

        // Runs the given work on Revit's API thread, like the apply path.
        public Task<Dictionary<string, object>> RunInRevitAsync(Func<UIApplication, Dictionary<string, object>> work)
        {
            // Unlike the HTTP path, this has no timeout and no claiming. The returned task
            // completes only when Execute runs the job.
            ApplyJob job = new ApplyJob(work);
            _handler.Jobs.Enqueue(job);
            _event.Raise();
            return job.Done.Task;
        }

        static Dictionary<string, object> Error(string message) => new Dictionary<string, object>
        {
            ["success"] = false,
            ["error"] = message,
        };

        internal static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "apply.log"),
                    DateTime.Now.ToString("HH:mm:ss ") + message + Environment.NewLine);
            }
            catch (Exception) { /* logging must never fail the caller */ }
        }

        sealed class ApplyJob
        {
            public readonly string Body;
            public readonly Func<UIApplication, Dictionary<string, object>> Work;
            public int Claimed;
            /// <summary>
            /// Continuations run off Revit's API thread, so an awaiting Handle does not resume
            /// inside Execute.
            /// </summary>
            public readonly TaskCompletionSource<Dictionary<string, object>> Done =
                new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            public ApplyJob(string body) { Body = body; }
            public ApplyJob(Func<UIApplication, Dictionary<string, object>> work) { Work = work; }
        }

        // Runs on Revit's API thread
        sealed class ApplyHandler : IExternalEventHandler
        {
            public readonly ConcurrentQueue<ApplyJob> Jobs = new ConcurrentQueue<ApplyJob>();

            public string GetName() => HostName;

            public void Execute(UIApplication app)
            {
                // The whole queue is drained, so one Execute covers jobs enqueued by several Raise
                // calls.
                while (Jobs.TryDequeue(out ApplyJob job))
                {
                    // This skips jobs that a timed-out HTTP request has already claimed. Such a
                    // job never runs its work and never completes Done.
                    if (Interlocked.Exchange(ref job.Claimed, 1) != 0) continue;
                    try
                    {
                        if (job.Work != null)
                        {
                            job.Done.TrySetResult(job.Work(app));
                            continue;
                        }
                        Autodesk.Revit.DB.Document document = app.ActiveUIDocument?.Document;
                        if (document == null)
                        {
                            job.Done.TrySetResult(Error("No model is open in Revit."));
                            continue;
                        }
                        string response = ApplyLoader.Run(document, job.Body);
                        job.Done.TrySetResult(Json.ParseObject(response));
                    }
                    catch (Exception error)
                    {
                        // The log gets the full exception, while the caller gets only its message.
                        Log("Apply failed: " + error);
                        job.Done.TrySetResult(Error(error.Message));
                    }
                }
            }
        }
    }
}
