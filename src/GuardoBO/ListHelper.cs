/*
 * Keeps in-memory copies of the whitelist and the block list, and counts failed-login events per
 * address until MaxFailCount is reached. AddEvent stores each event and, at the threshold, writes
 * the block and block-log rows, extends BlockList and rebuilds the firewall rule.
 * ClearExpiredBlocks reloads both lists from the database once rows expire. The counters live only
 * in memory until ResetEventCounters clears them, so the threshold applies within a counting
 * period and not over the stored event history.
 */
namespace GuardoBO
{
    using GuardoBO.Service;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ListHelper
    {
        /// <summary>
        /// RefreshAllList assigns new lists to these fields and does not fill the existing ones.
        /// </summary>
        public static List<string> WhiteList = new List<string>(), BlockList = new List<string>();
        private static readonly Dictionary<string, int> _Counters = new Dictionary<string, int>();

        /// <summary>
        /// Cut-off for history pruning: with HistoryDays 30, rows older than thirty days before now
        /// are deleted.
        /// </summary>
        internal static DateTime HistoryStart => DateTime.Now.AddDays(-SettingsHelper.Config.HistoryDays);

        public static void RefreshAllList()
        {
            WhiteList = DbHelper.Query("SELECT Ip FROM WhiteList").Select(r => (string)r[0]).ToList();
            BlockList = DbHelper.Query("SELECT Ip FROM Blocks").Select(r => (string)r[0]).ToList();
        }

        public static void AddEvent(string ip, string source)
        {
            lock (_Counters)
            {
                // Whitelisted and already blocked addresses are neither stored nor counted.
                if (WhiteList.Contains(ip) || BlockList.Contains(ip))
                    return;
                var now = DateTime.Now;
                DbHelper.Execute("INSERT INTO Events (Ip, Source, EventTime) VALUES (@p0, @p1, @p2)", ip, source, now);
                // A missing key leaves count at 0, so the first event stores 1; with MaxFailCount
                // 5 the fifth event reaches the threshold.
                _Counters.TryGetValue(ip, out var count);
                _Counters[ip] = ++count;
                if (count < SettingsHelper.Config.MaxFailCount)
                    return;
                // INSERT OR REPLACE overwrites any existing row for the address, and the block
                // expires BlockMinutes after now.
                DbHelper.Execute("INSERT OR REPLACE INTO Blocks VALUES (@p0, @p1, @p2, @p3)", ip, source, now, now.AddMinutes(SettingsHelper.Config.BlockMinutes));
                DbHelper.Execute("INSERT INTO BlockLog VALUES (@p0, @p1, @p2)", ip, source, now);
                BlockList.Add(ip);
                FireWallHelper.RefreshFirewallRule();
            }
        }

        public static void ClearExpiredBlocks()
        {
            // RETURNING yields one row per deleted block, so the lists and the firewall rule are
            // rebuilt only when a block has actually expired.
            if (!DbHelper.Query("DELETE FROM Blocks WHERE ExpireTime < @p0 RETURNING Ip", DateTime.Now).Any())
                return;
            RefreshAllList();
            FireWallHelper.RefreshFirewallRule();
        }

        public static void ClearEventHistory() => DbHelper.Execute("DELETE FROM Events WHERE EventTime < @p0", HistoryStart);

        public static void ClearExpiredBlockLog() => DbHelper.Execute("DELETE FROM BlockLog WHERE LogTime < @p0", HistoryStart);

        public static void ResetEventCounters()
        {
            lock (_Counters)
                _Counters.Clear();
        }

        public static void ClearAllEventUnDeleteds() => DbHelper.Execute("DELETE FROM Events WHERE IsDeleted = 1");
    }
}
