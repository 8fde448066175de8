/*
 * Lets the user cancel a running clash resolution once. The first request disables the stop
 * button, logs the request and starts a background send of a "cancelResolution" message over the
 * session's WebSocket. The send waits for the session's send lock, checks that the connection is
 * open and records success in a flag. Callers poll IsResolveCancellationRequested to learn that a
 * cancel was asked for. Both flags are volatile because they are read and written from both the UI
 * thread and the asynchronous send.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using RevitPlugin.UI.Views.Samroc.helpers;

namespace RevitPlugin.UI.Views.Samroc.components.ResolutionCancel
{
    /// <summary>
    /// Handles manual cancellation of a running clash resolution job.
    /// </summary>
    public class ResolutionCancelClass
    {
        private readonly HubarocSessionManager _sessionManager;
        private readonly Button _stopButton;
        private volatile bool _isResolveCancellationRequested;
        private volatile bool _isResolveCancellationDataSent;

        public ResolutionCancelClass(HubarocSessionManager sessionManager, Button stopButton)
        {
            _sessionManager = sessionManager;
            _stopButton = stopButton;
        }

        public void EnableStopButton()
        {
            SetStopButtonEnabled(true);
        }

        public void DisableStopButton()
        {
            SetStopButtonEnabled(false);
        }

        public bool IsResolveCancellationRequested() => _isResolveCancellationRequested;

        public void RequestCancel()
        {
            OnResolutionCancelRequested();
        }

        private void SetStopButtonEnabled(bool isEnabled)
        {
            if (_stopButton == null) return;

            // The button may only be touched on its own dispatcher thread, so calls from other
            // threads go through a synchronous Invoke that blocks until the UI thread applies the
            // change.
            if (_stopButton.Dispatcher.CheckAccess())
            {
                _stopButton.IsEnabled = isEnabled;
                return;
            }

            _stopButton.Dispatcher.Invoke(() => _stopButton.IsEnabled = isEnabled);
        }

        private void OnResolutionCancelRequested()
        {
            // The request flag is never cleared here, so later calls return at once and start no
            // new send, even if the first send failed.
            if (_isResolveCancellationRequested) return;

            _isResolveCancellationRequested = true;
            DisableStopButton();
            Run.InputOutput.Log("Clash resolution cancel requested by user.");

            if (!_isResolveCancellationDataSent)
            {
                // Fire-and-forget: the caller is not held up by the network send, and the task
                // handles its own errors.
                _ = SendCancelResolutionMessageAsync();
            }
        }

        private async Task SendCancelResolutionMessageAsync()
        {
            if (_isResolveCancellationDataSent) return;
            try
            {
                // Waits at most five seconds for the shared send lock, so this message is not
                // written while another sender holds it; on timeout it logs and gives up.
                if (!await _sessionManager.WsSendLock.WaitAsync(TimeSpan.FromSeconds(5)))
                {
                    Run.InputOutput.Log("Could not acquire WebSocket send lock to send cancelResolution.");
                    return;
                }

                try
                {
                    if (!Resolve.IsConnectionOpen(_sessionManager))
                    {
                        Run.InputOutput.Log("WebSocket is not open. Unable to send cancelResolution.");
                        return;
                    }

                    await RevitPlugin.UI.Views.Samroc.helpers.HubarocWebSocketManager.SendJsonAsync(
                        "cancelResolution",
                        _sessionManager.Ws,
                        _sessionManager.WsCts.Token);

                    // Set only after SendJsonAsync completes, so an exception during the send
                    // leaves it false.
                    _isResolveCancellationDataSent = true;
                    Run.InputOutput.Log("cancelResolution sent to server.");
                }
                finally
                {
                    // Released in finally, and only after a successful WaitAsync, which keeps the
                    // lock count balanced on every exit path.
                    _sessionManager.WsSendLock.Release();
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error sending cancelResolution: {ex.Message}");
                _isResolveCancellationDataSent = false;
            }
        }
    }
}
