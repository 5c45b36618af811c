/*
 * Runs the service class end to end against stubs. The stubs folder goes first on PATH, NETSH_DIR
 * points netsh at a temp folder whose rules/Guardo file the tests read, and Mono's local event log
 * is placed in the same temp folder so written entries can be read as files. Each test starts from
 * an empty Guardo.db loaded with Schema.sql. It then drives the service through OnStart,
 * OnCustomCommand and OnStop, and calls private timer callbacks by reflection.
 */
namespace GuardoTests
{
    using GuardoBO;
    using GuardoBO.Service;
    using GuardoService;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using Xunit;

    public class ServiceTests : Service1
    {
        private static readonly string Stubs = Path.GetFullPath("../../../../../stubs");
        private readonly string _Tmp = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;

        public ServiceTests()
        {
            // Puts the stub tools ahead of the real ones; the colon separator assumes a Unix-style
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_DIR", _Tmp);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _Tmp);
            EventLog.CreateEventSource("Security-Auditing", "Security");
            // An empty file is enough for the ReadWrite connection mode, which will not create a
            // missing file.
            File.WriteAllText("Guardo.db", "");
            DbHelper.PrepareConnections();
            DbHelper.Execute(File.ReadAllText("Schema.sql"));
        }

        private string Rule => _Tmp + "/rules/Guardo";

        /// <summary>
        /// Takes space-separated Name=Value pairs, so values cannot contain spaces.
        /// </summary>
        private static void Set(string settings)
        {
            foreach (var pair in settings.Split(' ').Select(s => s.Split('=')))
                SettingsHelper.SaveSetting(pair[0], pair[1]);
        }

        /// <summary>
        /// An address counts as blocked only when both the firewall rule text and the Blocks table
        /// contain it.
        /// </summary>
        private bool Blocked(string ip) => File.Exists(Rule) && File.ReadAllText(Rule).Contains(ip) && DbHelper.Query("SELECT 1 FROM Blocks WHERE Ip = @p0", ip).Any();

        /// <summary>
        /// Searches the files of the Guardo event log folder for the text.
        /// </summary>
        private bool Logged(string text) => Directory.GetFiles(_Tmp + "/Guardo").Any(f => File.ReadAllText(f).Contains(text));

        /// <summary>
        /// Timer callbacks take one state argument, so null is passed.
        /// </summary>
        private void Tick(string timer) => typeof(Service1).GetMethod(timer, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null });

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, and then asserts the condition once
        /// more.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void StartWithoutDatabaseOrWithExpiredLicence()
        {
            // With the database moved away the connection cannot open, so the start has to log the
            // failure.
            File.Move("Guardo.db", "Guardo.db.1");
            OnStart(null);
            // An empty result from SELECT 1 shows that the shared connection is not open.
            Assert.True(Logged("Database connection could not be created.") && !DbHelper.Query("SELECT 1").Any());
            File.Move("Guardo.db.1", "Guardo.db");
            DbHelper.PrepareConnections();
            // A trial whose expiry lies in the past makes the local license check return Expired.
            Set("LicenseKey=K LicenseType=Trial LicenseExpire=2020-01-01");
            OnStart(null);
            WaitFor(() => Logged("Local license control failed: Expired") && !DbHelper.Query("SELECT 1").Any());
            OnStop();
        }

        [Fact]
        public void FailuresBlockUntilExpiryOrStop()
        {
            Set("FtpLogPath=" + _Tmp + " ServerUrl=http://127.0.0.1:8181");
            // The header has three fields, so each data line also needs exactly three columns.
            File.WriteAllText(_Tmp + "/u_ex1.log", "#Fields: date c-ip sc-status\n");
            OnStart(null);
            // Five failures each reach the default MaxFailCount of 5 exactly.
            for (var i = 0; i < 5; i++)
            {
                File.AppendAllText(_Tmp + "/u_ex1.log", "x 2.2.2.2 530\n");
                // 4625 is the failed-logon id LogWatcher watches in the Security log.
                EventLog.WriteEntry("Security-Auditing", "Source Network Address: 4.4.4.4", EventLogEntryType.FailureAudit, 4625);
            }
            WaitFor(() => Blocked("2.2.2.2") && Blocked("4.4.4.4"));
            Set("SocketServerPort=9196");
            // 128 is ConfigurationSaved; after it the block list must be served on the new port
            // 9196.
            OnCustomCommand(128);
            using (var client = new TcpClient("127.0.0.1", 9196))
                Assert.Contains("2.2.2.2\tFTP\t", new StreamReader(client.GetStream()).ReadToEnd());
            // A stub server listens on the ServerUrl port; after the license tick, sync.txt in its
            // working directory must hold the uploaded blocks.
            var server = Process.Start(new ProcessStartInfo("python3", Stubs + "/server.py 8181 1.0") { WorkingDirectory = _Tmp });
            try
            {
                Thread.Sleep(1000);
                Tick("LicenseControlTimer_Tick");
            }
            finally
            {
                server.Kill();
            }
            Assert.Contains("4.4.4.4\tRDP", File.ReadAllText(_Tmp + "/sync.txt"));
            // Setting the expiry to now makes it past by the time the watch tick deletes expired
            // blocks.
            DbHelper.Execute("UPDATE Blocks SET ExpireTime = @p0 WHERE Ip = @p1", DateTime.Now, "2.2.2.2");
            Tick("ServiceWatchTimer_Tick");
            Assert.False(Blocked("2.2.2.2"));
            OnStop();
            // Stopping the service must remove the firewall rule.
            Assert.False(File.Exists(Rule));
        }

        [Fact]
        public void DailyReportAndStopMailReachTheSink()
        {
            Set("MailServer=127.0.0.1 MailPort=2526 MailFrom=a@b.c MailTo=d@e.f IsSendDailyMail=True IsSendMailWhenServiceStopped=True");
            // The event is stored before start, and the default LastDailyMail is the minimum date,
            // so the first daily report counts it.
            ListHelper.AddEvent("7.7.7.7", "FTP");
            // Python's smtpd debugging server prints each mail it receives; -u keeps that output
            // unbuffered.
            var sink = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:2526") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Thread.Sleep(1000);
                OnStart(null);
                // LastDailyMail moves past midnight only after a successful send.
                WaitFor(() => SettingsHelper.Config.LastDailyMail > DateTime.Today);
                OnStop();
                // 129 is SwitchOfflineMode, followed by a second stop; the assertion below allows
                // only one "Service stopped" line across all mail received.
                OnCustomCommand(129);
                OnStop();
            }
            finally
            {
                sink.Kill();
            }
            var mail = sink.StandardOutput.ReadToEnd();
            Assert.Contains("Failed logins: 1", mail);
            Assert.Single(mail.Split('\n'), l => l.Contains("Service stopped"));
        }
    }
}
