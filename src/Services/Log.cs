/*
 * Appends error entries to a daily log file under the user directory, deletes log files older than
 * 30 days, and swallows any failure so that logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace BelbeZa.Haushaltsplan.Services
{
    public static class Log
    {
        private static readonly object Gate = new();
        public static string DirectoryPath => Path.Combine(AppSettings.UserDirectory, "Logs");
        public static void Error(string context, Exception? exception)
        {
            try
            {
                // The lock serializes writes and cleanup between threads of this process.
                lock (Gate)
                {
                    Directory.CreateDirectory(DirectoryPath);
                    string path = Path.Combine(DirectoryPath, DateTime.Today.ToString("yyyy-MM-dd") + ".log");
                    // Each entry is an ISO "O" timestamp with the context, followed by the
                    // exception text; a null exception leaves an empty line.
                    File.AppendAllText(path, DateTime.Now.ToString("O") + " " + context + Environment.NewLine + exception + Environment.NewLine, Encoding.UTF8);
                    foreach (var old in Directory.GetFiles(DirectoryPath, "*.log")) if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-30)) File.Delete(old);
                }
            }
            catch { }
        }
    }
}
