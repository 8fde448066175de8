/*
 * Runs a local HTTP endpoint that takes JSON chatbot requests and hands them to Revit. Start opens
 * the listener and loops on a background task, passing each connection to HandleRequestAsync on
 * its own task. Each request is deserialized, queued on the shared handler, and the external event
 * is raised so the handler runs in Revit's API context. Request types that return data get a
 * TaskCompletionSource whose completion the HTTP task awaits before writing the result; other
 * types are answered at once. Dispose cancels the loop and closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace MCP
{
    public sealed class ChatbotServer : IDisposable
    {
        private readonly ChatbotExternalEventHandler _handler;
        /// <summary>
        /// Raising this has Revit run the handler in its API context, which is why requests are
        /// queued here rather than executed.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        private readonly HttpListener _listener;
        /// <summary>
        /// Shared by the listen loop and Dispose; cancelling it makes the loop condition false.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Creates this instance.
        /// </summary>
        /// <param name="handler">The handler that processes queued requests.</param>
        /// <param name="externalEvent">The external event raised to run the handler.</param>
        public ChatbotServer(ChatbotExternalEventHandler handler, ExternalEvent externalEvent)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));

            _listener = new HttpListener();
            // Only requests addressed to localhost on port 5055 reach this listener.
            _listener.Prefixes.Add("http://localhost:5055/");
        }

        /// <summary>
        /// Starts this instance. 
        /// </summary>
        public void Start()
        {
            _listener.Start();
            // Not awaited: Start returns at once while the loop runs on a thread-pool task.
            Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Listens the loop.
        /// </summary>
        /// <param name="token">The token.</param>
        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Not awaited, so a slow Revit-side request does not hold up accepting the next
                // connection.
                _ = Task.Run(() => HandleRequestAsync(context), token);
            }
        }

        /// <summary>
        /// Handles the request.
        /// </summary>
        /// <param name="context">The context.</param>
        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            // The finally closes the response on every path, including the early 403 and 400
            // returns and exceptions.
            try
            {
                // Block browser-originated calls.
                if (context.Request.Headers["Origin"] != null ||
                    context.Request.Headers["Sec-Fetch-Site"] != null ||
                    context.Request.Headers["Sec-Fetch-Mode"] != null ||
                    !String.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) ||
                    !(context.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // Requests with browser headers (Origin, Sec-Fetch-*), any method other than
                    // POST, or a content type not starting with application/json get 403 with an
                    // empty body; a plain GET, for example, ends here.
                    context.Response.StatusCode = 403;
                    return;
                }

                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    body = await reader.ReadToEndAsync();
                }

                // A body of literal null deserializes to null and gets 400; malformed JSON throws,
                // and only the finally runs.
                ChatbotRequest request = JsonConvert.DeserializeObject<ChatbotRequest>(body);
                if (request == null)
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                // If this request returns a result, ensure the handler knows to complete a result waiter.
                if (request.Type == ChatbotActionType.GetData || request.Type == ChatbotActionType.MoveElement || request.Type == ChatbotActionType.ClashDetection || request.Type == ChatbotActionType.ExecutePluginCommand)
                {
                    // RunContinuationsAsynchronously keeps the await below from resuming inline on
                    // Revit's thread when the handler sets the result.
                    request.Completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                // Enqueue comes before Raise so the request is already queued when Revit runs the
                // handler.
                _handler.Enqueue(request);
                _externalEvent.Raise();

                if (request.Completion != null)
                {
                    // await the result produced on Revit's thread
                    try
                    {
                        // A faulted or cancelled completion lands in the catch below and is
                        // returned as a 500 JSON body carrying the exception message.
                        string result = await request.Completion.Task;
                        byte[] payload = Encoding.UTF8.GetBytes(result);
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "application/json";
                        // The length is the UTF-8 byte count, which can exceed the character count
                        // for non-ASCII results.
                        context.Response.ContentLength64 = payload.Length;
                        await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length);
                        return;
                    }
                    catch (Exception ex)
                    {
                        string err = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
                        byte[] payload = Encoding.UTF8.GetBytes(err);
                        context.Response.StatusCode = 500;
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = payload.Length;
                        await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length);
                        return;
                    }
                }
                else
                {
                    // For side-effecting actions, return minimal 200 immediately
                    context.Response.StatusCode = 200;
                    // This reply only confirms queueing; the action's outcome is not reported to
                    // the caller.
                    byte[] payload = Encoding.UTF8.GetBytes("{\"status\":\"queued\"}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length);
                    return;
                }
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Cancel comes before stopping the listener so the loop condition is false the next
            // time it is checked.
            _cts.Cancel();
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
            _cts.Dispose();
        }
    }
}
