/*
 * Creates the QueryBuilder subclass by reflection and raises every failure as a
 * DashboardException. The subclass's assembly-qualified type name comes from the dashboard
 * configuration, chosen by the data access layer's "dialect" setting. The name is cached in a
 * static field, and a fresh instance is created on each call.
 */
using System;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
    /// <summary>
    ///   This class is responsible of creating a new query builder instance using reflection.
    /// </summary>
    internal class QueryBuilderFactory
    {
        #region Constants

        /// <summary>
        /// Filled by the first successful lookup and reused for the life of the process; later
        /// calls ignore the dashboardConfiguration passed to them.
        /// </summary>
        private static string _queryBuilderImplementer = null;

        internal static QueryBuilder GetInstance(SecurityCredentials credentials, DashboardConfiguration dashboardConfiguration)
        {
            string assemblyQualifiedName = string.Empty;
            QueryBuilder queryBuilder = null;            
            try
            {
                assemblyQualifiedName = GetQueryBuilderImplementer(dashboardConfiguration);
                // Type.GetType returns null for an unknown name, and CreateInstance then throws;
                // that exception, like a failed cast to QueryBuilder, is wrapped below with the
                // type name.
                Type dashboardType = Type.GetType(assemblyQualifiedName);
                queryBuilder = (QueryBuilder)Activator.CreateInstance(dashboardType);
                if (queryBuilder == null)
                {
                    throw new DashboardException(DashboardErrorCode.FailToCreateQueryBuilder, assemblyQualifiedName);
                }
                return queryBuilder;
            }
            catch (DashboardException)
            {
                // Rethrown unchanged so that an error already described is not wrapped a second
                // time.
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex, DashboardErrorCode.FailToCreateQueryBuilder, assemblyQualifiedName);
            }
        }
        
        private static string GetQueryBuilderImplementer(DashboardConfiguration dashboardConfiguration)
        {
            try
            {
                // A null result from the configuration leaves the cache empty, so the lookup runs
                // again on the next call.
                if (_queryBuilderImplementer == null)
                {
                    using (DataAccess dataAccess = DataAccessFactory.GetInstance())
                    {
                        string dialect = dataAccess.GetConfigProperty("dialect");

                        _queryBuilderImplementer = dashboardConfiguration.GetQueryBuilderImplementer(dialect);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex, BrariVan.Framework.ErrorHandling.ErrorCode.ConfigurationError);
            }

            return _queryBuilderImplementer;
        }
        #endregion
    }
}
