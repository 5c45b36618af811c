/*
 * Sends plain-text mail over SMTP using the mail settings, and builds daily and weekly failure
 * reports from the database. Send reports failure through LogManager.Try and does not throw.
 * SendReport saves the new last-sent time only after a successful send, so a failed report is
 * tried again on the next check.
 */
namespace GuardoBO
{
    using GuardoBO.Service;
    using System;
    using System.Net.Mail;

    public static class MailHelper
    {
        private static bool Send(string subject, string body) => LogManager.Try(() =>
        {
            using (var client = new SmtpClient(SettingsHelper.Config.MailServer, SettingsHelper.Config.MailPort))
                client.Send(SettingsHelper.Config.MailFrom, SettingsHelper.Config.MailTo, subject, body);
        });

        public static void SendServiceStoppedMail(object state) => Send("Service stopped", "Stopped at " + DateTime.Now);

        public static void CheckAndSendDailyWeeklyMail()
        {
            // The daily report goes out once per calendar day, when the last one was sent before
            // today's midnight; the weekly one goes out once seven days have passed.
            if (SettingsHelper.Config.IsSendDailyMail && SettingsHelper.Config.LastDailyMail < DateTime.Today)
                SendReport("Daily", "LastDailyMail", SettingsHelper.Config.LastDailyMail);
            if (SettingsHelper.Config.IsSendWeeklyMail && SettingsHelper.Config.LastWeeklyMail <= DateTime.Now.AddDays(-7))
                SendReport("Weekly", "LastWeeklyMail", SettingsHelper.Config.LastWeeklyMail);
        }

        private static void SendReport(string name, string setting, DateTime since)
        {
            // Both counts include only rows at or after the previous send time, so each report
            // covers the period since the last one.
            if (!Send(name + " report", "Failed logins: " + Count("Events", "EventTime", since) + "\nBlocked addresses: " + Count("BlockLog", "LogTime", since)))
                return;
            SettingsHelper.SaveSetting(setting, DateTime.Now);
            SettingsHelper.RefreshConfig();
        }

        /// <summary>
        /// Table and column names go into the SQL text because parameters cannot name them; the
        /// result is the first column of the first row.
        /// </summary>
        private static object Count(string table, string column, DateTime since) => DbHelper.Query($"SELECT COUNT(*) FROM {table} WHERE {column} >= @p0", since)[0][0];
    }
}
