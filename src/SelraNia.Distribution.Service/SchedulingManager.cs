/*
 * Wraps one Quartz.NET scheduler for the service's lifetime: LoadConfiguration builds it from the
 * "quartz" config section, starts it and logs its name, Pause puts it on standby, Continue starts
 * triggers firing again, and Unload shuts it down. LoadConfiguration must run first, because the
 * other methods use the scheduler field it sets.
 */
namespace SelraNia.Distribution.Service
{
    using System.Collections.Specialized;
    using System.Configuration;
    using Quartz;
    using Quartz.Impl;

    /// <summary>The service's Quartz.NET scheduler, built from the "quartz" config section (ADO job store on the SelraNia database).</summary>
    internal class SchedulingManager
    {
        private readonly DistributionService service;
        private IScheduler scheduler;

        public SchedulingManager(DistributionService service)
        {
            this.service = service;
        }

        public void LoadConfiguration()
        {
            NameValueCollection properties = (NameValueCollection)ConfigurationManager.GetSection("quartz");
            scheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
            scheduler.Start().GetAwaiter().GetResult();
            service.WriteLogEntry(string.Format("Scheduler {0} started.", scheduler.SchedulerName), DistributionLogLevel.Info);
        }

        public void Pause()
        {
            scheduler.Standby().GetAwaiter().GetResult();
        }

        public void Continue()
        {
            scheduler.Start().GetAwaiter().GetResult();
        }

        public void Unload()
        {
            // Passing true makes Shutdown wait for running jobs to finish before this blocking
            // call returns.
            scheduler.Shutdown(true).GetAwaiter().GetResult();
        }
    }
}
