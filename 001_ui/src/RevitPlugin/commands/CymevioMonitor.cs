using System;
using Run;
using RevitPlugin.UI.Views.Samroc.EventHandlers;

namespace RevitPlugin.commands
{
    /// <summary>
    /// Asks the clash detection panel to run the local Cymevio detection again (after a model sync).
    /// </summary>
    public static class CymevioMonitor
    {
        public static event EventHandler<CymevioStartEventArgs> CymevioStartEventHandler;

        public static void RaiseCymevioStart()
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the loop cannot leave a null to invoke.
            EventHandler<CymevioStartEventArgs> handlers = CymevioStartEventHandler;
            if (handlers == null)
            {
                InputOutput.Log("CymevioMonitor: no clash detection panel is listening.");
                return;
            }

            // Each subscriber is called separately, so an exception in one is logged and the rest
            // still run.
            foreach (EventHandler<CymevioStartEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, new CymevioStartEventArgs());
                }
                catch (Exception ex)
                {
                    InputOutput.Log("CymevioMonitor: a CymevioStart subscriber failed: " + ex.Message);
                }
            }
        }
    }
}
