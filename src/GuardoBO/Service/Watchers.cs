/*
 * Feeds failed-login events into ListHelper.AddEvent from several sources. LogFileWatcher polls
 * W3C-style text logs for FTP, SMTP and URLScan, and also the firewall log through FireWallHelper;
 * LogWatcher follows Windows event logs. LogFileWatcher reads only the newest .log file in a
 * folder and remembers how many complete lines it has handled. It locates columns by name from the
 * latest #Fields header, so a line is matched only when its column count equals that header's.
 * Each Stop method disposes the timer its Start stored, and ServiceHelper turns on SQL Server
 * failed-login auditing and reports whether each log folder is configured and present.
 */
namespace GuardoBO.Service
{
    using GuardoBO.Types;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    internal static class LogFileWatcher
    {
        /// <summary>
        /// Returns null when the folder is missing; the Stop methods cope with that through the
        /// null-conditional call.
        /// </summary>
        public static Timer Start(string folder, string field, string value, string source, bool readOldLogs, string ipField = "c-ip", Action<string> onMatch = null)
        {
            if (!Directory.Exists(folder))
                return null;
            string current = null;
            var seen = 0;
            Action<bool> read = handle =>
            {
                // Picks the file written to most recently, so older files are dropped once a newer
                // one appears.
                var file = new DirectoryInfo(folder).GetFiles("*.log").OrderBy(f => f.LastWriteTimeUtc).LastOrDefault()?.FullName;
                if (file == null)
                    return;
                seen = file == current ? seen : 0;
                current = file;
                string[] lines, fields = null;
                // FileShare.ReadWrite allows reading while the server still has the file open for
                // writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    lines = reader.ReadToEnd().Split('\n');
                // The last element after the split holds the text after the final newline, so a
                // partly written line is skipped and read again on the next tick; "a\nb\n" splits
                // into three parts and two are handled.
                for (var i = 0; i < lines.Length - 1; i++)
                {
                    var columns = lines[i].TrimEnd('\r').Split(' ');
                    // Headers are read even on skipped lines, so the field list is known for the
                    // lines after them.
                    if (columns[0] == "#Fields:")
                        fields = columns.Skip(1).ToArray();
                    // With handle false this is only a priming pass: headers are read, but no
                    // event is raised.
                    if (!handle || i < seen || fields == null || columns.Length != fields.Length)
                        continue;
                    int column = Array.IndexOf(fields, field), ipColumn = Array.IndexOf(fields, ipField);
                    // The value must match exactly, including case, such as "530".
                    if (column >= 0 && ipColumn >= 0 && columns[column] == value)
                        (onMatch ?? (ip => ListHelper.AddEvent(ip, source)))(columns[ipColumn]);
                }
                // Only complete lines are counted as seen.
                seen = lines.Length - 1;
            };
            // Without old logs, a priming pass marks the lines already present as seen, so only
            // lines appended later count.
            if (!readOldLogs)
                read(false);
            // The timer fires at once and then every two seconds.
            return new Timer(o => LogManager.Try(() => read(true)), null, 0, 2000);
        }
    }

    public static class FTP6Watcher
    {
        private static Timer _Watcher;

        public static bool IsOldFtpExist() => Directory.Exists(SettingsHelper.Config.Ftp6LogPath);

        public static void StartFTPWatcher(bool readOldLogs) => _Watcher = LogFileWatcher.Start(SettingsHelper.Config.Ftp6LogPath, "sc-status", "530", "FTP", readOldLogs);

        public static void StopFTPWatcher(bool stop) => _Watcher?.Dispose();
    }

    public static class MsFTPWatcher
    {
        private static Timer _Watcher;

        public static void StartFTPWatcher(bool readOldLogs) => _Watcher = LogFileWatcher.Start(SettingsHelper.Config.FtpLogPath, "sc-status", "530", "FTP", readOldLogs);

        public static void StopFTPWatcher(bool stop) => _Watcher?.Dispose();
    }

    public static class SMTPWatcher
    {
        private static Timer _Watcher;

        public static void StartSMTPWatcher(bool readOldLogs) => _Watcher = LogFileWatcher.Start(SettingsHelper.Config.SmtpLogPath, "sc-status", "535", "SMTP", readOldLogs);

        public static void StopSMTPWatcher(bool stop) => _Watcher?.Dispose();
    }

    public static class URLScanWatcher
    {
        private static Timer _Watcher;

        public static void StartUrlScanWatcher(bool readOldLogs) => _Watcher = LogFileWatcher.Start(SettingsHelper.Config.UrlScanLogPath, "x-action", "Rejected", "IIS", readOldLogs);

        public static void StopUrlScanWatcher(bool stop) => _Watcher?.Dispose();
    }

    public static class LogWatcher
    {
        private static readonly List<EventLog> _Logs = new List<EventLog>();

        public static void StartLogWatcher()
        {
            Watch("Security", 4625, "RDP");
            Watch("Application", 18456, "MSSQL");
        }

        private static void Watch(string logName, long eventId, string source)
        {
            if (!EventLog.Exists(logName))
                return;
            var log = new EventLog(logName);
            log.EntryWritten += (s, e) => LogManager.Try(() =>
            {
                // RightToLeft takes the last dotted-quad text in the message.
                var ip = Regex.Match(e.Entry.Message, @"(\d+\.){3}\d+", RegexOptions.RightToLeft);
                // Only the low 16 bits of InstanceId are compared, since the upper bits can hold
                // qualifier flags.
                if ((e.Entry.InstanceId & 0xFFFF) == eventId && ip.Success)
                    ListHelper.AddEvent(ip.Value, source);
            });
            // EntryWritten is raised only while EnableRaisingEvents is true.
            log.EnableRaisingEvents = true;
            _Logs.Add(log);
        }

        public static void StopLogWatcher()
        {
            foreach (var log in _Logs)
            {
                log.EnableRaisingEvents = false;
                log.Dispose();
            }
            _Logs.Clear();
        }
    }

    public static class ServiceHelper
    {
        public static void EnableSqlFailLog()
        {
            // Each value under Instance Names\SQL maps an instance name to its registry key.
            // OR-ing 2 into AuditLevel turns on failed-login auditing and keeps success auditing
            // if it is already on.
            using (var names = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                foreach (var name in names?.GetValueNames() ?? new string[0])
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + names.GetValue(name) + @"\MSSQLServer", true))
                        key?.SetValue("AuditLevel", (int)key.GetValue("AuditLevel", 0) | 2);
        }

        public static ServiceInfo[] GetFTPServiceInfo() => Info(FTP6Watcher.IsOldFtpExist() ? SettingsHelper.Config.Ftp6LogPath : SettingsHelper.Config.FtpLogPath);

        public static ServiceInfo[] GetSMTPServiceInfo() => Info(SettingsHelper.Config.SmtpLogPath);

        public static ServiceInfo[] GetIISServiceInfo() => Info(SettingsHelper.Config.UrlScanLogPath);

        /// <summary>
        /// An empty path gives Passive, an existing folder Ok, and a configured but missing folder
        /// Attention.
        /// </summary>
        private static ServiceInfo[] Info(string path) => new[] { new ServiceInfo { FinalStatusCode = (int)(string.IsNullOrEmpty(path) ? EnmDashItemStatus.Passive : Directory.Exists(path) ? EnmDashItemStatus.Ok : EnmDashItemStatus.Attention) } };
    }
}
