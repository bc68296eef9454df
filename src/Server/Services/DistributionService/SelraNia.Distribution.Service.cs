/*
 * Runs as a Windows service that polls a distribution queue on a timer and hands each queued event
 * to distributor objects loaded by reflection from configuration. OnStart reads settings, loads
 * distributors and notification plugins, starts a scheduling manager and then the timer, and each
 * tick goes through OnTimerElapsed. Most ticks drain the queue, deleting an entry only when every
 * distributor accepts it and otherwise marking it for retry until its retry count passes a limit;
 * every few ticks a reminder pass runs instead. Each tick then runs queue transfers and daily
 * cleanup jobs, each isolated in its own try/catch and gated by last-run timestamps. A persisted
 * normal-shutdown flag lets the next start send an alert mail after an unexpected stop.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using SelraNia.Server.Interfaces;
using SelraNia.Common.Logging;
using System.Timers;
using SelraNia.Distribution.Service.WebDAV;
using System.Data;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Distribution.Service
{
    /// <summary>
    /// The service instance is handed to each distributor through Initialize(this) and to
    /// SchedulingManager, which is how they reach WriteLogEntry and NotificationPlugins.
    /// </summary>
    public class DistributionService : ServiceBase
    {
        #region Constants
        /// <summary>
        /// Event id passed to every EventLog.WriteEntry call in WriteLogEntry.
        /// </summary>
        private const int LOG_EVENT_ID = 0;
        /// <summary>
        /// Category passed to every EventLog.WriteEntry call, alongside LOG_EVENT_ID.
        /// </summary>
        private const int LOG_CATEGORY = 0;
        private const int REMINDER_DELTA = -5;
        /// <summary>
        /// Default value for the NotificationPlugins setting; a relative path like this is resolved
        /// against the application base directory in LoadNotificationPlugins.
        /// </summary>
        private const string NOTIFICATION_PLUGIN_PATH = @"SelraNia.Plugins.Notification.dll";
        #endregion

        #region Fields
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// When true, WriteLogEntry also copies messages to the Windows event log; it stays false
        /// until readConfig runs, so the "starting" message goes only to abLog.
        /// </summary>
        private bool useDefaultLog;
        private EventLog eventLog;
        /// <summary>
        /// Assigned in the constructor to Log.DistributionLog; its level flags decide which
        /// messages also reach the event log.
        /// </summary>
        private static Log abLog;
        /// <summary>
        /// Identifies this service's queue entries; passed to UnmarkAsHandled at start and to
        /// GetAndMarkNextDistribution on every queue pass.
        /// </summary>
        private int serviceID;
        /// <summary>
        /// Minutes until a failed entry is retried, used with AddMinutes; default 15.
        /// </summary>
        private int retryInterval;
        /// <summary>
        /// An entry whose retry count is strictly greater than this is deleted; with the default 4,
        /// an entry fetched with 5 retries is dropped without being distributed.
        /// </summary>
        private int retriesLimit;
        /// <summary>
        /// Milliseconds between ticks, converted from seconds in readConfig.
        /// </summary>
        private int timerInterval;
        /// <summary>
        /// Milliseconds between reminder passes; only used in OnStart to derive reminderHandle.
        /// </summary>
        private int remindersInterval;
        /// <summary>
        /// Width in minutes of the reminder window, which ends at the current time.
        /// </summary>
        private int remindersLifetime;
        /// <summary>
        /// Number of ticks per reminder pass, compared with handlesCount in OnTimerElapsed.
        /// </summary>
        private int reminderHandle;
        /// <summary>
        /// Counts ticks that entered queue handling; reset to 0 when it reaches reminderHandle.
        /// </summary>
        private int handlesCount;
        private bool clearCacheOnIdle;
        private bool reportUnexpectedShutdown;
        private IDistributor[] distributors;
        private List<INotificationPlugin> notificationPlugins;
        private System.Timers.Timer timer;
        /// <summary>
        /// Static reentrancy flag for the queue pass; System.Timers.Timer raises Elapsed on pool
        /// threads, so ticks can overlap.
        /// </summary>
        private static bool requestsAreHandled;
        /// <summary>
        /// MinValue makes the first tick after start run the daily polling cleanup; the same holds
        /// for the next three timestamps.
        /// </summary>
        private DateTime lastPollingDeleteTime = DateTime.MinValue;
        private DateTime lastDisableIdleUsersTime = DateTime.MinValue;
        private DateTime lastFeatureUsageTime = DateTime.MinValue;
        private DateTime lastSessionTokensDeleteTime = DateTime.MinValue;
        /// <summary>
        /// Starts at the start time, so the nightly monitor reset needs at least an hour to pass
        /// after the service starts.
        /// </summary>
        private DateTime lastStatusMonitorReset = DateTime.Now;
        /// <summary>
        /// Set while Queue() runs so overlapping ticks skip it.
        /// </summary>
        private static bool abQueueHandled;
        private SchedulingManager _schedulingManager;

        #endregion

        #region Properties

        /// <summary>
        /// Persisted through StateManager; the setter saves at once so the value survives the
        /// process ending, and OnStart reads it to detect an unexpected previous shutdown.
        /// </summary>
        private bool NormalShutdown
        {
            get => StateManager.Instance.Current.NormalShutdown;
            set
            {
                StateManager.Instance.Current.NormalShutdown = value;
                StateManager.Instance.Save();
            }
        }

        private DateTime RemindersQueryTime
        {
            // A stored MinValue means no value has been saved, and the current time is returned
            // instead.
            get
            {
                DateTime dt = StateManager.Instance.Current.RemindersQueryTime;
                return dt == DateTime.MinValue ? DateTime.Now : dt;
            }
            set
            {
                StateManager.Instance.Current.RemindersQueryTime = value;
                StateManager.Instance.Save();
            }
        }
        /// <summary>
        /// Guards both handling flags; C# lock is reentrant, so OnTimerElapsed can call
        /// IsQueueHandled while already holding this lock.
        /// </summary>
        object objLock = new object();

        internal bool IsQueueHandled
        {
            get
            {
                lock (objLock)
                {
                    return requestsAreHandled;
                }
            }
            set
            {
                lock (objLock)
                {
                    requestsAreHandled = value;
                }
            }
        }

        internal bool IsABQueueHandled
        {
            get
            {
                lock (objLock)
                {
                    return abQueueHandled;
                }
            }
            set
            {
                lock (objLock)
                {
                    abQueueHandled = value;
                }
            }
        }

        /// <summary>
        /// Rebuilt by LoadNotificationPlugins, which disposes and clears the old entries first.
        /// </summary>
        public List<INotificationPlugin> NotificationPlugins
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return notificationPlugins;
            }
        }

        #endregion

        #region Costructors
        /// <summary>
        /// InitializeComponent creates the timer and event log, and abLog is set here so
        /// WriteLogEntry works before OnStart reads configuration.
        /// </summary>
        public DistributionService()
        {
            InitializeComponent();
            abLog = Log.DistributionLog;
        }

        /// <summary>
        /// ServiceBase.Run hands the instance to the service control manager and blocks until the
        /// service ends.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new DistributionService());
        } 
        #endregion

        #region Public Methods
        internal void WriteLogEntry(string message, DistributionLogLevel level)
        {
            WriteLogEntry(message, level, null);
        }

        /// <summary>
        /// With useDefaultLog, each message goes to Log.DistributionLog and, if abLog's matching
        /// level is enabled, to the event log; otherwise only abLog is written. Debug and Info map
        /// to Information entries, Error and Fatal both map to Error entries.
        /// </summary>
        internal void WriteLogEntry(string message, DistributionLogLevel level, Exception ex)
        {
            if (useDefaultLog)
            {
                // The exception text is attached to the event log entry as binary data; with no
                // exception, no data is attached.
                byte[] rawData = ex == null ? null : System.Text.Encoding.Default.GetBytes(ex.ToString());
                switch (level)
                {
                    case DistributionLogLevel.Debug:
                        Log.DistributionLog.Debug(message, ex);
                        if (abLog.IsDebugEnabled)
                            eventLog.WriteEntry(message, EventLogEntryType.Information, LOG_EVENT_ID, LOG_CATEGORY, rawData);
                        break;
                    case DistributionLogLevel.Info:
                        Log.DistributionLog.Info(message, ex);
                        if (abLog.IsInfoEnabled)
                            eventLog.WriteEntry(message, EventLogEntryType.Information, LOG_EVENT_ID, LOG_CATEGORY, rawData);
                        break;
                    case DistributionLogLevel.Warn:
                        Log.DistributionLog.Warn(message, ex);
                        if (abLog.IsWarnEnabled)
                            eventLog.WriteEntry(message, EventLogEntryType.Warning, LOG_EVENT_ID, LOG_CATEGORY, rawData);
                        break;
                    case DistributionLogLevel.Error:
                        Log.DistributionLog.Error(message, ex);
                        if (abLog.IsErrorEnabled)
                            eventLog.WriteEntry(message, EventLogEntryType.Error, LOG_EVENT_ID, LOG_CATEGORY, rawData);
                        break;
                    case DistributionLogLevel.Fatal:
                        Log.DistributionLog.Fatal(message, ex);
                        if (abLog.IsFatalEnabled)
                            eventLog.WriteEntry(message, EventLogEntryType.Error, LOG_EVENT_ID, LOG_CATEGORY, rawData);
                        break;
                    // Levels outside the five handled ones are dropped without logging.
                    default:
                        break;
                }
            }
            else
            {
                switch (level)
                {
                    case DistributionLogLevel.Debug:
                        abLog.Debug(message, ex);
                        break;
                    case DistributionLogLevel.Info:
                        abLog.Info(message, ex);
                        break;
                    case DistributionLogLevel.Warn:
                        abLog.Warn(message, ex);
                        break;
                    case DistributionLogLevel.Error:
                        abLog.Error(message, ex);
                        break;
                    case DistributionLogLevel.Fatal:
                        abLog.Fatal(message, ex);
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion

        #region Overriden Methods
        /// <summary>
        /// Order matters: the global server flags and ServerSetup come first, readConfig then loads
        /// distributors and plugins, and UnmarkAsHandled runs before the timer starts so no tick
        /// can fetch entries earlier. Any failure is logged and rethrown, so the service control
        /// manager sees the start fail.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            WriteLogEntry(ExpandServiceName("{0} starting..."), DistributionLogLevel.Info);
            try
            {
                APIManager.AssemblyName = "SelraNia.Server";
                GlobalSettings.IsServer = true;
                SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.IsApplicationAdministrator = true;
                ServerSetup.Setup();
                readConfig();
                InitSchedulingManager() ;
                DitributionCommands.UnmarkAsHandled(serviceID);

                timer.Interval = timerInterval;
                timer.Enabled = true;
                timer.Start();

                // Ticks per reminder pass by integer division: with the defaults 60000 / 5000 =
                // 12, so every twelfth queue tick handles reminders instead.
                if (remindersInterval > timerInterval)
                {
                    reminderHandle = remindersInterval/timerInterval;
                }
                else
                {
                    // When reminders are due no less often than ticks, every second tick becomes a
                    // reminder tick.
                    reminderHandle = 2;
                }
                handlesCount = 0;
                // The alert is sent only when reporting is on and the persisted flag shows the
                // last stop did not go through OnStop or OnShutdown.
                if (reportUnexpectedShutdown && !NormalShutdown)
                {
                    string from = GlobalSettings.ServerSettings["SelraNia.Server.Alert"].AsString("SupportServiceEmailAddress", "dont@reply.me");
                    string to = GlobalSettings.ServerSettings["SelraNia.Server.Alert"].AsString("CompanyHelpdeskEmailAddress", "dont@reply.me");
                    // No mail is sent while the helpdesk address setting still has its placeholder
                    // default.
                    if (!"dont@reply.me".Equals(to))
                    {
                        // The alert goes through every loaded distributor, and a throwing
                        // distributor aborts the start through the catch below.
                        for (int i = 0; i < distributors.Length; i++)
                        {
                            distributors[i].SendMail(from, to, ExpandServiceName("{0}"), "Last shutdown was unexpected. Please check the service logs.");
                        }
                    }
                }
                // Window length in minutes; the default 1440 makes each reminder pass cover the
                // previous 24 hours.
                remindersLifetime = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsInt("ReminderLifetime", 1440);
                // Runs after the distributors exist, since a "mailto:" argument is sent through
                // them.
                HandleStartParameters(args);
            }
            catch (Exception ex)
            {
                WriteLogEntry(ExpandServiceName("{0} failed to start."), DistributionLogLevel.Info, ex);
                throw;
            }
            WriteLogEntry(ExpandServiceName("{0} started successfully."), DistributionLogLevel.Info);
        }

        /// <summary>
        /// When PausePendingScheduledReportsOnStartUp is true, pending report triggers are paused
        /// before the scheduler loads its configuration, and exactly that returned list is resumed
        /// afterwards; nothing is resumed if none were paused.
        /// </summary>
        private void InitSchedulingManager()
        {
            var autoDisableScheduledReport = ConfigReader.GetValue("PausePendingScheduledReportsOnStartUp", false);
            List<QRTZ_SR_TRIGGER> cronTriggers = new List<QRTZ_SR_TRIGGER>();
            if (autoDisableScheduledReport)
            {
                cronTriggers = SelraNia.Server.Data.Dashboard.WebModal.ReportsModal.PausePendingReport();
            }

            _schedulingManager = new SchedulingManager(this);
            _schedulingManager.LoadConfiguration();

            if (autoDisableScheduledReport && cronTriggers.Count > 0)
            {
                SelraNia.Server.Data.Dashboard.WebModal.ReportsModal.ResumePendingReport(cronTriggers);
            }
        }

        /// <summary>
        /// The timer stops first so no further ticks are raised, then the scheduler unloads, the
        /// normal-shutdown flag is persisted and each distributor is finished; a throwing step
        /// skips the rest and the exception is rethrown.
        /// </summary>
        protected override void OnStop()
        {
            WriteLogEntry(ExpandServiceName("{0} stopping..."), DistributionLogLevel.Info);
            try
            {
                timer.Stop();
                if(_schedulingManager != null)
                    _schedulingManager.Unload() ;
                NormalShutdown = true;
                for (int i = 0; i < distributors.Length; i++)
                {
                    distributors[i].Finish();
                }
            }
            catch (Exception ex)
            {
                WriteLogEntry(ExpandServiceName("{0} failed to stop."), DistributionLogLevel.Info, ex);
                throw;
            }
            WriteLogEntry(ExpandServiceName("{0} stopped successfully."), DistributionLogLevel.Info);
        }

        /// <summary>
        /// Stopping the timer only halts polling; queued entries remain for OnContinue, which
        /// restarts the timer and the scheduler.
        /// </summary>
        protected override void OnPause()
        {
            WriteLogEntry(ExpandServiceName("{0} was paused."), DistributionLogLevel.Info);
            timer.Stop();
            if(_schedulingManager != null)
                _schedulingManager.Pause() ;
            base.OnPause();
        }

        protected override void OnContinue()
        {
            WriteLogEntry(ExpandServiceName("{0} was resumed."), DistributionLogLevel.Info);
            timer.Start();
            if(_schedulingManager != null)
                _schedulingManager.Continue() ;
            base.OnContinue();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            WriteLogEntry(string.Format("Power broadcast status: {0}", powerStatus), DistributionLogLevel.Info);
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            WriteLogEntry(string.Format("Session change description: {0}", changeDescription.Reason), DistributionLogLevel.Info);
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// On system shutdown only the persisted flag is set, so the next start sends no
        /// unexpected-shutdown alert.
        /// </summary>
        protected override void OnShutdown()
        {
            WriteLogEntry(ExpandServiceName("{0} shutdown."), DistributionLogLevel.Info);
            NormalShutdown = true;
            base.OnShutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Interval settings are in seconds and are multiplied by 1000 for the timer: TimerInterval
        /// 5 gives 5000 ms and RemindersInterval 60 gives 60000 ms. Values are read as long and
        /// cast to int.
        /// </summary>
        private void readConfig()
        {
            timerInterval = ((int)ConfigReader.GetValue("TimerInterval", 5L))*1000;
            remindersInterval = ((int)ConfigReader.GetValue("RemindersInterval", 60L))*1000;
            useDefaultLog = ConfigReader.GetValue("UseDefaultLog", true);
            serviceID = (int)ConfigReader.GetValue("ServiceID", 1L);
            retryInterval = (int)ConfigReader.GetValue("RetryInterval", 15L);
            retriesLimit = (int)ConfigReader.GetValue("RetriesLimit", 4L);
            clearCacheOnIdle = ConfigReader.GetValue("ClearCacheOnIdle", true);
            reportUnexpectedShutdown = ConfigReader.GetValue("ReportUnexpectedShutdown", true);
            setupDistibutors(ConfigReader.GetValue("Distributors"));
            // Throws if no plugin can be loaded, which makes OnStart fail.
            LoadNotificationPlugins(ConfigReader.GetValue("NotificationPlugins", NOTIFICATION_PLUGIN_PATH));
        }

        /// <summary>
        /// Each comma-separated entry has the form Assembly@Type; the part before the last '@' is
        /// the assembly name and the type name is the entry with every '@' replaced by '.'. For
        /// example "Lib.Mail@SmtpDistributor" loads assembly "Lib.Mail" and creates
        /// "Lib.Mail.SmtpDistributor".
        /// </summary>
        private void setupDistibutors(string distStr)
        {
            if (string.IsNullOrEmpty(distStr))
            {
                WriteLogEntry("No distributors entered for Distributors in App.config.", DistributionLogLevel.Fatal);
                // An empty array keeps every loop over distributors valid, doing nothing.
                distributors = new IDistributor[0];
                return;
            }
            string[] distributorsInfo = distStr.Split(new char[] { ',' });
            distributors = new IDistributor[distributorsInfo.Length];
            for (int i = 0; i < distributorsInfo.Length; i++)
            {
                WriteLogEntry(string.Format("Loading distributor: {0}.", distributorsInfo[i]), DistributionLogLevel.Debug);
                int index = distributorsInfo[i].LastIndexOf("@");
                if (index == -1)
                {
                    WriteLogEntry("\"Distributors\" key was set wrong in the config (missing \"@\".", DistributionLogLevel.Debug);
                    // A malformed entry leaves a null slot, removed by the FindAll below.
                    continue;
                }
                string assemblyName = distributorsInfo[i].Substring(0, index);
                // An exception from loading, creating or initializing a distributor propagates out
                // of readConfig, so OnStart fails.
                Assembly referencedAssembly = Assembly.Load(assemblyName);
                distributors[i] = (IDistributor)referencedAssembly.CreateInstance(distributorsInfo[i].Replace("@", "."));
                distributors[i].Initialize(this);
                WriteLogEntry(string.Format("Loaded \"{0}\".", distributors[i]), DistributionLogLevel.Debug);
            }
            // Compacts the array so later loops never meet a null distributor.
            distributors = Array.FindAll(distributors, d => d != null);
        }

        /// <summary>
        /// Each comma-separated path is trimmed, made absolute against the base directory if
        /// relative, loaded, and scanned for types assignable to INotificationPlugin, one instance
        /// per such type. A failure in one assembly is logged and the next path is tried; only when
        /// the whole list yields no plugin does this throw.
        /// </summary>
        private void LoadNotificationPlugins(string pathList)
        {
            // A null or empty list throws before anything is loaded or disposed.
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(pathList, "pathList");

            string[] paths = pathList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (notificationPlugins == null)
            {
                notificationPlugins = new List<INotificationPlugin>(paths.Length);
            }
            else
            {
                // On reload the old plugins are disposed before the list is cleared, so no live
                // instances are dropped undisposed.
                notificationPlugins.ForEach(delegate (INotificationPlugin x) { x.Dispose(); });
                notificationPlugins.Clear();
            }

            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i].Trim();
                if (!Path.IsPathRooted(path))
                {
                    // For example "SelraNia.Plugins.Notification.dll" becomes that file inside
                    // AppDomain.CurrentDomain.BaseDirectory.
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                }

                try
                {
                    Assembly assembly = Assembly.LoadFile(path);
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (typeof(INotificationPlugin).IsAssignableFrom(type))
                        {
                            INotificationPlugin plugin = (INotificationPlugin)assembly.CreateInstance(type.FullName);
                            if (plugin == null)
                            {
                                WriteLogEntry(string.Format("Failed to load notification plugin '{0}'.", path), DistributionLogLevel.Warn);
                                continue;
                            }
                            else
                            {
                                notificationPlugins.Add(plugin);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Types already added from this assembly before the exception stay in the
                    // list.
                    WriteLogEntry(string.Format("Failed to load notification plugin '{0}'.", path), DistributionLogLevel.Error, ex);
                }
            }
            if (notificationPlugins.Count == 0)
            {
                throw new Exception("No notification plugins loaded.");
            }
            WriteLogEntry(string.Format("Loaded {0} notification plugins.", notificationPlugins.Count), DistributionLogLevel.Info);
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Wired to the timer in InitializeComponent; runs on a thread-pool thread.
        /// </summary>
        private void timer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            OnTimerElapsed();
        }
        /// <summary>
        /// Runs one tick: either a reminder pass or a queue drain, then the cache clear, then the
        /// independent jobs from Queue() to ResetPrincipalMonitorStatus.
        /// </summary>
        private void OnTimerElapsed()
        {
            DistributionEventArgs eventArgs = null;
            WriteLogEntry("Checking distribution queue.", DistributionLogLevel.Debug);
            // Check and set happen under one lock so two overlapping ticks cannot both proceed; a
            // tick that finds the flag set returns at once and also skips every later job in this
            // method.
            lock (objLock)
            {
                if (IsQueueHandled)
                {
                    return;
                }
                // Only ticks that get past the flag count toward the reminder cycle.
                handlesCount++;
                IsQueueHandled = true;
            }
            int entryID = 0;
            int retries = 0;
            try
            {
                bool shouldDelete; // should the data be deleted from the queue or not.
                // With reminderHandle 12, ticks 1 to 11 drain the queue and tick 12 handles
                // reminders and resets the counter; the queue is not drained on a reminder tick.
                if (handlesCount == reminderHandle)
                {
                    handlesCount = 0;
                    DateTime from = DateTime.Now.AddMinutes(-remindersLifetime);
                    DateTime to = DateTime.Now;
                    WriteLogEntry(string.Format("Handling reminders between {0} and {1}.", from, to), DistributionLogLevel.Debug);
                    try
                    {
                        DistributionEventArgs[] reminders;
                        if (DitributionCommands.GetReminders(from, to, out reminders))
                        {
                            WriteLogEntry(string.Format("Found {0} reminders.", reminders.Length), DistributionLogLevel.Debug);
                            List<long> entityIDs = new List<long>();
                            List<long> receipientIDs = new List<long>();
                            List<long> principalIDs = new List<long>();
                            for (int i = 0; i < reminders.Length; i++)
                            {
                                bool distributed = false;
                                for (int j = 0; j < distributors.Length; j++)
                                {
                                    try
                                    {
                                        // A reminder counts as distributed if any distributor
                                        // returns true; a throwing distributor is logged and the
                                        // others still run.
                                        distributed |= distributors[j].Distribute(reminders[i]);
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLogEntry(string.Format("Failed to distribute reminder for entityID: {0} and principalID {1}.", reminders[i].EntityID, reminders[i].PrincipalID), DistributionLogLevel.Error, ex);
                                    }
                                }
                                // Undelivered InfoCenter reminders are collected into three
                                // parallel lists, index i describing the same reminder, with the
                                // first entry of PrincipalsToSend as its recipient.
                                if (!distributed && reminders[i].EntityType == DistributionEntityTypeEnum.InfoCenter)
                                {
                                    entityIDs.Add(reminders[i].EntityID);
                                    receipientIDs.Add(reminders[i].PrincipalsToSend[0]);
                                    principalIDs.Add(reminders[i].PrincipalID);
                                }
                            }
                            WriteLogEntry(string.Format("Failed {0} reminders.", entityIDs.Count), DistributionLogLevel.Debug);
                            if (entityIDs.Count > 0)
                            {
                                // All failed reminders go in one call with the sent flag false.
                                DitributionCommands.SetReminderSent(entityIDs.ToArray(), receipientIDs.ToArray(), principalIDs.ToArray(), false);
                            }
                        }
                        else
                        {
                            WriteLogEntry("No reminders found.", DistributionLogLevel.Debug);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogEntry("Failed to retreive and/or distribute reminder.", DistributionLogLevel.Error, ex);
                    }
                }
                else
                {
                    WriteLogEntry("Getting next items in queue...", DistributionLogLevel.Debug);
                    // Takes entries one at a time until the call returns false; the ref values
                    // describe the current entry and remain set for the outer catch.
                    while (DitributionCommands.GetAndMarkNextDistribution(serviceID, ref entryID, ref retries, ref eventArgs))
                    {
                        try
                        {
                            // Starts true and is ANDed with each distributor's result, so the
                            // entry is deleted only if every distributor returns true and none
                            // throws; results true and false send it to retry.
                            shouldDelete = true;
                            WriteLogEntry(string.Format("Handling event of type {0}. service id: {1}, entry id: {2}", eventArgs.EventType.ToString(), serviceID, entryID), DistributionLogLevel.Debug);
                            // Over-limit entries are deleted without being distributed.
                            if (retries > retriesLimit)
                            {
                                WriteLogEntry("Number of retries exceeded its limit.", DistributionLogLevel.Debug);
                                DitributionCommands.DeleteHandledDistribution(entryID);
                                continue;
                            }
                            for (int i = 0; i < distributors.Length; i++)
                            {
                                try
                                {
                                    // The external users dictionary is filled before each
                                    // distributor call and emptied once per tick after the jobs
                                    // below.
                                    WebDAVDistributor.FillExternalUsersDic();
                                    shouldDelete &= distributors[i].Distribute(eventArgs);
                                }
                                catch (Exception ex)
                                {
                                    shouldDelete = false;
                                    WriteLogEntry(string.Format("Exception occured while event was handled by {0}:\r\n{1}", distributors[i].ToString(), ex.Message), DistributionLogLevel.Error, ex);
                                }

                            }
                            if (shouldDelete)
                            {
                                WriteLogEntry("Event handled successfully.", DistributionLogLevel.Debug);
                                DitributionCommands.DeleteHandledDistribution(entryID);
                                // Scheduler usage is logged only once the entry has been handled
                                // and deleted.
                                if (eventArgs.EntityType == DistributionEntityTypeEnum.Scheduler)
                                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Scheduler, 0, eventArgs.ExtendedProperties);
                            }
                            else
                            {
                                WriteLogEntry(string.Format("Failed handling event of type: {0}\r\nEntryID is {1}.\r\nMarking for retry...", eventArgs.EventType.ToString(), entryID), DistributionLogLevel.Warn);
                                // With the default retryInterval of 15, the entry becomes due
                                // again 15 minutes from now.
                                DitributionCommands.MarkForRetry(entryID, DateTime.Now.AddMinutes(retryInterval));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures around a single entry use the same delete-or-retry rule,
                            // and the loop carries on with the next entry.
                            WriteLogEntry(string.Format("Unexpected error occured when trying to distribute current item:\r\n{0}", ex.Message), DistributionLogLevel.Error, ex);
                            if (retries > retriesLimit)
                            {
                                DitributionCommands.DeleteHandledDistribution(entryID);
                            }
                            else
                            {
                                DitributionCommands.MarkForRetry(entryID, DateTime.Now.AddMinutes(retryInterval));
                            }
                        }
                        finally
                        {
                            // Also runs when the over-limit branch uses continue.
                            WriteLogEntry(string.Format("Finish handling event of type {0}. service id: {1}, entry id: {2}", eventArgs.EventType.ToString(), serviceID, entryID), DistributionLogLevel.Debug);
                        }
                    }
                }
                // Runs after either pass; each cache is cleared only when it holds entries.
                if (clearCacheOnIdle)
                {
                    if (SelraNia.Common.Entities.DocCache.Wrapper.AccountCache.Count > 0) SelraNia.Common.Entities.DocCache.Wrapper.AccountCache.Clear();
                    if (SelraNia.Common.Entities.TemplateCache.Wrapper.AccountCache.Count > 0) SelraNia.Common.Entities.TemplateCache.Wrapper.AccountCache.Clear();
                }
            }
            catch (Exception ex)
            {
                // Reached when fetching or the reminder pass fails outside the inner handlers; a
                // nonzero entryID means an entry was fetched, and it gets the delete-or-retry
                // rule.
                WriteLogEntry(string.Format("Unexpected error occured when trying to retrieve next distribution item:\r\n{0}", ex.Message), DistributionLogLevel.Error, ex);
                if (entryID != 0)
                {
                    if (retries > retriesLimit)
                    {
                        DitributionCommands.DeleteHandledDistribution(entryID);
                    }
                    else
                    {
                        DitributionCommands.MarkForRetry(entryID, DateTime.Now.AddMinutes(retryInterval));
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failed pass does not block later ticks.
                IsQueueHandled = false;
            }

            // Each job below has its own try/catch so one failing job does not stop the rest.
            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call Queue");
                if (!IsABQueueHandled)
                {
                    // Set before Queue() and cleared after it or in the catch, so a throwing
                    // Queue() still lets later ticks run it.
                    IsABQueueHandled = true;
                    Log.ServerLog.Debug("OnTimerElapsed Queue Is not Handled, calling queue");
                    Queue();
                    IsABQueueHandled = false;
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call Queue Error",ex);
                IsABQueueHandled = false;
            }

            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call TransferQueue");
                TransferQueue();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call TransferQueue Error",ex);
            }

            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call DeleteOldPollingEntries");
                DeleteOldPollingEntries();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call DeleteOldPollingEntries Error",ex);
            }

            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call DisableIdleUsers");
                DisableIdleUsers();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call DisableIdleUsers Error",ex);
            }

            // Outside any try, so an exception here skips the remaining jobs of this tick.
            WebDAVDistributor.EmptyExternalUsersDic();
            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call DeleteOldFeatureUsage");
                DeleteOldFeatureUsage();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call DeleteOldFeatureUsage Error",ex);
            }
            
            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call DeleteOldSessionTokens");
                DeleteOldSessionTokens();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call DeleteOldSessionTokens Error",ex);
            }
            
            try
            {
                Log.ServerLog.Debug("OnTimerElapsed call ResetPrincipalMonitorStatus");
                ResetPrincipalMonitorStatus();
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("OnTimerElapsed call ResetPrincipalMonitorStatus Error",ex);
            }
        }

        /// <summary>
        /// Runs only when MonitorUserActivity is on, during local hour 0, and more than an hour
        /// after the last reset, so at most once a night. Started at 23:30, the first reset happens
        /// on a tick after 00:30; started at 00:10, none happens that night because by 01:10 the
        /// hour is 1.
        /// </summary>
        private void ResetPrincipalMonitorStatus()
        {
            bool monitor = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("MonitorUserActivity", false);
            if (monitor)
            {
                if (DateTime.Now.Hour == 0)
                {
                    if (DateTime.Now.AddHours(-1) > lastStatusMonitorReset)
                    {
                        WriteLogEntry("Reseting principal monitor status to Offline", DistributionLogLevel.Info);
                        SelraNia.Server.Data.Dashboard.DashboardModal.Modal.ResetSetMonitorStatus();
                        lastStatusMonitorReset = DateTime.Now;
                        WriteLogEntry("Finished Reseting principal monitor status to Offline", DistributionLogLevel.Info);

                    }
                }
            }
        }

        /// <summary>
        /// Daily gate: runs on the first tick more than a day after the last run. The timestamp is
        /// stored only after the delete returns, so a throwing delete is tried again on the next
        /// tick.
        /// </summary>
        private void DeleteOldSessionTokens()
        {
            if (DateTime.Now.AddDays(-1) > lastSessionTokensDeleteTime)
            {
                WriteLogEntry("Deleting old entries from Feature Usage", DistributionLogLevel.Info);
                SelraNia.Server.Data.Dashboard.WebModal.Modal.DeleteOldSessionTokens();
                lastSessionTokensDeleteTime = DateTime.Now;
                // The logged next time is now plus one day; the actual run happens on the first
                // tick past it.
                WriteLogEntry(string.Format("Finished deleting old session token entries, next scheduled delete: {0}", DateTime.Now.AddDays(1).ToString("dd/MM/yyyy HH:mm")), DistributionLogLevel.Info);
            }
        }

        /// <summary>
        /// Same daily gate as the session token cleanup, with its own timestamp.
        /// </summary>
        private void DeleteOldFeatureUsage()
        {
            if (DateTime.Now.AddDays(-1) > lastFeatureUsageTime)
            {
                WriteLogEntry("Deleting old entries from Feature Usage", DistributionLogLevel.Info);
                SelraNia.Server.Data.Dashboard.WebModal.Modal.DeleteOldFeatureUsageEntries();
                lastFeatureUsageTime = DateTime.Now;
                WriteLogEntry(string.Format("Finished deleting old feature usage entries, next scheduled delete: {0}", DateTime.Now.AddDays(1).ToString("dd/MM/yyyy HH:mm")), DistributionLogLevel.Info);
            }
        }

        /// <summary>
        /// Same daily gate, tracked by lastPollingDeleteTime; the first tick after start always
        /// runs it.
        /// </summary>
        private void DeleteOldPollingEntries()
        {
            if (DateTime.Now.AddDays(-1) > lastPollingDeleteTime)
            {
                WriteLogEntry("Deleting old PollingQueue entries", DistributionLogLevel.Info);
                SelraNia.Server.Data.Dashboard.WebModal.Modal.DeleteOldPollingEntries();
                lastPollingDeleteTime = DateTime.Now;
                WriteLogEntry(string.Format("Finished deleting old PollingQueue entries, next scheduled delete: {0}", DateTime.Now.AddDays(1).ToString("dd/MM/yyyy HH:mm")), DistributionLogLevel.Info);
            }
        }

        /// <summary>
        /// Same daily gate, tracked by lastDisableIdleUsersTime.
        /// </summary>
        private void DisableIdleUsers()
        {
            if (DateTime.Now.AddDays(-1) > lastDisableIdleUsersTime)
            {
                WriteLogEntry("Disabling idle users", DistributionLogLevel.Info);
                SelraNia.Server.AdminConsole.AdminModal.UsersLogic.DisableIdleUsers();
                lastDisableIdleUsersTime = DateTime.Now;
                WriteLogEntry(string.Format("Finished disabling idle users, next scheduled delete: {0}", DateTime.Now.AddDays(1).ToString("dd/MM/yyyy HH:mm")), DistributionLogLevel.Info);
            }
        }

        /// <summary>
        /// One call per tick, guarded by IsABQueueHandled in OnTimerElapsed.
        /// </summary>
        private void Queue()
        {
            SelraNia.Server.Data.Dashboard.QueueLogic.Modal.QueueOne();
        }

        private void TransferQueue()
        {
           SelraNia.Server.AdminConsole.AdminModal.UsersLogic.TransferQueue();
            
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Replaces {0} with ServiceName, set in InitializeComponent.
        /// </summary>
        private string ExpandServiceName(string format)
        {
            return string.Format(format, ServiceName);
        }
        /// <summary>
        /// Only the first argument is read, and only a "mailto:" argument does anything.
        /// "mailto:ops?subject=Hi%20there&amp;body=Test" splits on ':', '?', '=' and '&amp;' into
        /// mailto, ops, subject, Hi%20there, body, Test; From and To both become "ops" and the
        /// subject unescapes to "Hi there". A value containing one of those separators is cut at
        /// it.
        /// </summary>
        private void HandleStartParameters(string[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return;
            }

            string parameter = parameters[0];

            if (parameter.StartsWith("mailto:"))
            {
                string[] tokens = parameter.Split(new char[] { ':', '?', '=', '&' });
                SelraNia.Common.Types.AlertDetails alertDetails = new SelraNia.Common.Types.AlertDetails();
                string tempFrom = GetMailParameter(tokens, "mailto");
                string tempSubject = GetMailParameter(tokens, "subject");
                string tempBody = GetMailParameter(tokens, "body");
                alertDetails.From = tempFrom;
                alertDetails.To = tempFrom;
                alertDetails.Subject = tempSubject == null ? null : Uri.UnescapeDataString(tempSubject);
                alertDetails.Body = tempBody == null ? null : Uri.UnescapeDataString(tempBody);
                if (string.IsNullOrEmpty(alertDetails.Subject))
                {
                    // An empty or missing subject becomes "No subject"; an absent body stays null.
                    alertDetails.Subject = "No subject";
                }
                DistributionEventArgs eventArgs = AdminLogic.CreateEmailEventArgs(alertDetails);
                for (int i = 0; i < distributors.Length; i++)
                {
                    // Return values are ignored; an exception propagates to OnStart, which logs
                    // and rethrows it.
                    distributors[i].Distribute(eventArgs);
                }
            }
        }

        /// <summary>
        /// Finds the first token equal to name and returns the token after it; returns null when
        /// the name is absent or is the last token.
        /// </summary>
        private string GetMailParameter(string[] tokens, string name)
        {
            int index = Array.IndexOf<string>(tokens, name);
            if (index != -1 && index < tokens.Length - 1)
            {
                return tokens[index + 1];
            }
            return null;
        } 
        #endregion

        #region private initializers
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            this.eventLog.Log = "Application";
            this.eventLog.Source = "SelraNia Distribution Service";
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "SelraNia Distribution Service";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();

        } 
        #endregion
    }
}
