/*
 * Starts the add-in's parts when Revit loads it and stops them on exit. Startup first starts the
 * apply service with the running Revit version, then starts the listener from the "listener"
 * folder beside the assembly, then adds the ribbon button only when Settings.Ribbon is true. Each
 * step has its own try/catch that logs the error and moves on, so one failure does not block the
 * others. The service instance is kept in a field so shutdown can dispose it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelmeBex
{
    // The AI Connector add-in: starts the apply service and the listener, and
    // adds the ribbon button when the settings ask for it.
    public class ConnectorApp : IExternalApplication
    {
        /// <summary>
        /// Stays null when the constructor throws; if only Start throws, the instance is kept and
        /// OnShutdown still disposes it.
        /// </summary>
        MoveApplyService _service;

        /// <summary>
        /// Directory of the loaded add-in assembly; the listener folder and Settings paths are
        /// resolved against it.
        /// </summary>
        internal static string Folder =>
            Path.GetDirectoryName(typeof(ConnectorApp).Assembly.Location);

        public Result OnStartup(UIControlledApplication application)
        {
            // HostName is static, so it is set before the service is constructed or started.
            MoveApplyService.HostName = "WelneLia";
            try
            {
                _service = new MoveApplyService();
                _service.Start(application.ControlledApplication.VersionNumber);
            }
            catch (Exception error)
            {
                MoveApplyService.Log("Connector: apply service not started: " + error);
            }
            try { ListenerHost.Start(Path.Combine(Folder, "listener")); }
            catch (Exception error) { MoveApplyService.Log("Connector: listener not started: " + error); }
            try { if (Settings.Ribbon) AddButton(application); }
            catch (Exception error) { MoveApplyService.Log("Connector: ribbon button not added: " + error); }
            // Reports success even when every step above failed; failures show up only in the log.
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The null-conditional is needed because _service stays null when construction threw.
            _service?.Dispose();
            ListenerHost.Stop();
            return Result.Succeeded;
        }

        static void AddButton(UIControlledApplication application)
        {
            RibbonPanel panel = application.CreateRibbonPanel("SOLVIVO AI");
            // Revit uses the assembly path and the command's full type name to load
            // ShowConnectorWindow when the button is clicked.
            PushButtonData button = new PushButtonData(
                "SolvivoAiConnector", "SOLVIVO\nAI",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowConnectorWindow).FullName)
            {
                ToolTip = "Connect your AI app (Claude, Cursor, VS Code...) to SOLVIVO clash detection and resolution.",
                LongDescription = "Shows whether SOLVIVO is ready, connects Claude Desktop in one "
                                + "click, and copies the settings for other AI apps. Then ask your "
                                + "AI to find and fix clashes, or to build your own SOLVIVO tools.",
                AvailabilityClassName = typeof(ConnectorAlwaysAvailable).FullName,
                LargeImage = Logo(32),
                Image = Logo(16),
            };
            // F1 on the ribbon button opens the setup guide in the browser when it shipped
            if (File.Exists(Settings.Guide))
                button.SetContextualHelp(new ContextualHelp(
                    ContextualHelpType.Url, new Uri(Settings.Guide).AbsoluteUri));
            panel.AddItem(button);
        }

        static BitmapSource Logo(int size)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // When no resource has this manifest name, the stream is null, so Logo returns null
            // and the button has no icon.
            using (Stream stream = assembly.GetManifestResourceStream("WelneLia.logo.png"))
            {
                if (stream == null) return null;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                image.DecodePixelWidth = size;
                // OnLoad decodes the whole image during EndInit, which is required because the
                // using block disposes the stream right after. Freeze makes the bitmap read-only
                // so Revit can use it from any thread. DecodePixelWidth gives a 32 px LargeImage
                // and a 16 px Image.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }

}
