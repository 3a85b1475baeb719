using System;

using BrariVan.Core.Configuration;
using BrariVan.Utility.Common;
using BrariVan.Core.DataAccess;
using BrariVan.Core.ServiceManagement;
using BrariVan.Utility.Common.Logging;
using BrariVan.Core.Credential;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
  /// <summary>
  /// This class will monitor the Dashboard Service periodically.
  /// </summary>
  public class DashboardMonitor : MonitorServiceSessionBase
  {
    #region Initializations
    private static readonly string _loginName = "DashboardMonitor";
    private static readonly string _loginPassword = "MONITOR_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// Serves both as the minimum sleep between cycles and as the recalc threshold for schedulers
    /// that are not interval-based.
    /// </summary>
    private const int MinimumMonitorCycleSleepMinutesValue = 15;
    #endregion Initializations

    #region Properties
    public override string ServiceName
    {
      get
      {
        return ServicesNames.DashboardMonitor;
      }
    }

    protected override string MonitorLoginName
    {
      get { return _loginName; }     
    }

    protected override string MonitorLoginPassword
    {
      get { return _loginPassword; }
    }

    protected override TimeSpan MinimumMonitorCycleSleepInterval
    {
      get { return TimeSpan.FromMinutes(MinimumMonitorCycleSleepMinutesValue); }
    }
    #endregion Properties

    #region Constructors
    /// <summary>
    /// Default Constructor
    /// </summary>
    public DashboardMonitor()
      : base()
    {
      // Services do not need a valid license to run. In addition, their client licenses will be checked when authenticating.
      LicenseKey = string.Empty;          
    }

    /// <summary>
    /// Chains to the default constructor, so LicenseKey is cleared before the credentials are set.
    /// </summary>
    public DashboardMonitor(SecurityCredentials credentials)
      : this()
    {      
      Credentials = credentials;
    }
    #endregion Constructors  

    #region Methods
    /// <summary>
    /// Implements monitor logic.
    /// </summary>    
    public override void ExecuteMonitorCycleCore()
    {
      DBSession session = DBSession.OpenNew(Credentials);
      try
      {
        // session is reassigned to the connected one, so the finally block closes whichever
        // exists, including the unconnected one if Connect throws.
        using (session = session.Connect())
        {        
          // The dashboard is disposed before the session is closed.
          using (Dashboard dashboard = DashboardFactory.GetInstance(Credentials))
          {
            int minutes = MinimumMonitorCycleSleepMinutesValue;

            // Use the scheduled cycle time as the threshold if we have an IntervalMonitorScheduler referenced monitor.
            // All the other schedulers (such as the DailyMonitorScheduler...) will be assumed to cycle at most every 15 minutes, just to be safe.            
            if (Scheduler is IntervalMonitorScheduler)
            {
              IntervalMonitorScheduler scheduler = (IntervalMonitorScheduler)this.Scheduler;
              // Fractional minutes are truncated. A 90-minute interval gives 90, and 22.5 minutes
              // gives 22. Any value of 0 or more is sent to the procedure as the threshold.
              minutes = (int)scheduler.MonitorCycleSleepInterval.TotalMinutes;
            }

            Log.Info("Recalculating DataMart with {0} minute(s) threshold", minutes);

            // Recalculate the data mart.
            dashboard.RecalcDataMart(session, minutes);
          }
        }
      }
      finally
      {
        if (session != null)
          session.Close();
      }
    }
    #endregion Methods
  }
}
