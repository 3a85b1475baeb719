// Stand-in for the platform's service management (BrariVan.Core.ServiceManagement): the base of a
// monitor service that the service host runs in cycles, and its schedulers. The host itself is not here.
using System;

using BrariVan.Core.Credential;

namespace BrariVan.Core.ServiceManagement
{
    public static class ServicesNames
    {
        public const string DashboardMonitor = "DashboardMonitor";
    }

    /// <summary>
    /// Tells the service host when to run a monitor's next cycle.
    /// </summary>
    public abstract class MonitorScheduler
    {
    }

    /// <summary>
    /// Runs a monitor's cycles at a fixed interval.
    /// </summary>
    public class IntervalMonitorScheduler : MonitorScheduler
    {
        public IntervalMonitorScheduler(TimeSpan monitorCycleSleepInterval)
        {
            MonitorCycleSleepInterval = monitorCycleSleepInterval;
        }

        public TimeSpan MonitorCycleSleepInterval { get; private set; }
    }

    /// <summary>
    /// A monitor service: the service host calls ExecuteMonitorCycle as its scheduler says.
    /// </summary>
    public abstract class MonitorServiceSessionBase
    {
        public abstract string ServiceName { get; }

        protected abstract string MonitorLoginName { get; }

        protected abstract string MonitorLoginPassword { get; }

        protected abstract TimeSpan MinimumMonitorCycleSleepInterval { get; }

        public string LicenseKey { get; set; }

        public SecurityCredentials Credentials { get; set; }

        public MonitorScheduler Scheduler { get; set; }

        /// <summary>
        /// Runs one cycle, first signing in with the monitor's login when it has no credentials.
        /// </summary>
        public void ExecuteMonitorCycle()
        {
            if (Credentials == null)
            {
                using (Security.Security security = Security.SecurityFactory.GetInstance())
                    Credentials = security.Authenticate(MonitorLoginName, MonitorLoginPassword);
            }

            ExecuteMonitorCycleCore();
        }

        public abstract void ExecuteMonitorCycleCore();
    }
}
