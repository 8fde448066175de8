/*
 * Builds a modeless WPF window entirely in code and drives three ways of registering the Python
 * MCP server with an AI app. Connect Claude Desktop asks for confirmation, backs up the desktop
 * client's JSON config, merges a "solvivo" server entry into it, and writes it back. The two copy
 * buttons put an equivalent terminal command or JSON snippet on the clipboard instead. All three
 * formats share the _python path and the "-I -m solvivo_mcp" arguments. Every action reports
 * through the _message line. Refresh rewrites the two status lines when the window loads and again
 * after each connect attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelmeBex
{
    // Small window: what SOLVIVO does with an AI app, one button to connect Claude
    // Desktop, a button for Claude Code, copyable JSON for anything else, and the
    // first question
    internal sealed class ConnectorWindow : Window
    {
        const string FirstPrompt =
            "Check my SOLVIVO setup, then find the clashes in my open Revit model and tell me " +
            "which ones SOLVIVO can fix.";

        /// <summary>
        /// Python executable path used as the server command in all three formats; only
        /// ConnectClaudeDesktop checks that the file exists.
        /// </summary>
        readonly string _python;
        readonly string _guide;
        /// <summary>
        /// Created once as fields so that Refresh can rewrite their text after they are placed in
        /// the layout.
        /// </summary>
        readonly TextBlock _revitStatus = Line();
        readonly TextBlock _claudeStatus = Line();
        readonly TextBlock _message = Line();

        public ConnectorWindow(string python, string guide)
        {
            _python = python;
            _guide = guide;
            Title = "SOLVIVO AI Connector";
            Width = 460;
            // The width is fixed at 460 and the height follows the content, so adding rows makes
            // the window taller.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            Background = Brushes.White;

            StackPanel layout = new StackPanel { Margin = new Thickness(18) };
            layout.Children.Add(new TextBlock
            {
                Text = "SOLVIVO AI Connector",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
            });
            layout.Children.Add(Line("Use SOLVIVO clash detection and Move/Bend resolution from " +
                "your own AI app (Claude, Cursor, VS Code...), and ask it to build the tools you need.",
                top: 4));

            layout.Children.Add(Header("Status"));
            layout.Children.Add(_revitStatus);
            layout.Children.Add(_claudeStatus);

            layout.Children.Add(Header("Connect your AI app"));
            layout.Children.Add(Button("Connect Claude Desktop", ConnectClaudeDesktop, primary: true));
            layout.Children.Add(Button("Copy the command for Claude Code", () =>
                Copy(ClaudeCodeCommand(), "Claude Code command copied. Paste it in a terminal.")));
            layout.Children.Add(Button("Copy the settings for Cursor / VS Code / other apps", () =>
                Copy(McpJson(), "MCP settings copied. Paste them into the app's MCP settings.")));

            layout.Children.Add(Header("Then ask your AI"));
            layout.Children.Add(Line("“" + FirstPrompt + "”"));
            layout.Children.Add(Button("Copy this first question",
                () => Copy(FirstPrompt, "Copied. Paste it into your AI app.")));
            layout.Children.Add(Button("Open the guide", OpenGuide));

            _message.Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216));
            _message.Margin = new Thickness(0, 10, 0, 0);
            layout.Children.Add(_message);
            layout.Children.Add(Line("Anything that spends SOLVIVO tokens, changes the model or " +
                "installs something is confirmed by you first. Every applied fix is one Ctrl+Z.",
                top: 12, size: 11, color: Brushes.Gray));
            Content = layout;
            // Refresh runs once the window has loaded rather than in the constructor. Its port
            // probe can wait up to 400 ms on the UI thread.
            Loaded += (sender, arguments) => Refresh();
        }

        void ConnectClaudeDesktop()
        {
            // Checked before the prompt so that a config entry is never written for a missing
            // executable.
            if (!File.Exists(_python))
            {
                _message.Text = "The SOLVIVO server is missing from this installation: " + _python;
                return;
            }
            string path = ClaudeDesktopConfigPath();
            MessageBoxResult ask = MessageBox.Show(this,
                "Add SOLVIVO to Claude Desktop?\n\nThis adds a \"solvivo\" entry to\n" + path +
                "\n(a backup is kept). Restart Claude Desktop afterwards.",
                "SOLVIVO AI Connector", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Cancel or closing the box leaves the config file untouched.
            if (ask != MessageBoxResult.OK) return;
            try
            {
                // A null parse result starts an empty object. A read or parse exception jumps to
                // the catch before any backup or write happens.
                Dictionary<string, object> config = File.Exists(path)
                    ? Json.ParseObject(File.ReadAllText(path)) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                // The backup is taken before the write. Because it is overwritten, only the latest
                // prior copy is kept: a second connect replaces the backup with the file that
                // already had the entry.
                if (File.Exists(path)) File.Copy(path, path + ".solvivo-backup", overwrite: true);
                object existing;
                // When mcpServers is missing or is not a JSON object (for example an array), a new
                // empty map replaces it and the old value is lost. Other top-level keys are kept.
                if (!(config.TryGetValue("mcpServers", out existing)
                        && existing is Dictionary<string, object> servers))
                {
                    servers = new Dictionary<string, object>();
                    config["mcpServers"] = servers;
                }
                // Indexer assignment replaces an existing "solvivo" entry instead of adding a
                // duplicate, while other servers stay in place.
                servers["solvivo"] = new Dictionary<string, object>
                {
                    ["command"] = _python,
                    ["args"] = new List<object> { "-I", "-m", "solvivo_mcp" },
                };
                // Creates the config folder when the client has never written one.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Json.Serialize(config));
                _message.Text = "Done. Quit Claude Desktop completely (tray icon > Quit), start it " +
                    "again, then ask the first question.";
            }
            catch (Exception error)
            {
                _message.Text = "Could not update Claude Desktop's settings: " + error.Message;
            }
            // Runs after success and after failure, so the status line reflects what is actually
            // on disk.
            Refresh();
        }

        void Copy(string text, string done)
        {
            // Clipboard errors are shown in the message line instead of propagating out of the
            // click handler.
            try { Clipboard.SetText(text); _message.Text = done; }
            catch (Exception error) { _message.Text = "Could not copy: " + error.Message; }
        }

        void OpenGuide()
        {
            // UseShellExecute lets the shell open the HTML guide with its default handler instead
            // of running it as an executable. A missing file ends up in the catch.
            try { Process.Start(new ProcessStartInfo(_guide) { UseShellExecute = true }); }
            catch (Exception error) { _message.Text = "Could not open the guide: " + error.Message; }
        }

        void Refresh()
        {
            // The link counts as running when anything accepts a TCP connection on local port
            // 5055; nothing else is checked.
            bool revit = Listening(5055);
            _revitStatus.Text = revit
                ? "✔  Revit link is running."
                : "✖  Revit link is not running yet (open a model).";
            // Connected only means the config's mcpServers object has a "solvivo" key; the entry's
            // command and arguments are not checked.
            bool claude = ClaudeDesktopHasSolvivo();
            _claudeStatus.Text = claude
                ? "✔  Claude Desktop is connected to SOLVIVO."
                : "•  Claude Desktop is not connected yet (optional: any MCP app works).";
        }

        /// <summary>
        /// Quotes the Python path so that paths with spaces survive the shell. Everything after
        /// "--" becomes the server command line.
        /// </summary>
        string ClaudeCodeCommand() =>
            @"claude mcp add solvivo -- """ + _python + @""" -I -m solvivo_mcp";

        /// <summary>
        /// Same entry shape that ConnectClaudeDesktop writes, wrapped in mcpServers so it pastes as
        /// a complete MCP config.
        /// </summary>
        string McpJson() => Json.Serialize(new Dictionary<string, object>
        {
            ["mcpServers"] = new Dictionary<string, object>
            {
                ["solvivo"] = new Dictionary<string, object>
                {
                    ["command"] = _python,
                    ["args"] = new List<object> { "-I", "-m", "solvivo_mcp" },
                },
            },
        });

        // The store (MSIX) and classic installers use different profile folders
        internal static string ClaudeDesktopConfigPath()
        {
            string packages = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            try
            {
                // Takes the first Packages subfolder matching "Claude_*" that contains
                // LocalCache\Roaming\Claude. Enumeration errors are swallowed and fall through to
                // the classic path.
                string store = Directory.Exists(packages)
                    ? Directory.GetDirectories(packages, "Claude_*")
                        .Select(p => Path.Combine(p, "LocalCache", "Roaming", "Claude"))
                        .FirstOrDefault(Directory.Exists) : null;
                if (store != null) return Path.Combine(store, "claude_desktop_config.json");
            }
            catch (Exception) {}
            // Returned even when the file does not exist, so ConnectClaudeDesktop creates it
            // there.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Claude", "claude_desktop_config.json");
        }

        static bool ClaudeDesktopHasSolvivo()
        {
            try
            {
                string path = ClaudeDesktopConfigPath();
                if (!File.Exists(path)) return false;
                Dictionary<string, object> config = Json.ParseObject(File.ReadAllText(path));
                // Reading, parsing, or a non-object mcpServers value all give false instead of an
                // error, so Refresh never throws.
                return config != null && config.TryGetValue("mcpServers", out var servers)
                    && servers is Dictionary<string, object> map && map.ContainsKey("solvivo");
            }
            catch (Exception) { return false; }
        }

        static bool Listening(int port)
        {
            try
            {
                // Waits at most 400 ms for the connection. A timeout returns false, and a refused
                // connection throws from Wait into the catch. The using block closes any
                // connection that was made.
                using (TcpClient client = new TcpClient())
                    return client.ConnectAsync("127.0.0.1", port).Wait(400) && client.Connected;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Also creates the three status fields with empty text. The defaults are a 2 px top
        /// margin, 13 pt size and black text.
        /// </summary>
        static TextBlock Line(string text = "", double top = 2, double size = 13, Brush color = null) =>
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0), FontSize = size, Foreground = color ?? Brushes.Black };

        static TextBlock Header(string text) => new TextBlock
        {
            Text = text, FontWeight = FontWeights.SemiBold, FontSize = 13,
            Margin = new Thickness(0, 14, 0, 2),
        };

        /// <summary>
        /// Wraps the Action in a Click handler; primary changes only the colors.
        /// </summary>
        static Button Button(string text, Action click, bool primary = false)
        {
            Button button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Background = primary
                    ? new SolidColorBrush(Color.FromRgb(37, 99, 235))
                    : new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                Foreground = primary ? Brushes.White : Brushes.Black,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            button.Click += (sender, arguments) => click();
            return button;
        }
    }
}
