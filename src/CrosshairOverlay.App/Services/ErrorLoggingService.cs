/*
 * Appends timestamped ERROR, WARNING and INFO entries to a per-day UTF-8 text file under the
 * user's ApplicationData folder, in CrosshairOverlay\Logs. Each public method builds an entry and
 * passes it to WriteLog. Any exception thrown while formatting or writing is swallowed, so logging
 * never reaches the caller. The constructor is not guarded, so a failure to create the directory
 * does propagate. The file name is fixed at construction, so an instance that lives past midnight
 * keeps writing to the earlier day's file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CrosshairOverlay.App.Services
{
    public sealed class ErrorLoggingService
    {
        /// <summary>
        /// The lock is static, so appends from every instance in the process are serialised onto
        /// the same file.
        /// </summary>
        private static readonly object _lock = new();
        private readonly string _logPath;

        public ErrorLoggingService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dir = Path.Combine(appData, "CrosshairOverlay", "Logs");
            Directory.CreateDirectory(dir);
            // The file name embeds the local date at construction as eight digits in year, month,
            // day order.
            _logPath = Path.Combine(dir, $"error_{DateTime.Now:yyyyMMdd}.log");
        }

        public void LogError(string context, Exception exception)
        {
            try
            {
                // An error entry spans three lines: the header with the exception type and
                // message, the stack trace, and a "---" separator. A null exception throws here,
                // and the catch below drops the entry.
                var message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ERROR in {context}: {exception.GetType().Name}: {exception.Message}\n" +
                             $"Stack Trace: {exception.StackTrace}\n" +
                             $"---\n";
                WriteLog(message);
            }
            catch
            {
                // Silent fail - don't crash during logging
            }
        }

        public void LogWarning(string context, string message)
        {
            try
            {
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] WARNING in {context}: {message}\n";
                WriteLog(logMessage);
            }
            catch
            {
                // Silent fail
            }
        }

        public void LogInfo(string context, string message)
        {
            try
            {
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] INFO in {context}: {message}\n";
                WriteLog(logMessage);
            }
            catch
            {
                // Silent fail
            }
        }

        private void WriteLog(string message)
        {
            lock (_lock)
            {
                // AppendAllText creates the file if it does not exist yet.
                File.AppendAllText(_logPath, message, Encoding.UTF8);
            }
        }
    }
}
