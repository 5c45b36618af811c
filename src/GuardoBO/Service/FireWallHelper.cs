/*
 * Drives Windows Firewall through netsh advfirewall and mirrors the block list as one inbound rule
 * named Guardo. A timer expires blocks each minute, and FirewallLogWatcher records dropped
 * connections from the firewall log. Every rule change deletes the whole rule and recreates it
 * from ListHelper.BlockList, so that list must be current before RefreshFirewallRule runs.
 */
namespace GuardoBO.Service
{
    using GuardoBO.Types;
    using System;
    using System.Diagnostics;
    using System.Threading;

    public static class FireWallHelper
    {
        private static Timer _Scheduler;

        private static string Run(string file, string args)
        {
            var output = "";
            // Standard output is read to its end; if starting the process fails, the error is
            // logged and an empty string is returned.
            LogManager.Try(() => output = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd());
            return output;
        }

        internal static string Netsh(string args) => Run("netsh", "advfirewall " + args);

        public static void RefreshFirewallRule()
        {
            RemoveFirewallRules();
            // When no address is blocked, the rule stays deleted.
            if (ListHelper.BlockList.Count > 0)
                Netsh("firewall add rule name=Guardo dir=in action=block remoteip=" + string.Join(",", ListHelper.BlockList));
        }

        public static void RemoveFirewallRules() => Netsh("firewall delete rule name=Guardo");

        /// <summary>
        /// Reports Ok when "ON" appears anywhere in the netsh output, otherwise Passive.
        /// </summary>
        public static EnmDashItemStatus GetFirewallStatus() => Netsh("show allprofiles state").Contains("ON") ? EnmDashItemStatus.Ok : EnmDashItemStatus.Passive;

        public static void SetFirewallStatus(bool on) => Netsh("set allprofiles state " + (on ? "on" : "off"));

        public static void EnableLocalPolicyAudit() => Run("auditpol", "/set /subcategory:\"Logon\" /failure:enable");

        public static void ClearFirewallBlockLogExpired() => DbHelper.Execute("DELETE FROM FirewallLog WHERE LogTime < @p0", ListHelper.HistoryStart);

        /// <summary>
        /// The first run comes one minute after start and then every minute; exceptions are logged
        /// so the timer keeps running.
        /// </summary>
        public static void StartFirewallScheduler() => _Scheduler = new Timer(o => LogManager.Try(ListHelper.ClearExpiredBlocks), null, 60000, 60000);

        public static void StopFirewallScheduler() => _Scheduler?.Dispose();
    }

    public static class FirewallLogWatcher
    {
        private static Timer _Watcher;

        public static void EnableFirewallLog(bool enable) => FireWallHelper.Netsh("set allprofiles logging droppedconnections " + (enable ? "enable" : "disable"));

        /// <summary>
        /// Matches lines whose action column is DROP and records the src-ip column in FirewallLog,
        /// instead of counting them as failed logins.
        /// </summary>
        public static void StartFirewallWatcher() => _Watcher = LogFileWatcher.Start(SettingsHelper.Config.FirewallLogPath, "action", "DROP", null, false, "src-ip", ip => DbHelper.Execute("INSERT INTO FirewallLog VALUES (@p0, @p1)", ip, DateTime.Now));

        public static void StopFirewallWatcher() => _Watcher?.Dispose();
    }
}
