/*
 * Forwards each Dashboard service call to SecureDelegator, adding the credentials kept from OnInit
 * as the first argument. Every member is virtual, so a subclass can act before or after a call, or
 * replace it, and then defer to the base method. OnInit must run before any service call, or the
 * delegator receives null credentials. SecureDelegator must be set before any call, including the
 * lifecycle ones, because each member uses it directly. IDashboardSecureDelegator mirrors the
 * service calls, each with an added credentials parameter.
 */
using System;
using System.Data;

using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Common;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;

namespace BrariVan.Business.Dashboard
{
    /// <summary>
    /// Stands between the component's local wrapper and its secure delegator: each service call goes
    /// to the delegator with the credentials given at OnInit. A class named by setting
    /// Deployment/InterceptorClass may derive from it to act on the calls.
    /// </summary>
    public class DashboardInterceptor
    {
        /// <summary>
        /// Set only by OnInit, and the same credentials are passed along on every later call.
        /// </summary>
        private SecurityCredentials _credentials;

        /// <summary>
        /// The layer that every call of this class is passed on to.
        /// </summary>
        public virtual IDashboardSecureDelegator SecureDelegator { get; set; }

        /// <summary>
        /// Keeps the caller's credentials.
        /// </summary>
        public virtual void OnInit(object initData)
        {
            // initData must be SecurityCredentials or null, because any other type makes this cast
            // throw InvalidCastException.
            _credentials = (SecurityCredentials)initData;
        }

        public virtual DataSet GetChartDataSet(DBSession session, Chart chart)
        {
            // The result comes straight from the delegator, with nothing changed here.
            return SecureDelegator.GetChartDataSet(_credentials, session, chart);
        }

        public virtual DataSet GetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query)
        {
            return SecureDelegator.GetChartDataSet(_credentials, session, timeSlice, timeDimension, tableName, query);
        }

        public virtual DataSet GetAnalysisDataSet(DBSession session, Analysis analysis)
        {
            return SecureDelegator.GetAnalysisDataSet(_credentials, session, analysis);
        }

        public virtual DataSet GetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids)
        {
            return SecureDelegator.GetDrillAcrossDataSet(_credentials, session, tableName, primaryKey, ids);
        }

        public virtual GridViewCollection GetChartViews(DBSession session, int technicianId)
        {
            return SecureDelegator.GetChartViews(_credentials, session, technicianId);
        }

        public virtual GridView GetChartView(DBSession session, int id)
        {
            return SecureDelegator.GetChartView(_credentials, session, id);
        }

        /// <summary>
        /// This call takes no session, so only the credentials and the view name are passed on.
        /// </summary>
        public virtual DashboardViewDefinition GetDashboardViewDefinition(string dashboardViewName)
        {
            return SecureDelegator.GetDashboardViewDefinition(_credentials, dashboardViewName);
        }

        /// <summary>
        /// This call has no arguments of its own, so the delegator gets only the credentials.
        /// </summary>
        public virtual TimeSliceCollection GetTimeSlices()
        {
            return SecureDelegator.GetTimeSlices(_credentials);
        }

        public virtual void RecalcDataMart(DBSession session, int recalcThresholdInMinutes)
        {
            SecureDelegator.RecalcDataMart(_credentials, session, recalcThresholdInMinutes);
        }

        public virtual void LoadValuesForDimension(DBSession session, Dimension dimension)
        {
            SecureDelegator.LoadValuesForDimension(_credentials, session, dimension);
        }

        /// <summary>
        /// Loading the view definitions takes no session here, only the credentials.
        /// </summary>
        public virtual void LoadDashboardViewDefinitions()
        {
            SecureDelegator.LoadDashboardViewDefinitions(_credentials);
        }

        /// <summary>
        /// The lifecycle calls are forwarded without credentials, matching the delegator's
        /// signatures.
        /// </summary>
        public virtual void OnRegister()
        {
            SecureDelegator.OnRegister();
        }

        public virtual void OnDispose()
        {
            SecureDelegator.OnDispose();
        }

        public virtual void OnRelease()
        {
            SecureDelegator.OnRelease();
        }
    }

    /// <summary>
    /// The secure layer of the component that the interceptor calls: each service call with the caller's credentials.
    /// </summary>
    public interface IDashboardSecureDelegator : IDisposable
    {
        /// <summary>
        /// Each method mirrors a Dashboard service call, with the caller's credentials added as the
        /// first parameter.
        /// </summary>
        DataSet GetChartDataSet(SecurityCredentials credentials, DBSession session, Chart chart);

        DataSet GetChartDataSet(SecurityCredentials credentials, DBSession session, string timeSlice, string timeDimension, string tableName, string query);

        DataSet GetAnalysisDataSet(SecurityCredentials credentials, DBSession session, Analysis analysis);

        DataSet GetDrillAcrossDataSet(SecurityCredentials credentials, DBSession session, string tableName, string primaryKey, IdCollection ids);

        GridViewCollection GetChartViews(SecurityCredentials credentials, DBSession session, int technicianId);

        GridView GetChartView(SecurityCredentials credentials, DBSession session, int id);

        DashboardViewDefinition GetDashboardViewDefinition(SecurityCredentials credentials, string dashboardViewName);

        TimeSliceCollection GetTimeSlices(SecurityCredentials credentials);

        void RecalcDataMart(SecurityCredentials credentials, DBSession session, int recalcThresholdInMinutes);

        void LoadValuesForDimension(SecurityCredentials credentials, DBSession session, Dimension dimension);

        void LoadDashboardViewDefinitions(SecurityCredentials credentials);

        /// <summary>
        /// These lifecycle methods take no credentials.
        /// </summary>
        void OnRegister();

        void OnDispose();

        void OnRelease();
    }
}
