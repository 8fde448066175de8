using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Run
{
    /// <summary>
    /// Represents a ceiling with a bounding box defined by its minimum and maximum X, Y, Z coordinates.
    /// </summary>
    public class Ceiling
    {
        /// <summary>
        /// The minimum X coordinate of the ceiling's bounding box.
        /// </summary>
        public double MinX;

        /// <summary>
        /// The minimum Y coordinate of the ceiling's bounding box.
        /// </summary>
        public double MinY;

        /// <summary>
        /// The minimum Z coordinate of the ceiling's bounding box.
        /// </summary>
        public double MinZ;

        /// <summary>
        /// The maximum X coordinate of the ceiling's bounding box.
        /// </summary>
        public double MaxX;

        /// <summary>
        /// The maximum Y coordinate of the ceiling's bounding box.
        /// </summary>
        public double MaxY;

        /// <summary>
        /// The maximum Z coordinate of the ceiling's bounding box.
        /// </summary>
        public double MaxZ;

        /// <summary>
        /// The unique identifier for the ceiling.
        /// </summary>
        public string id;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ceiling"/> class.
        /// </summary>
        public Ceiling() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Ceiling"/> class with specified parameters.
        /// </summary>
        /// <param name="id">The unique identifier for the ceiling.</param>
        /// <param name="MinX">The minimum X coordinate of the ceiling's bounding box.</param>
        /// <param name="MinY">The minimum Y coordinate of the ceiling's bounding box.</param>
        /// <param name="MinZ">The minimum Z coordinate of the ceiling's bounding box.</param>
        /// <param name="MaxX">The maximum X coordinate of the ceiling's bounding box.</param>
        /// <param name="MaxY">The maximum Y coordinate of the ceiling's bounding box.</param>
        /// <param name="MaxZ">The maximum Z coordinate of the ceiling's bounding box.</param>
        public Ceiling(string id, double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
        {
            // Values are stored as given, with no reordering, so a Min above its Max is kept
            // unchanged.
            this.id = id;
            this.MinX = MinX;
            this.MinY = MinY;
            this.MinZ = MinZ;
            this.MaxX = MaxX;
            this.MaxY = MaxY;
            this.MaxZ = MaxZ;
        }
    }

    /// <summary>
    /// Static logging helpers that forward to MCP.McpLogger. Each call is prefixed with the
    /// caller's line number, file name and member name, which the compiler fills in through the
    /// caller-info attributes at the call site.
    /// </summary>
    class InputOutput
    {
        /// <summary>
        /// Name of the user logged into the windows user
        /// </summary>
        public static string systemUser = Environment.UserName;

        /// <summary>
        /// Serializes file writes from different threads in this process, so concurrent lines do
        /// not interleave within one file.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Debugger event logs file path
        /// </summary>
        private static readonly string DebuggerFilepath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        $"SolnetroAI/log/SOLVIVO_Log_{DateTime.Now:yyyyMMdd_HHmmss}.log"
    );

        /// <summary>
        /// Coordinates of the centerline
        /// </summary>
        private static readonly string CSVFilepath = $"C:/Users/{systemUser}/Downloads/Coordinates_Solvivo.csv";

        /// <summary>
        /// Write messages to the log
        /// </summary>
        /// <param name="messages">alert message</param>
        public static void Log(string messages, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // Keeps only the text after the last backslash, e.g. "C:\src\Run\Ceiling.cs" gives
            // "Ceiling.cs". An empty path splits into one empty string, so Last() returns ""
            // rather than throwing.
            string[] parts = filePath.Split('\\');
            string filename = parts.Last();

            MCP.McpLogger.Log($"Line: {lineNumber}, File: {filename}, Method: {memberName}, Message: {messages}");
        }

        /// <summary>
        /// Write warnings to the log
        /// </summary>
        /// <param name="messages">warning</param>
        public static void Warn(string messages, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            string[] parts = filePath.Split('\\');
            string filename = parts.Last();
            MCP.McpLogger.Log($"[WARN]: Line: {lineNumber}, File: {filename}, Method: {memberName}, Message: {messages}");
        }

        /// <summary>
        /// Write errors to the log
        /// </summary>
        /// <param name="messages">error thrown</param>
        public static void Error(string messages, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            string[] parts = filePath.Split('\\');
            string filename = parts.Last();

            MCP.McpLogger.Log($"ERROR: Line: {lineNumber}, File: {filename}, Method: {memberName}, Message: {messages}");
        }

        /// <summary>
        /// Write user queries to the log
        /// </summary>
        /// <param name="messages">User query</param>
        public static void LogHubarocCore(string messages, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            string[] parts = filePath.Split('\\');
            string filename = parts.Last();
            MCP.McpLogger.Log($"USER QUERY: Line: {lineNumber}, File: {filename}, Method: {memberName}, Message: {messages}");
        }

        /// <summary>
        /// Write an exception to the log
        /// </summary>
        /// <param name="messages">Alert message</param>
        /// <param name="exception">Exception thrown</param>
        public static void Log(string messages, Exception exception, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // This overload has no caller file path, so the line shows no file name. The exception
            // must not be null, since its Message and StackTrace are read directly.
            MCP.McpLogger.Log($"Line: {lineNumber}, Method: {memberName}, Message: {messages}, Exception: {exception.Message}, StackTrace: {exception.StackTrace}");
        }

        public static void ClearFile()
        {
        }

        private static void WriteLogLine(string message, string path)
        {
            lock (LogLock)
            {
                // FileMode.Append creates a missing file but not a missing folder, so the folder
                // must exist before the stream is opened.
                EnsureLogDirectoryExists(path);
                // FileShare.ReadWrite lets other readers or writers keep the log open while this
                // line is appended.
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.WriteLine(message);
                }
            }
        }
        private static void EnsureLogDirectoryExists(string path)
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            // GetDirectoryName returns null or empty for a root or a bare file name. Creation is
            // skipped then.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        private const string ClearLogCommand = "\f_CLEAR_LOG_";

    }
}
