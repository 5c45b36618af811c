/*
 * Holds the live settings object loaded from the Settings table, plus a small logging layer over
 * the Windows event log. RefreshConfig fills a fresh Config and assigns it only at the end, so
 * readers never see a half-filled object, and table names with no matching Config field are
 * ignored. LogManager.Try is the error boundary that most background work here runs through.
 */
namespace GuardoBO
{
    using GuardoBO.Service;
    using GuardoBO.Types;
    using System;
    using System.Diagnostics;
    using System.Globalization;

    public static class SettingsHelper
    {
        public static Config Config = new Config();

        public static void RefreshConfig()
        {
            var config = new Config();
            foreach (var row in DbHelper.Query("SELECT Name, Value FROM Settings"))
            {
                // Setting names must match public Config field names exactly, including case.
                var field = typeof(Config).GetField((string)row[0]);
                if (field != null)
                    field.SetValue(config, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, (string)row[1]) : Convert.ChangeType(row[1], field.FieldType, CultureInfo.InvariantCulture));
            }
            Config = config;
        }

        public static void SaveSetting(string name, object value) => DbHelper.Execute("INSERT OR REPLACE INTO Settings VALUES (@p0, @p1)", name, value);
    }

    public static class LogManager
    {
        public static void WriteLog(string source, string category, string message, EventLogEntryType type)
        {
            // A source is registered on first use under the Guardo log.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Guardo");
            EventLog.WriteEntry(source, category + Environment.NewLine + message, type);
        }

        public static void WriteEventLog(string title, string action, string message) => WriteLog("Guardo", title, action + ": " + message, EventLogEntryType.Warning);

        /// <summary>
        /// Returns false after logging the exception's type name and message, so callers can act on
        /// success.
        /// </summary>
        public static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                WriteEventLog("Error", ex.GetType().Name, ex.Message);
                return false;
            }
        }
    }
}
