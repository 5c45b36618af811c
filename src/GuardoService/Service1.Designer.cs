namespace GuardoService
{
    using GuardoBO;
    using GuardoBO.Service;
    using GuardoBO.Types;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.Threading;

    public class Service1 : ServiceBase
    {
        #region Private Fields

        private bool _SendMailWhenServiceStopped = true;

        private const string EventLogName = "Guardo";

        private Timer LicenseControlTimer = null;

        private readonly int SERVICE_WATCH_TIMER_PERIOD = 5 * 60 * 1000; //5 minute

        private readonly int LICENSE_CONTROL_SERVER_TIMER_PERIOD = 180 * 60 * 1000; //3 hour

        private SocketServer _SocketServer = null;

        private int _RetentionWorksCount = 0;

        private Timer ServiceWatchTimer = null;

        private System.ComponentModel.IContainer components = null;

        #endregion Private Fields

        #region Public Constructors

        public Service1()
        {
            InitializeComponent();
        }

        #endregion Public Constructors

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);

            if (command > 127)
            {
                switch ((EnmServiceCommands)command)
                {

                    case EnmServiceCommands.ConfigurationSaved:

                        SettingsHelper.RefreshConfig();

                        ListHelper.RefreshAllList();

                        FireWallHelper.RefreshFirewallRule();

                        if (_SocketServer?.IsServerRunning == true && _SocketServer.GetActivePort() != SettingsHelper.Config.SocketServerPort)
                        {
                            _SocketServer.StopServer();

                            _SocketServer.StartServer();
                        }

                        break;
                    case EnmServiceCommands.SwitchOfflineMode:

                        _SendMailWhenServiceStopped = false;

                        break;


                }
            }
        }

        private void LicenseControlTimer_Tick(object state)
        {
            if (LicMan.ActiveLicenseType == EnmLicenseTypes.Trial || LicMan.ActiveLicenseType == EnmLicenseTypes.Subscription)
            {
                var licResult = LicMan.OnLineLicControl();

                if (!(licResult == EnmLicControlResults.Success ||
                    licResult == EnmLicControlResults.ServerUnreachable ||
                    licResult == EnmLicControlResults.ConnectionError))
                {
                    LicMan.ClearAllLocalLicenseData();

                    LogManager.WriteEventLog(
                            "License Warning",
                            "Service stopped",
                            "Online license control failed: " + licResult.ToString());
                    Stop();
                    return;
                }
            }

            ServiceHelper.EnableSqlFailLog();

            FireWallHelper.RefreshFirewallRule();

            DbHelper.SyncWithServer();

            GC.Collect();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            if (!DbHelper.IsDatabaseExist())
            {
                LogManager.WriteEventLog(
                        "Database connection could not be created.",
                        "Service stopped",
                        "The service could not be started.");
                Stop();
                return;
            }

            Exception err = null;

            if (!DbHelper.CheckDbConnection(out err))
            {
                LogManager.WriteEventLog(
                        "Database Connection Warning",
                        "Connect",
                        "Error: " + (err == null ? string.Empty : (err.Message + "\r\n" + err.StackTrace)));
                Stop();
                return;
            }

            DbHelper.PrepareConnections();

            SettingsHelper.RefreshConfig();

            ThreadPool.QueueUserWorkItem((o) =>
            {
                var licResult = LicMan.LocalLicControl(true);

                if (licResult != EnmLicControlResults.Success)
                {
                    LogManager.WriteEventLog(
                            "License Warning",
                            "Service stopped",
                            "Local license control failed: " + licResult.ToString());
                    Stop();
                }
            });

            if (SettingsHelper.Config.IsAutoStartFirewall && FireWallHelper.GetFirewallStatus() != EnmDashItemStatus.Ok)
            {
                FireWallHelper.SetFirewallStatus(true);
            }

            ThreadPool.QueueUserWorkItem((o) =>
            {
                // policy enable
                FireWallHelper.EnableLocalPolicyAudit();

                // event log history clear
                ListHelper.ClearEventHistory();

                // expired block list
                ListHelper.ClearExpiredBlockLog();
                FireWallHelper.ClearFirewallBlockLogExpired();

                // enable FirewallLog watcher
                FirewallLogWatcher.EnableFirewallLog(true);

                // sql log fail enable
                ServiceHelper.EnableSqlFailLog();

                // daily/weekly mail controls
                MailHelper.CheckAndSendDailyWeeklyMail();
            });

            ListHelper.ClearExpiredBlocks();

            ListHelper.RefreshAllList();
            FireWallHelper.RefreshFirewallRule();

            LogWatcher.StartLogWatcher();

            FirewallLogWatcher.StartFirewallWatcher();

            FireWallHelper.StartFirewallScheduler();


            var ftpStatus = (EnmDashItemStatus)ServiceHelper.GetFTPServiceInfo()[0].FinalStatusCode;

            if (!(ftpStatus == EnmDashItemStatus.Protected ||
                ftpStatus == EnmDashItemStatus.Attention ||
                ftpStatus == EnmDashItemStatus.Passive))
            {
                if (FTP6Watcher.IsOldFtpExist())
                {
                    FTP6Watcher.StartFTPWatcher(false);
                }
                else
                {
                    MsFTPWatcher.StartFTPWatcher(false);
                }
            }

            // SMTP - IIS listening
            if (LicMan.ActiveLicenseType != EnmLicenseTypes.Unregistered)
            {
                var smtpStatus = (EnmDashItemStatus)ServiceHelper.GetSMTPServiceInfo()[0].FinalStatusCode;
                if (!(smtpStatus == EnmDashItemStatus.Protected ||
                    smtpStatus == EnmDashItemStatus.Attention ||
                    smtpStatus == EnmDashItemStatus.Passive))
                {
                    SMTPWatcher.StartSMTPWatcher(false);
                }

                var iisStatus = (EnmDashItemStatus)ServiceHelper.GetIISServiceInfo()[0].FinalStatusCode;

                if (!(iisStatus == EnmDashItemStatus.Protected ||
                    iisStatus == EnmDashItemStatus.Attention ||
                    iisStatus == EnmDashItemStatus.Passive))
                {
                    URLScanWatcher.StartUrlScanWatcher(false);
                }
            }

            ThreadPool.QueueUserWorkItem(UpdaterHelper.CheckForNewUpdater);

            _SocketServer = new SocketServer();

            if (!_SocketServer.StartServer())
            {
                LogManager.WriteLog(EventLogName, "Monitoring", "Listener could not be started.", EventLogEntryType.Error);

                LogManager.WriteEventLog(EventLogName, "Service stopped", "The service could not be started.");
            }

            ThreadPool.QueueUserWorkItem(IPHelper.ProcessUnresolvedGeos);

            ThreadPool.QueueUserWorkItem((o) =>
            {
                DbHelper.SyncWithServer();
            });

            ServiceWatchTimer = new Timer(new TimerCallback(ServiceWatchTimer_Tick), null, SERVICE_WATCH_TIMER_PERIOD, SERVICE_WATCH_TIMER_PERIOD);

            LicenseControlTimer = new Timer(new TimerCallback(LicenseControlTimer_Tick), null, LICENSE_CONTROL_SERVER_TIMER_PERIOD, LICENSE_CONTROL_SERVER_TIMER_PERIOD);
        }

        // service watch timer
        private void ServiceWatchTimer_Tick(object state)
        {
            ServiceWatchTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            if (!DbHelper.IsDatabaseExist())
            {
                LogManager.WriteEventLog(
                        "Database connection could not be created.",
                        "Service stopped",
                        "The service could not be started.");
                Stop();
                return;
            }

            if (SettingsHelper.Config.IsAutoStartFirewall && FireWallHelper.GetFirewallStatus() != EnmDashItemStatus.Ok)
            {
                FireWallHelper.SetFirewallStatus(true);
            }

            FireWallHelper.ClearFirewallBlockLogExpired();

            // event log history clear
            ListHelper.ClearEventHistory();

            // expired block list
            ListHelper.ClearExpiredBlockLog();

            // event counts
            ListHelper.ResetEventCounters();

            ListHelper.ClearExpiredBlocks();
            ListHelper.ClearAllEventUnDeleteds();

            // daily/weekly mail controls
            MailHelper.CheckAndSendDailyWeeklyMail();

            if (!_SocketServer.IsServerRunning)
            {
                _SocketServer.StartServer();
            }

            ThreadPool.QueueUserWorkItem(IPHelper.ProcessUnresolvedGeos);

            if (_RetentionWorksCount > 5)
            {
                _RetentionWorksCount = 0;

                GC.Collect();
            }
            else
            {
                _RetentionWorksCount++;
            }

            if (this.ServiceWatchTimer != null)
                this.ServiceWatchTimer.Change(SERVICE_WATCH_TIMER_PERIOD, SERVICE_WATCH_TIMER_PERIOD);
        }

        #region Protected Methods

        protected override void OnStop()
        {
            if (this.ServiceWatchTimer != null)
            {
                this.ServiceWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.ServiceWatchTimer.Dispose();
                this.ServiceWatchTimer = null;
            }

            FireWallHelper.RemoveFirewallRules();
            FireWallHelper.StopFirewallScheduler();

            if (_SocketServer != null)
            {
                _SocketServer.StopServer();
            }

            try
            {
                FirewallLogWatcher.StopFirewallWatcher();
            }
            catch (Exception)
            {
            }

            try
            {
                FTP6Watcher.StopFTPWatcher(true);
            }
            catch (Exception)
            {
            }

            try
            {
                MsFTPWatcher.StopFTPWatcher(true);
            }
            catch (Exception)
            {
            }

            
            try
            {
                SMTPWatcher.StopSMTPWatcher(true);
            }
            catch (Exception)
            {
            }

            
            try
            {
                URLScanWatcher.StopUrlScanWatcher(true);
            }
            catch (Exception)
            {

            }

            try
            {
                LogWatcher.StopLogWatcher();
            }
            catch (Exception)
            {
            }

            if (_SendMailWhenServiceStopped && SettingsHelper.Config.IsSendMailWhenServiceStopped)
            {
                MailHelper.SendServiceStoppedMail(null);
            }

            DbHelper.Dispose();

            base.OnStop();
        }

        #endregion Protected Methods
    }
}
