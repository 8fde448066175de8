using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ProgressWindow
    {
        /// <summary>
        /// Runs the progress bar from 0 to 100 % over <paramref name="durationSeconds"/> while the server works,
        /// showing the elapsed time in the title. Ends early when the window is cancelled (<see cref="Cancel"/>)
        /// or closed. Safe to call from any thread.
        /// </summary>
        public async Task RunTimerAsync(int durationSeconds = 30)
        {
            if (durationSeconds < 1) durationSeconds = 1;
            CancellationToken token = Token;
            bool closed = false;
            EventHandler onClosed = (sender, e) => closed = true;
            Stopwatch watch = Stopwatch.StartNew();
            string baseTitle = "";

            try
            {
                Dispatcher.Invoke(() =>
                {
                    baseTitle = Title;
                    Closed += onClosed;
                });

                while (!token.IsCancellationRequested && !closed)
                {
                    double elapsed = watch.Elapsed.TotalSeconds;
                    int percent = (int)Math.Min(100, elapsed * 100 / durationSeconds);
                    Dispatcher.Invoke(() =>
                    {
                        if (closed) return;
                        ProgressBar.Maximum = 100;
                        ProgressBar.Value = percent;
                        Title = $"{baseTitle} - {(int)elapsed} s";
                    });
                    if (percent >= 100) break;
                    await Task.Delay(250, token);
                }
            }
            catch (OperationCanceledException)
            {
                // cancelled: stop quietly
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("ProgressWindow.RunTimerAsync: " + ex.Message);
            }
            finally
            {
                try { Dispatcher.Invoke(() => Closed -= onClosed); } catch (Exception) { }
            }
        }
    }
}
