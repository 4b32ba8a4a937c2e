/*
 * Appends timestamped, levelled lines to lannovik_runtime.log in the data root's logs folder and
 * echoes each message to the Unity console with a [SyleNia] prefix. Info, Warn and Error differ
 * only in the level tag and the Unity log call they use; all three share Write, which serialises
 * file appends.
 */
using System;
using System.IO;
using System.Text;

namespace SyleNia.Runtime
{
    public static class RecompLog
    {
        private static readonly object LogLock = new object();
        private static string _logFilePath;

        /// <summary>
        /// The path is resolved once and cached. Lookup order is SYLENIA_DATA, then
        /// RECOMPLAUNCHER_DATA, then recompdata under the base directory, the same as
        /// RecompConfig.GetDataRoot.
        /// </summary>
        private static string GetLogPath()
        {
            if (_logFilePath != null) return _logFilePath;

            string dataRoot = Environment.GetEnvironmentVariable("SYLENIA_DATA");
            if (string.IsNullOrEmpty(dataRoot))
            {
                dataRoot = Environment.GetEnvironmentVariable("RECOMPLAUNCHER_DATA");
            }
            if (string.IsNullOrEmpty(dataRoot))
            {
                dataRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recompdata");
            }
            string logDir = Path.Combine(dataRoot, "logs");
            try
            {
                // A failure to create the folder is ignored and the path is still cached; appends
                // in Write then fail quietly.
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            }
            catch { }
            _logFilePath = Path.Combine(logDir, "lannovik_runtime.log");
            return _logFilePath;
        }

        public static void Info(string message)
        {
            Write("INFO", message);
            UnityEngine.Debug.Log("[SyleNia] " + message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
            UnityEngine.Debug.LogWarning("[SyleNia] " + message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
            UnityEngine.Debug.LogError("[SyleNia] " + message);
        }

        private static void Write(string level, string message)
        {
            // The lock keeps lines from concurrent callers whole, and any I/O error is swallowed
            // so Write never throws; the Unity console call in Info, Warn or Error still runs.
            lock (LogLock)
            {
                try
                {
                    // Local time formatted with the invariant culture, so the stamp looks the same
                    // under any system locale.
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",
                        System.Globalization.CultureInfo.InvariantCulture)
                        + " [" + level + "] " + message + Environment.NewLine;
                    File.AppendAllText(GetLogPath(), line, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
