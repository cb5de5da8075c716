using System;
using System.IO;

namespace capp
{
    public enum LEVEL { VERBOSE, INFO, WARN, ERROR, CRITICAL }

    /// <summary>
    /// Appends "time [LEVEL] text" lines to a file in the app-data Logs folder, which the
    /// program's log collection archives.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object _lock = new object();

        public static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dratavia", "Voxbox Companion", "Logs");

        public static void Debug(string format, params object[] args)
        {
            Write(LEVEL.VERBOSE, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(LEVEL.INFO, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write(LEVEL.WARN, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(LEVEL.ERROR, format, args);
        }

        public static void Exception(Exception ex)
        {
            LogMessage(LEVEL.ERROR, ex.ToString());
        }

        public static void LogMessage(LEVEL level, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
            lock (_lock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, "VoxBoxCompanion.log"), line);
            }
        }

        private static void Write(LEVEL level, string format, object[] args)
        {
            // Some callers pass text with braces and no arguments, so it is formatted only when
            // arguments are given.
            LogMessage(level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
