/*
 * Gives a Pre and Post hook for every service call of Dashboard, each taking the same arguments as
 * its call. Every body is empty, so a subclass overrides only the hooks it needs. The hooks return
 * nothing and the Post hooks get the call's arguments rather than its result, so an observer can
 * watch calls but cannot change what they return.
 */
using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;

namespace BrariVan.Business.Dashboard
{
    /// <summary>
    /// Sees each service call of the component before and after it runs. Callers hand their own
    /// observer in through Dashboard.Observer; every hook does nothing unless overridden.
    /// </summary>
    public abstract class AbstractDashboardObserver
    {
        /// <summary>
        /// Pair for the overload that takes a Chart object.
        /// </summary>
        public virtual void PreGetChartDataSet(DBSession session, Chart chart)
        {
        }

        public virtual void PostGetChartDataSet(DBSession session, Chart chart)
        {
        }

        /// <summary>
        /// Pair for the saved-query overload, with the time slice, time field, table and SQL text
        /// as strings.
        /// </summary>
        public virtual void PreGetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query)
        {
        }

        public virtual void PostGetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query)
        {
        }

        public virtual void PreGetAnalysisDataSet(DBSession session, Analysis analysis)
        {
        }

        public virtual void PostGetAnalysisDataSet(DBSession session, Analysis analysis)
        {
        }

        public virtual void PreGetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids)
        {
        }

        public virtual void PostGetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids)
        {
        }

        public virtual void PreGetChartViews(DBSession session, int technicianId)
        {
        }

        public virtual void PostGetChartViews(DBSession session, int technicianId)
        {
        }

        public virtual void PreGetChartView(DBSession session, int id)
        {
        }

        public virtual void PostGetChartView(DBSession session, int id)
        {
        }

        /// <summary>
        /// This hook and its Post partner take no session, like the service call they mirror.
        /// </summary>
        public virtual void PreGetDashboardViewDefinition(string dashboardViewName)
        {
        }

        public virtual void PostGetDashboardViewDefinition(string dashboardViewName)
        {
        }

        public virtual void PreGetTimeSlices()
        {
        }

        public virtual void PostGetTimeSlices()
        {
        }

        /// <summary>
        /// Gets the same threshold in minutes that RecalcDataMart received.
        /// </summary>
        public virtual void PreRecalcDataMart(DBSession session, int recalcThresholdInMinutes)
        {
        }

        public virtual void PostRecalcDataMart(DBSession session, int recalcThresholdInMinutes)
        {
        }

        /// <summary>
        /// Gets the dimension whose values the call loads, the same object the caller passed.
        /// </summary>
        public virtual void PreLoadValuesForDimension(DBSession session, Dimension dimension)
        {
        }

        public virtual void PostLoadValuesForDimension(DBSession session, Dimension dimension)
        {
        }

        public virtual void PreLoadDashboardViewDefinitions()
        {
        }

        public virtual void PostLoadDashboardViewDefinitions()
        {
        }
    }
}
