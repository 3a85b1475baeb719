/*
 * Defines the abstract Dashboard component: its service calls, the lifecycle members that the
 * component framework drives, and static access to the "Dashboard" settings section. A concrete
 * class implements every member, and DashboardFactory returns one after calling OnInit with the
 * caller's credentials. The nested TimeSlice class pairs a time-slice enum value with a caption
 * and is the type that charts and analyses use for their period.
 */
using System;
using System.Collections.Generic;
using System.Data;

using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Common;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.Configuration;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;

namespace BrariVan.Business.Dashboard
{
    /// <summary>
    /// The Dashboard service: builds and runs the SQL of dashboard charts and analyses.
    /// Callers get it from DashboardFactory.
    /// </summary>
    public abstract class Dashboard : IDisposable
    {
        #region Statics

        /// <summary>
        /// Category name under which the service logs.
        /// </summary>
        public const string ServiceLoggingCategory = "Dashboard";

        /// <summary>
        /// The settings section "Dashboard".
        /// </summary>
        public static ConfigurationSection Configuration
        {
            // The section is looked up again on every read, because nothing here caches it.
            get { return ConfigurationSection.GetSection("Dashboard"); }
        }

        /// <summary>
        /// The deployment settings of the component, from parameter "Deployment" of section "Dashboard".
        /// </summary>
        public static ComponentConfigurationManager ConfigurationManager
        {
            // Each read creates a new manager, whose DeploymentSpec reads the Deployment
            // parameters of this section when asked.
            get { return new ComponentConfigurationManager(Configuration); }
        }

        #endregion Statics

        #region Service Calls

        public abstract DataSet GetChartDataSet(DBSession session, Chart chart);

        /// <summary>
        /// Runs SQL text the caller supplies, limited by a named time slice on the given time field
        /// of the table.
        /// </summary>
        public abstract DataSet GetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query);

        public abstract DataSet GetAnalysisDataSet(DBSession session, Analysis analysis);

        public abstract DataSet GetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids);

        public abstract GridViewCollection GetChartViews(DBSession session, int technicianId);

        public abstract GridView GetChartView(DBSession session, int id);

        public abstract DashboardViewDefinition GetDashboardViewDefinition(string dashboardViewName);

        public abstract TimeSliceCollection GetTimeSlices();

        /// <summary>
        /// The threshold is in minutes, and the example passes -1 for a full load.
        /// </summary>
        public abstract void RecalcDataMart(DBSession session, int recalcThresholdInMinutes);

        public abstract void LoadValuesForDimension(DBSession session, Dimension dimension);

        public abstract void LoadDashboardViewDefinitions();

        #endregion Service Calls

        #region Component Members

        /// <summary>
        /// The observer whose Pre and Post hooks see the service calls.
        /// </summary>
        public abstract AbstractDashboardObserver Observer { get; set; }

        public abstract string Host { get; set; }

        public abstract int Port { get; set; }

        public abstract InstanceInformation GetInstanceInformation();

        public abstract void Dispose();

        /// <summary>
        /// DashboardFactory passes the caller's SecurityCredentials here as initData.
        /// </summary>
        public abstract void OnInit(object initData);

        public abstract void OnReinit(object initData);

        public abstract void OnRegister();

        public abstract void OnDispose();

        public abstract void OnRelease();

        #endregion Component Members

        /// <summary>
        /// A time slice that charts and analyses can be limited to, with its caption.
        /// </summary>
        public class TimeSlice
        {
            /// <summary>
            /// The enum value is set only here, and Caption stays null until someone assigns it.
            /// </summary>
            public TimeSlice(BrariVan.Core.BOM.Dashboard.TimeSlice enumTimeSlice)
            {
                EnumTimeSlice = enumTimeSlice;
            }

            public BrariVan.Core.BOM.Dashboard.TimeSlice EnumTimeSlice { get; private set; }

            public string Caption { get; set; }
        }
    }

    /// <summary>
    /// Named list type that GetTimeSlices returns.
    /// </summary>
    public class TimeSliceCollection : List<Dashboard.TimeSlice>
    {
    }
}
