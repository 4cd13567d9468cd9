/*
 * Writes timestamped log lines to a text file under the user's Documents folder and copies each
 * line to the debug output. Construction, and each later ResetLog, overwrites the file with a
 * session header of time, user, machine and OS details. Every helper formats a message shape and
 * type tag and passes it to Log, which holds a shared lock for each write. Write failures are
 * caught and sent to debug output, so a failed file write does not reach callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FLEXConvertor
{
    public class Logger
    {
        private string logFilePath;
        private bool loggingEnabled;
        private readonly object lockObject = new object();

        public Logger()
        {
            // The flag is set before InitializeLog because the header is written directly, but the
            // initialized line goes through Log, which returns at once while the flag is false.
            loggingEnabled = true;
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            logFilePath = Path.Combine(documentsPath, "FLEXConvertor", "FLEXConvertor_Log.txt");
            InitializeLog();
        }

        private void InitializeLog()
        {
            try
            {
                lock (lockObject)
                {
                    // Ensure directory exists
                    string directory = Path.GetDirectoryName(logFilePath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Always reset log on each run (fresh log)
                    string header = $"=== FLEXConvertor Log Session: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n" +
                                   $"User: {Environment.UserName}\n" +
                                   $"Machine: {Environment.MachineName}\n" +
                                   $"OS: {Environment.OSVersion}\n" +
                                   $"64-bit: {Environment.Is64BitProcess}\n" +
                                   $"-------------------------------------------------------\n";
                    
                    // WriteAllText replaces any earlier file, so each session starts empty. The
                    // Log call below takes the same lock again, which a C# lock allows on the same
                    // thread.
                    File.WriteAllText(logFilePath, header);
                    Log("Logger initialized successfully", "INFO");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Log initialization failed: {ex.Message}");
            }
        }

        public void ResetLog()
        {
            InitializeLog();
        }

        public void Log(string message, string type = "INFO")
        {
            // The flag is checked before taking the lock, so disabled logging skips the file
            // entirely.
            if (!loggingEnabled) return;

            lock (lockObject)
            {
                try
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // PadRight(7) aligns the tag column, so "INFO" becomes "INFO" plus three
                    // spaces. Every tag this class passes has at most seven characters.
                    string logEntry = $"[{timestamp}] [{type.PadRight(7)}] {message}";
                    
                    // Ensure directory exists
                    string directory = Path.GetDirectoryName(logFilePath);
                    // The directory is checked again on each write, so logging resumes if the
                    // folder is deleted after startup.
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
                    
                    // Also output to debug console
                    Debug.WriteLine(logEntry);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Logging failed: {ex.Message}");
                }
            }
        }

        public async Task LogAsync(string message, string type = "INFO")
        {
            if (!loggingEnabled) return;

            // Runs the same synchronous Log on a thread-pool thread, and the lock keeps its writes
            // from interleaving with other writes.
            await Task.Run(() => Log(message, type));
        }

        // Log method entry
        public void LogMethodEntry(string methodName, string className, params object[] parameters)
        {
            // The parameters are joined with commas, so ("a.txt", 3) gives "Parameters: a.txt, 3",
            // and an empty list gives "No parameters".
            string paramString = parameters.Length > 0 ? $"Parameters: {string.Join(", ", parameters)}" : "No parameters";
            Log($"{className}.{methodName} - ENTRY - {paramString}", "METHOD");
        }

        // Log method exit
        public void LogMethodExit(string methodName, string className, string result = "Completed")
        {
            Log($"{className}.{methodName} - EXIT - {result}", "METHOD");
        }

        // Log error
        public void LogError(string methodName, string className, Exception ex, string context = "")
        {
            // The context suffix is added only for non-empty context; otherwise the line ends
            // right after the exception message.
            string contextInfo = string.IsNullOrEmpty(context) ? "" : $" - Context: {context}";
            Log($"{className}.{methodName} - ERROR: {ex.GetType().Name}: {ex.Message}{contextInfo}", "ERROR");
        }

        // Log warning
        public void LogWarning(string methodName, string className, string warning)
        {
            Log($"{className}.{methodName} - WARNING: {warning}", "WARN");
        }

        // Log info
        public void LogInfo(string methodName, string className, string info)
        {
            Log($"{className}.{methodName} - {info}", "INFO");
        }

        // Log user action
        public void LogUserAction(string action, string details = "")
        {
            string detailsInfo = string.IsNullOrEmpty(details) ? "" : $" - {details}";
            Log($"USER ACTION: {action}{detailsInfo}", "ACTION");
        }

        // Log file path
        public string GetLogFilePath()
        {
            return logFilePath;
        }

        // Enable/disable logging
        public void EnableLogging(bool enable)
        {
            loggingEnabled = enable;
            // The flag is set first, so disabling writes nothing here, because Log sees the flag
            // off and returns. Only "Logging enabled" ever reaches the file.
            Log($"Logging {(enable ? "enabled" : "disabled")}", "SYSTEM");
        }
    }
}
