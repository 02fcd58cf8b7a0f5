/*
 * The tool's three outputs, reached as LogEntry.Instance (or Singleton<LogEntry>.Instance) from any
 * thread:
 * - WriteScreenMessage(message, level = LogLevel.Inforamtion): the report on screen. It raises
 *   ScreenMessageWritten(message, level) on the caller's thread for whoever shows it (the window
 *   subscribes and marshals to its UI thread); with no subscriber the message goes nowhere.
 * - WriteDebugLog(message): appends "yyyy-MM-dd HH:mm:ss.fff message" to TestConfig.DebugLogFile
 *   while EnableDebugLog is true.
 * - WriteCustomMessage(message) and WriteCustomResult(bool? result): append the line, or
 *   "Result: PASS" / "Result: FAIL" / "Result: CANCELED" (null), to TestConfig.CustomLogFile while
 *   EnableCustomLog is true.
 * EnableDebugLog and EnableCustomLog start true; the window's check boxes switch them.
 */
using System;
using System.IO;
using Torlanex.TestCore;

namespace Torlanex.Warpper
{
    public class LogEntry : Singleton<LogEntry>
    {
        private readonly object lockobj = new object();

        private LogEntry()
        {
        }

        public event Action<string, LogLevel> ScreenMessageWritten;

        public bool EnableDebugLog { get; set; } = true;

        public bool EnableCustomLog { get; set; } = true;

        public void WriteScreenMessage(string message, LogLevel level = LogLevel.Inforamtion)
        {
            this.ScreenMessageWritten?.Invoke(message, level);
        }

        public void WriteDebugLog(string message)
        {
            if (this.EnableDebugLog)
            {
                this.Append(Singleton<TestConfig>.Instance.DebugLogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            }
        }

        public void WriteCustomMessage(string message)
        {
            if (this.EnableCustomLog)
            {
                this.Append(Singleton<TestConfig>.Instance.CustomLogFile, message);
            }
        }

        public void WriteCustomResult(bool? result)
        {
            this.WriteCustomMessage("Result: " + (result.HasValue ? (result.Value ? "PASS" : "FAIL") : "CANCELED"));
        }

        private void Append(string file, string line)
        {
            lock (this.lockobj)
            {
                File.AppendAllText(file, line + "\r\n");
            }
        }
    }
}
