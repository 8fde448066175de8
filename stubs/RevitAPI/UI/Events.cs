// Stand-in for the Revit API (RevitAPIUI.dll), external events: not Revit. Raise queues the
// event; the host runs the queued events on its API thread when it is idle (RaisePending).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public sealed class ExternalEvent : IDisposable
    {
        static readonly ConcurrentQueue<ExternalEvent> Queue = new ConcurrentQueue<ExternalEvent>();
        readonly IExternalEventHandler _handler;
        int _pending;
        volatile bool _disposed;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            Queue.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => _disposed = true;

        // Stand-in only: the host calls this when idle, on its API thread. Returns how many ran.
        public static int RaisePending(UIApplication app)
        {
            int count = 0;
            app.RaiseIdling();
            while (Queue.TryDequeue(out ExternalEvent raised))
            {
                Interlocked.Exchange(ref raised._pending, 0);
                if (raised._disposed) continue;
                count++;
                try { raised._handler.Execute(app); }
                catch (Exception error) { Console.WriteLine("External event " + raised._handler.GetName() + " failed: " + error); }
            }
            return count;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class RevitAPIPreEventArgs : EventArgs { }

    // The host raises Idling from its idle loop
    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : RevitAPIPreEventArgs
    {
        public string DialogId { get; }
        public int OverrideResult(int resultCode) => resultCode;
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs { }
}
