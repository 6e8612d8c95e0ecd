using System;
using System.IO;

namespace LiveEntranceDownloader {
    /// <summary>
    /// One time-stamped line per event, appended to a file in the program's data folder (the one
    /// InstallerPayloadCache uses). It is written from catch blocks and worker threads, so it never
    /// throws: a log that cannot be written is skipped rather than hiding the original error.
    /// </summary>
    static class DownloadDiagnosticLog {
        static readonly object gate = new object();
        internal static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "live-entrance-zh-subscriber-updater", "downloader.log"); }
        }
        internal static void Write(string name, string detail) {
            try {
                // Line breaks in the detail are flattened so that every event stays on one line.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + name + " " + (detail ?? "").Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
                lock (gate) { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.AppendAllText(FilePath, line); }
            } catch (Exception) { }
        }
        /// <summary>
        /// The type and message of the exception and of each inner one, outermost first.
        /// </summary>
        internal static string Describe(Exception error) {
            string text = "";
            for (Exception current = error; current != null; current = current.InnerException) text += (text.Length == 0 ? "" : " <- ") + current.GetType().Name + ": " + current.Message;
            return text;
        }
    }
}
