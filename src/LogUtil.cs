using System;
using System.IO;

namespace CommonUtil
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class LogUtil
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="message">内容</param>
        /// <param name="logName">日志名称(logs/日志名称.log)</param>
        public static void Info(string message, string logName)
        {
            Write("INFO", message, logName);
        }
        /// <summary>
        /// 记录错误
        /// </summary>
        /// <param name="message">内容</param>
        /// <param name="logName">日志名称(logs/日志名称.log)</param>
        public static void Error(string message, string logName)
        {
            Write("ERROR", message, logName);
        }

        private static void Write(string level, string message, string logName)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
            // Callers log from several background tasks at once, so each line is written under one lock.
            lock (locker)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, logName + ".log"), line);
            }
        }
    }
}
