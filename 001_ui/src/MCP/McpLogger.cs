/*
 * Appends one line per call to a single log file named from the time the class is first used,
 * recording the current time, the caller's source file name, line and member, and the message. One
 * lock orders the writes, and any exception is swallowed and reported as false, so logging never
 * throws into callers.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace MCP
{
    internal static class McpLogger
    {
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Fixed folder under the machine-wide application data folder; it is created again on each
        /// write if missing.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolnetroAI",
            "log"
        );

        private static readonly string LogFilePath = Path.Combine(
            LogDirectory,
            $"MCP_{DateTime.Now:yyyyMMdd_HHmmss}.log"
        );

        public static bool Log(
            string message,
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string memberName = "")
        {
            try
            {
                string fileName = Path.GetFileName(filePath);

                string logLine =
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | " +
                    $"File: {fileName} | Line: {lineNumber} | " +
                    $"Method: {memberName} | Message: {message}";

                lock (WriteLock)
                {
                    Directory.CreateDirectory(LogDirectory);

                    // Opened and closed on every write, with ReadWrite sharing so the file can be
                    // read while logging continues; no byte-order mark is written.
                    using (FileStream stream = new FileStream(
                        LogFilePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        writer.WriteLine(logLine);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
