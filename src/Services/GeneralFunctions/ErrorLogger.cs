/*
 * Writes errors to error_log.txt in the app-data folder and shows the ones the user must know
 * about. Logging never throws: with no folder set, or when the file can't be written, the entry is
 * dropped. CheckLogFileSize keeps the newest part of a log that has grown past its limit.
 */
using System.IO;

namespace Ultimate_Email_Manager.Services.GeneralFunctions
{
    public static class ErrorLogger
    {
        private const long MaxLogFileSize = 5 * 1024 * 1024;
        private static readonly object logLock = new();

        private static string? LogFilePath =>
            StorageFolder.AppdataFolder == null ? null : Path.Combine(StorageFolder.AppdataFolder, "error_log.txt");

        public static void LogError(Exception exception) => WriteEntry(exception.ToString());

        public static void LogErrorAndShowError(string message)
        {
            WriteEntry(message);
            CustomDialogService.ShowMessage(message);
        }

        public static void KnownError(string message) => CustomDialogService.ShowMessage(message);

        public static void KnownErrorAndLogError(string message, Exception exception)
        {
            WriteEntry(message + Environment.NewLine + exception);
            CustomDialogService.ShowMessage(message);
        }

        /// <summary>
        /// A log past the limit keeps only its newest half.
        /// </summary>
        public static void CheckLogFileSize()
        {
            try
            {
                var path = LogFilePath;
                if (path == null || !File.Exists(path)) return;
                lock (logLock)
                {
                    var info = new FileInfo(path);
                    if (info.Length <= MaxLogFileSize) return;
                    var text = File.ReadAllText(path);
                    File.WriteAllText(path, text.Substring(text.Length / 2));
                }
            }
            catch
            {
                // A log that can't be trimmed is left as it is.
            }
        }

        private static void WriteEntry(string text)
        {
            try
            {
                var path = LogFilePath;
                if (path == null) return;
                lock (logLock)
                {
                    File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must not throw.
            }
        }
    }
}
