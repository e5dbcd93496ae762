/*
 * Appends timestamped messages and exception stack traces to one text file under the user's local
 * application data folder. Every public entry point ends in the private LogExceptionAsync, which
 * chains each write behind the previous one through a shared completion source, so entries keep
 * call order and do not interleave. Log and LogException start that work without awaiting it, and
 * errors inside logging are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 4014

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class Logging
    {
        private static string s_appLogFilePath;
        private static TaskCompletionSource<object> s_appLogTcs;

        private static string AppLogFilePath
        {
            get
            {
                // The path is computed once and cached, so a long-running process keeps writing to
                // the file named at its first log call.
                if (!string.IsNullOrEmpty(s_appLogFilePath)) return s_appLogFilePath;
                var localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The sortable "s" pattern yyyy-MM-ddTHH:mm:ss loses its dashes and its T, and
                // only the text before the first colon is kept, giving yyyyMMddHH: one file name
                // per hour of first use.
                var time = DateTime.Now.ToString("s").Replace("-", string.Empty).Replace("T", string.Empty).Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[0];
                s_appLogFilePath = Path.Combine(localPath, "RallaVik DMF", "Tracing", "UpdateListView", "Logs", $"AppLog_{time}.txt");

                return s_appLogFilePath;
            }
        }

        internal static void Log(string message)
        {
            LogAsync(message);
        }

        internal static async Task LogAsync(string message)
        {
            await LogExceptionAsync(message, string.Empty);
        }

        internal static void LogException(Exception ex)
        {
            LogExceptionAsync(ex);
        }

        internal static async Task LogExceptionAsync(Exception ex)
        {
            await LogExceptionAsync(ex.Message, ex.StackTrace);
        }

        private static async Task LogExceptionAsync(string exceptionMessage, string stackTrace)
        {
            var appLogTcs = new TaskCompletionSource<object>();
            try
            {
                // Each write waits for the previous one's completion source, which keeps lines
                // from separate calls from interleaving in the file. The swap is atomic, so each
                // call waits on its own predecessor and completes only its own source.
                var previousTcs = Interlocked.Exchange(ref s_appLogTcs, appLogTcs);
                if (previousTcs != null) await previousTcs.Task;
                // If the folder or file cannot be created the entry is dropped; the finally block
                // still completes this call's source, which lets the next writer proceed.
                if (!EnsureLogFile(AppLogFilePath)) return;
                using (var writer = File.AppendText(AppLogFilePath))
                {
                    await writer.WriteLineAsync($"{DateTime.Now:s} {exceptionMessage}");
                    if (!string.IsNullOrWhiteSpace(stackTrace)) await writer.WriteLineAsync(stackTrace);
                }
            }
            catch
            {
                // ignored
            }
            finally { appLogTcs.SetResult(null); }
        }

        /// <summary>
        /// Creates missing parent folders and an empty file; any exception gives false instead of
        /// propagating.
        /// </summary>
        private static bool EnsureLogFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath)) return true;
                var fileInfo = new FileInfo(filePath);
                fileInfo.Directory?.Create();
                File.WriteAllText(fileInfo.FullName, string.Empty);
                return File.Exists(filePath);
            }
            catch { return false; }
        }
    }
}
