/*
 * Holds dashboard settings in a single lazily created instance and works out which query builder
 * class to use for a database dialect. The builder name is read from the Dashboard configuration
 * under the QueryBuilder key, with the dialect as the attribute. It is cached together with that
 * dialect. When the configuration has no entry, the SQL query builder name is used instead.
 */
using System;

using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
	/// <summary>
	/// Represents the configuration of the Dashboard component.
	/// </summary>
	public class DashboardConfiguration
	{
		#region Initializations
		private const string ResourceLibraryNameString = "ResourceLibraryName";        
		private const string QueryBuilderString = "QueryBuilder";
    private const string DefaultQueryBuilder = "BrariVan.Business.Dashboard.DashboardImpl.SQLQueryBuilder";
		#endregion

		#region Properties
    private string _resourceLibraryName;
    /// <summary>
    /// These two fields form a cache pair: the implementer name is valid only for the dialect
    /// stored beside it.
    /// </summary>
    private string _queryBuilderImplementer = null;
    private string _queryBuilderDialect = null;

    public string ResourceLibraryName
		{
			get
			{
				return _resourceLibraryName;
			}
			private set
			{
				_resourceLibraryName = value;
			}
		}
		#endregion

		#region Constructors / Instance
    private static DashboardConfiguration _instance;

    /// <summary>
    /// Creates the instance on the first call and returns the same one afterwards; any failure
    /// while constructing it is wrapped as ConfigurationFileError.
    /// </summary>
    public static DashboardConfiguration Instance()
    {
      try
      {
        if (_instance == null)
          _instance = new DashboardConfiguration();
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.ConfigurationFileError);
      }
      return _instance;
    }    
    #endregion

		#region Methods
		/// <summary>
		/// Get the query builder implementer string form configuration file.
		/// </summary>
    /// <returns>string: Full name of the query builder implementer for the input dialect.</returns>
    public string GetQueryBuilderImplementer(string dialect)
		{        
      // Reads the configuration again when nothing is cached or the dialect differs from the
      // cached one. Example: calls with dialects A, A, B read the configuration twice, because the
      // second A is served from the cache.
      if (String.IsNullOrEmpty(_queryBuilderImplementer) || _queryBuilderDialect != dialect)
      {
        _queryBuilderDialect = dialect;
        _queryBuilderImplementer = Dashboard.Configuration.GetAttributeValue(QueryBuilderString, dialect);

        // A missing entry is logged as an error but not thrown, and the default builder name is
        // cached for this dialect so the lookup is not repeated.
        if (String.IsNullOrEmpty(_queryBuilderImplementer))
        {
          DashboardException ex = new DashboardException(DashboardErrorCode.NoQueryBuilderOnConfiguration, DefaultQueryBuilder);
          Log.Error(ex);
          _queryBuilderImplementer = DefaultQueryBuilder;
        }
      }

      return _queryBuilderImplementer;
		}
		#endregion     
	}
}
