/*
 * Writes timestamped lines to a per-user log file, to the console and to an in-memory queue of
 * recent lines. Tail returns that queue's contents after the log and saved-photos folder paths.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace DropToPhone {
    internal static class AppLog {
        private const int MemoryLines = 400;
        private static readonly object FileGate = new object();
        private static readonly ConcurrentQueue<string> Recent = new ConcurrentQueue<string>();

        public static string DirectoryPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DropToPhone", "logs");

        public static string FilePath { get; } = Path.Combine(DirectoryPath, "app.log");

        public static string SavedPhotosPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DropToPhone");

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception ex = null) {
            // When an exception is given, its type name and message are appended to the text, and
            // its stack trace follows as a second ERROR line.
            Write("ERROR", ex == null ? message : $"{message} :: {ex.GetType().Name}: {ex.Message}");
            if (ex != null) Write("ERROR", ex.StackTrace ?? "(no stack)");
        }

        public static string Tail() {
            var buffer = Recent.ToArray();
            return "logFile=" + FilePath + Environment.NewLine +
                   "savedPhotos=" + SavedPhotosPath + Environment.NewLine +
                   "---" + Environment.NewLine +
                   string.Join(Environment.NewLine, buffer);
        }

        private static void Write(string level, string message) {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}";
            Recent.Enqueue(line);
            // Trimming after each enqueue keeps the queue near 400 lines; with concurrent writers
            // it can briefly hold a few more.
            while (Recent.Count > MemoryLines && Recent.TryDequeue(out _)) { }
            try {
                // A failed directory creation or append is dropped silently so logging never
                // throws to callers; the lock keeps lines from different threads of this process
                // from mixing within the file.
                Directory.CreateDirectory(DirectoryPath);
                lock (FileGate) {
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            } catch { }
            // Also mirror to the console.
            try {
                Console.WriteLine(line);
            } catch { }
        }
    }
}
