/*
 * Shared enums and the settings object. Config's field names are also the names of Settings rows,
 * read by reflection in RefreshConfig, and its initializers are the values used when no row
 * overrides them.
 */
namespace GuardoBO.Types
{
    using System;

    /// <summary>
    /// Custom service commands; Windows reserves codes 128 to 255 for service-defined commands.
    /// </summary>
    public enum EnmServiceCommands { ConfigurationSaved = 128, SwitchOfflineMode = 129 }

    public enum EnmLicenseTypes { Unregistered, Trial, Subscription }

    public enum EnmLicControlResults { Success, ServerUnreachable, ConnectionError, InvalidLicense, Expired }

    public enum EnmDashItemStatus { Ok, Protected, Attention, Passive }

    public class ServiceInfo
    {
        public int FinalStatusCode;
    }

    public class Config
    {
        public int SocketServerPort = 9095, MaxFailCount = 5, BlockMinutes = 60, HistoryDays = 30, MailPort = 25;
        public bool IsAutoStartFirewall = true, IsSendMailWhenServiceStopped, IsSendDailyMail, IsSendWeeklyMail;
        public string Ftp6LogPath, FtpLogPath, SmtpLogPath, UrlScanLogPath, FirewallLogPath, MailServer, MailFrom, MailTo, LicenseKey, ServerUrl = "http://localhost:8080";
        public DateTime LastDailyMail, LastWeeklyMail, LicenseExpire;
        public EnmLicenseTypes LicenseType;
    }
}
