/*
 * Answers license questions from the cached settings and from a license server, and asks that
 * server whether a newer version exists. ActiveLicenseType treats a missing key as Unregistered
 * whatever type is stored, and LocalLicControl builds on it. ClearAllLocalLicenseData deletes the
 * License-prefixed settings and then reloads the cache so later checks see the change.
 */
namespace GuardoBO
{
    using GuardoBO.Service;
    using GuardoBO.Types;
    using System;
    using System.Net;

    public static class LicMan
    {
        public static EnmLicenseTypes ActiveLicenseType => string.IsNullOrEmpty(SettingsHelper.Config.LicenseKey) ? EnmLicenseTypes.Unregistered : SettingsHelper.Config.LicenseType;

        public static EnmLicControlResults LocalLicControl(bool refresh)
        {
            if (refresh)
                SettingsHelper.RefreshConfig();
            // Unregistered installs pass without an expiry check; otherwise the stored expiry must
            // still be in the future, so a Trial expiring 2020-01-01 gives Expired.
            return ActiveLicenseType == EnmLicenseTypes.Unregistered || SettingsHelper.Config.LicenseExpire > DateTime.Now ? EnmLicControlResults.Success : EnmLicControlResults.Expired;
        }

        public static EnmLicControlResults OnLineLicControl()
        {
            try
            {
                // The server's plain-text reply must parse as an EnmLicControlResults value by
                // name or number; any other reply counts as InvalidLicense.
                using (var client = new WebClient())
                    return Enum.TryParse(client.DownloadString(SettingsHelper.Config.ServerUrl + "/license?key=" + SettingsHelper.Config.LicenseKey), out EnmLicControlResults result) ? result : EnmLicControlResults.InvalidLicense;
            }
            catch (WebException ex) when (ex.Response == null)
            {
                // A WebException without a response means no HTTP answer arrived at all, as
                // opposed to an error status from a reachable server.
                return EnmLicControlResults.ServerUnreachable;
            }
            catch (Exception)
            {
                return EnmLicControlResults.ConnectionError;
            }
        }

        public static void ClearAllLocalLicenseData()
        {
            // The pattern License% matches LicenseKey, LicenseType and LicenseExpire alike.
            DbHelper.Execute("DELETE FROM Settings WHERE Name LIKE @p0", "License%");
            SettingsHelper.RefreshConfig();
        }
    }

    public static class UpdaterHelper
    {
        public static void CheckForNewUpdater(object state) => LogManager.Try(() =>
        {
            using (var client = new WebClient())
            {
                var version = new Version(client.DownloadString(SettingsHelper.Config.ServerUrl + "/version").Trim());
                // Only a strictly newer server version is logged; a malformed version string or a
                // failed download ends up in the event log through LogManager.Try.
                if (version > typeof(UpdaterHelper).Assembly.GetName().Version)
                    LogManager.WriteEventLog("Update", "New version available", version.ToString());
            }
        });
    }

    public static class IPHelper
    {
        public static void ProcessUnresolvedGeos(object state)
        {
        }
    }
}
