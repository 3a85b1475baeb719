/*
 * Runs dashboard queries: DashboardImpl turns charts, analyses and dimensions into SQL through a
 * lazily built QueryBuilder, runs it on the caller's DBSession through DataAccess and returns
 * DataSets. View definitions and time slices are cached in static fields. DashboardSecure wraps
 * every public call: it stores the caller's SecurityCredentials under the current thread id,
 * delegates, and removes them afterwards. Code that needs the client's identity, such as loading
 * view definitions and looking up the technician name, reads those credentials back and fails when
 * none are stored. GetTimeSlices returns null until OnInit has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Common;
using BrariVan.Core.BOM.Security;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.Credential;
using BrariVan.Core.DAO.Common;
using BrariVan.Core.DAO.Dashboard;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Localization;
using BrariVan.Core.Security;
using BrariVan.Core.SessionManagement;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Encryption;
using BrariVan.Utility.Filter;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
  internal sealed class DashboardImpl : Dashboard, IComponentImpl
  {
    #region Data Members

    /// <summary>
    /// Dimension values are always read from the first table of the returned DataSet, and from the
    /// first column of that table.
    /// </summary>
    private const int ResultTableIndex = 0;
    private const int DimensionValueColumnIndex = 0;
    /// <summary>
    /// Assigned to the session's NonProviderCommandTimeout just before the data-mart procedure
    /// runs.
    /// </summary>
    private const int DataMartCommandTimeout = 10800; //3 hours

    /// <summary>
    /// Guards the one-time load of _viewDefinitionCollection inside ViewDefinitionCollection.
    /// </summary>
    private object _viewDefinitionLoadLock = new object();
    /// <summary>
    /// Dimension field name, compared case-insensitively in LoadValuesForDimension; dimensions on
    /// this field get an extra localized self entry.
    /// </summary>
    private const string TechnicianField = "respons";
    /// <summary>
    /// Field part of the localization key whose resource text marks the current technician;
    /// GetChartDataSet replaces that text in queries with the caller's full name.
    /// </summary>
    private const string TechnicianSelf = "<self>";

    private const string SystemChartView = "System";
    private const string LocalChartView = "Local";

    private const string DashboardViewKey = "Dashboard.KpiView";
    private const string ChartRenderType = "Chart";
    /// <summary>
    /// Filled in by GetDrillAcrossDataSet with the table, the key column and a comma-separated id
    /// list; the values are placed into the SQL text as given.
    /// </summary>
    private const string DrillAcrossDataSQL = "SELECT * FROM {0} WHERE {1} in ({2})";
    /// <summary>
    /// Formatted by GetLocalizedViewAttribute with a module name (spaces removed) and a field name.
    /// </summary>
    private const string DimensionLocalizationKey = "TechConsole.Dashboard.{0}.Category.{1}.Label";

    /// <summary>
    /// Set by OnInit so that repeated calls skip rebuilding the time slices; OnReinit clears it to
    /// force a rebuild.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Cache for GetComponentCredentials; once it is set, authentication is not repeated.
    /// </summary>
    private SecurityCredentials _generatedComponentCredentials;

    #endregion Data Members

    #region Accessors

    /// <summary>
    /// Shared by all instances and loaded from the database on first access; nothing in this class
    /// resets it once it is loaded.
    /// </summary>
    private static BrariVan.Core.BOM.Dashboard.DashboardViewDefinitionCollection _viewDefinitionCollection;

    /// <summary>
    /// Double-checked lazy load: the outer null test skips locking once the data is loaded, and the
    /// inner test stops a thread that waited on the lock from loading a second time.
    /// </summary>
    private BrariVan.Core.BOM.Dashboard.DashboardViewDefinitionCollection ViewDefinitionCollection
    {
      get
      {
        if (_viewDefinitionCollection == null)
        {
          lock (_viewDefinitionLoadLock)
          {
            if (_viewDefinitionCollection == null)
            {
              // Opening the session needs the client credentials stored for this thread, so the
              // first access throws CredentialsNotInContextException when it happens outside a
              // DashboardSecure call.
              DBSession session = DBSession.OpenNew(GetClientCredentialsFromContext());
              try
              {
                try
                {
                  // The result of Connect replaces the local session, so the finally block closes
                  // the connected session; any load failure is wrapped as
                  // DashboardViewsRetrievalError.
                  using (session = session.Connect())
                    _viewDefinitionCollection = DashboardViewDefinitionDAO.Instance().GetAll(session);
                }
                catch (Exception e)
                {
                  throw new DashboardException(e, DashboardErrorCode.DashboardViewsRetrievalError);
                }
              }
              finally
              {
                if (session != null)
                  session.Close();
              }
            }
          }
        }
        return _viewDefinitionCollection;
      }
    }

    /// <summary>
    /// Filled by GetAllSupportedTimeSlices during OnInit and shared by all instances; it stays null
    /// until then.
    /// </summary>
    private static TimeSliceCollection _timeSlices;


    #endregion Accessors

    #region Methods

    #region Public Non-Secure Methods

    /// <summary>
    /// Gets the specified chart data set.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="chart">The chart.</param>
    /// <returns></returns>
    public override DataSet GetChartDataSet(DBSession session, Chart chart)
    {
      // Checks each chart part that the later steps read, and names the missing part in the
      // exception.
      if (chart == null)
        throw new DashboardException(DashboardErrorCode.NullOrEmptyArgument, "chart");

      if (chart.FirstGrouping == null)
        throw new DashboardException(DashboardErrorCode.ChartIsIncomplete, "FirstGrouping");

      if (chart.Measure == null)
        throw new DashboardException(DashboardErrorCode.ChartIsIncomplete, "Measure");

      if (string.IsNullOrEmpty(chart.TableName))
        throw new DashboardException(DashboardErrorCode.ChartIsIncomplete, "TableName");

      try
      {
        string query = QueryBuilder.GetChartQuery(chart);

        // Every occurrence of the localized self label for the first grouping's module is replaced
        // with the current client's full name. A filter set to the self entry therefore targets
        // whoever runs the chart. GetTechnicianName needs credentials in context.
        query = query.Replace(
                  GetLocalizedViewAttribute(DimensionLocalizationKey, chart.FirstGrouping.DashboardViewDefinition, TechnicianSelf),
                  GetTechnicianName());

        // ActiveQuery keeps the query after the technician substitution but before the time-slice
        // rewrite, so the stored text does not depend on the chosen period.
        chart.ActiveQuery = query;
        string queryToExecute = query;

        // The aliased time filter is rewritten for the chart's period only when the view names a
        // time-slice dimension; otherwise the query runs as built.
        if (chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension != null
          && !string.IsNullOrEmpty(chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension.FieldName))
        {
          string timeDimension = chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension.FieldName;
          BrariVan.Core.BOM.Dashboard.TimeSlice timeSlice = chart.TimePeriod.EnumTimeSlice;
          queryToExecute = QueryBuilder.ReplaceAliasedFilter(query, timeDimension, timeSlice);
        }

        return GetQueryResults(session, chart.TableName, queryToExecute, false);
      }
      catch (DashboardException)
      {
        // DashboardExceptions pass through unchanged; any other exception is wrapped as
        // ErrorGettingTheChartDataSet.
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.ErrorGettingTheChartDataSet);
      }
    }

    /// <summary>
    /// Runs a query the caller already holds and applies only the time-slice rewrite; no validation
    /// or exception wrapping happens here.
    /// </summary>
    public override DataSet GetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query)
    {
      // translate timeSlice to its enumeration
      BrariVan.Core.BOM.Dashboard.TimeSlice timeSliceEnum;
      // If the text names no TimeSlice member, TryParse leaves timeSliceEnum at the enum's zero
      // value, and that value is what gets used.
      Enum.TryParse<BrariVan.Core.BOM.Dashboard.TimeSlice>(timeSlice, out timeSliceEnum);

      string queryToExecute = query;

      // A null or empty timeDimension skips the rewrite, and the query runs unchanged.
      if (!string.IsNullOrEmpty(timeDimension))
        queryToExecute = QueryBuilder.ReplaceAliasedFilter(query, timeDimension, timeSliceEnum);

      return GetQueryResults(session, tableName, queryToExecute, false);
    }

    /// <summary>
    /// Gets the specified analysis data set.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="analysis">The analysis.</param>
    /// <returns></returns>
    public override DataSet GetAnalysisDataSet(DBSession session, Analysis analysis)
    {
      try
      {
        // Failures other than DashboardException are wrapped with the same
        // ErrorGettingTheChartDataSet code that the chart path uses.
        string query = QueryBuilder.GetAnalysisQuery(analysis);

        return GetQueryResults(session, analysis.TableName, query, false);
      }
      catch (DashboardException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.ErrorGettingTheChartDataSet);
      }
    }

    /// <summary>
    /// Gets the chart views.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <returns></returns>
    public override GridViewCollection GetChartViews(DBSession session, int technicianId)
    {
      try
      {
        // Asks GridViewDAO for the views registered under the dashboard KPI view key with the
        // Chart render type for this technician.
        return GridViewDAO.Instance().FindRenderTypeViews(session, DashboardViewKey, ChartRenderType, technicianId);
      }
      catch (DashboardException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.ChartViewsRetrievalError);
      }
    }

    /// <summary>
    /// Gets the chart view by id.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="id">The chart id.</param>
    /// <returns></returns>
    [ComponentMethodType(ComponentMethodTypeAttribute.ActionType.Visible)]
    public override GridView GetChartView(DBSession session, int id)
    {
      try
      {
        // Retrieves a single grid view by id; failures other than DashboardException become
        // ChartViewsRetrievalError.
        return GridViewDAO.Instance().Retrieve(session, id);
      }
      catch (DashboardException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.ChartViewsRetrievalError);
      }
    }

    /// <summary>
    /// Gets the GraphModule Dashboard View data.
    /// </summary>
    /// <param name="dashboardViewName">The Dashboard View Name.</param>
    /// <returns></returns>
    public override DashboardViewDefinition GetDashboardViewDefinition(string dashboardViewName)
    {
      try
      {
        // This DashboardException is thrown inside the try block, but the rethrow clause lets it
        // through without wrapping.
        if (string.IsNullOrEmpty(dashboardViewName))
          throw new DashboardException(DashboardErrorCode.NullOrEmptyArgument);

        // Case-insensitive linear search in which the first match wins; the first access may load
        // the whole collection from the database.
        foreach (DashboardViewDefinition viewDefinition in ViewDefinitionCollection)
          if (String.Compare(viewDefinition.DashboardViewName, dashboardViewName, true) == 0)
            return viewDefinition;

        // Reached whenever nothing matches, including when the collection is empty.
        throw new DashboardException(DashboardErrorCode.NoCorrespondingViewWasFound);
      }
      catch (DashboardException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.DashboardViewDefinitionRetreivalError, dashboardViewName);
      }
    }

    /// <summary>
    /// Returns the shared collection built in OnInit, or null if OnInit has not run.
    /// </summary>
    public override TimeSliceCollection GetTimeSlices()
    {
      return _timeSlices;
    }

    public override void LoadDashboardViewDefinitions()
    {
      // Reading the property is the purpose of this method: it forces the lazy database load so
      // that later lookups are served from the cache.
      BrariVan.Core.BOM.Dashboard.DashboardViewDefinitionCollection viewDefinitionCollection = ViewDefinitionCollection;
    }

    #endregion Public Non-Secure Methods

    #region Component Methods

    /// <summary>
    /// Initializes the component.
    /// </summary>
    /// <param name="initData">Initialization data.</param>
    public override void OnInit(object initData)
    {
      if (_isInitialized)
        return;

      GetAllSupportedTimeSlices();

      _isInitialized = true;
    }

    /// <summary>
    /// Rebuilds _timeSlices from scratch, creating one TimeSlice per enum member except Custom and
    /// giving each a caption from the default localizer.
    /// </summary>
    private void GetAllSupportedTimeSlices()
    {
      _timeSlices = new TimeSliceCollection();
      var values = Enum.GetValues(typeof(BrariVan.Core.BOM.Dashboard.TimeSlice));

      ILocalizer localizer = Localization.GetDefaultLocalizer();

      foreach (int value in values)
      {
        TimeSlice timeSlice = new TimeSlice((BrariVan.Core.BOM.Dashboard.TimeSlice)value);

        // Custom is left out, so the collection holds only predefined periods.
        if (timeSlice.EnumTimeSlice != BrariVan.Core.BOM.Dashboard.TimeSlice.Custom)
        {
          // The caption key embeds the member's name as returned by Enum.GetName.
          timeSlice.Caption = localizer[string.Format("TechConsole.Dashboard.TimeSlice.{0}.Label", Enum.GetName(typeof(BrariVan.Core.BOM.Dashboard.TimeSlice), timeSlice.EnumTimeSlice))];
          _timeSlices.Add(timeSlice);
        }
      }
    }

    /// <summary>
    /// These lifecycle hooks do no work in this class.
    /// </summary>
    public override void OnRegister()
    {

    }

    public override void OnDispose()
    {

    }

    public override void OnRelease()
    {

    }

    #endregion Component Methods

    #region Private methods

    /// <summary>
    /// Runs the SQL through a DataAccess instance that is disposed afterwards; tableName names the
    /// table in the returned DataSet.
    /// </summary>
    private DataSet GetQueryResults(DBSession session, string tableName, string query, bool recalcMart)
    {
      using (DataAccess dataAccess = DataAccessFactory.GetInstance())
      {
        // When requested, the data mart is reloaded first without a threshold (-1). A reload
        // failure is only logged, so the query still runs against the existing data.
        if (recalcMart)
        {
          try
          {
            RecalcDataMart(session, -1);
          }
          catch (Exception e)
          {
            Log.Error(e);
          }
        }

        return dataAccess.ExecuteSQLQueryAsDataSet(session, query, tableName);
      }
    }

    /// <summary>
    /// Gets the drill across data set.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="primaryKey">The primary key.</param>
    /// <param name="ids">The ids.</param>
    /// <returns></returns>
    [ComponentMethodType(ComponentMethodTypeAttribute.ActionType.Visible)]
    public override DataSet GetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids)
    {
      // build the database id parameters
      ArrayList databaseDrillAcrossIds = new ArrayList();
      // Each batch starts with the sentinel -1, so a batch is never empty; with no ids at all, the
      // single query filters on IN (-1).
      string drillAcrossIdFilter = "-1";

      for (int i = 0; i < ids.Count; i++)
      {
        // A new batch begins every 200 ids. Example: 450 ids give batches for ids 0 to 199, 200 to
        // 399 and 400 to 449, each prefixed by -1, so three queries run.
        if (i > 0 && i % 200 == 0)
        {
          databaseDrillAcrossIds.Add(drillAcrossIdFilter);
          drillAcrossIdFilter = "-1";
        }

        // The filter always holds at least -1, so a comma is added before every id.
        if (!string.IsNullOrEmpty(drillAcrossIdFilter))
          drillAcrossIdFilter += ",";

        drillAcrossIdFilter += ids[i];
      }

      // add the final one
      databaseDrillAcrossIds.Add(drillAcrossIdFilter);

      DataSet resultDataSet = null;
      using (DataAccess dataAccess = DataAccessFactory.GetInstance())
      {
        // Runs one query per batch; the first result becomes the DataSet and later results are
        // merged into it, so rows for all ids end up together.
        for (int i = 0; i < databaseDrillAcrossIds.Count; i++)
        {
          string query = string.Format(DrillAcrossDataSQL, tableName, primaryKey, databaseDrillAcrossIds[i]);
          DataSet partialResultDataSet = dataAccess.ExecuteSQLQueryAsDataSet(session, query, tableName);

          if (i == 0)
            resultDataSet = partialResultDataSet;
          else
            resultDataSet.Merge(partialResultDataSet);
        }
      }
      return resultDataSet;
    }

    /// <summary>
    /// Builds the key from the view's module name with spaces removed (empty when the name is null)
    /// and the given field, then returns the default localizer's text. Example: module "Asset
    /// Module" and field &lt;self&gt; give
    /// TechConsole.Dashboard.AssetModule.Category.&lt;self&gt;.Label.
    /// </summary>
    private string GetLocalizedViewAttribute(string formattingString, BrariVan.Core.BOM.Dashboard.DashboardViewDefinition viewDefinition, string fieldName)
    {
      string moduleName = viewDefinition.ModuleName != null ? viewDefinition.ModuleName.Replace(" ", "") : string.Empty;

      string localizationKey = string.Format(formattingString, moduleName, fieldName);

      return Localization.GetDefaultLocalizer().GetResourceString(localizationKey);
    }

    /// <summary>
    /// Looks up the client session for the credentials stored on this thread and returns its full
    /// name; it throws when no credentials are in context.
    /// </summary>
    private string GetTechnicianName()
    {
      BrariVan.Core.SessionManagement.SessionManagement sessionManagement = SessionManagementFactory.GetInstance();
      ClientSessionInfo sessionInfo = sessionManagement.GetClientSessionInfo(GetClientCredentialsFromContext());

      return sessionInfo.ClientFullName;
    }

    /// <summary>
    /// Loads all of the distinct values for the input dimension from the database.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="dimension">The dimension.</param>
    public override void LoadValuesForDimension(DBSession session, BrariVan.Core.BOM.Dashboard.Dimension dimension)
    {
      // Appends each value from the first column of the query's first table to dimension.Values.
      // For the technician field, matched case-insensitively, it also appends the localized self
      // label, which GetChartDataSet later swaps for the caller's name.
      try
      {
        string query = QueryBuilder.GetDimensionValuesQuery(dimension);

        DataSet dataSet = GetQueryResults(session, dimension.DashboardViewDefinition.TableName, query, false);

        // Values are added only when the result has at least one table and that table has a
        // column.
        if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[ResultTableIndex].Columns.Count > 0)
        {
          foreach (BrariVanDataRow dataRow in dataSet.Tables[ResultTableIndex].Rows)
          {
            dimension.Values.Add(dataRow[DimensionValueColumnIndex]);
          }
        }

        // TM-10239: dimensions values with 'self' shouldn't display the name
        // TM-12409: Applying the fix for Live Dashboard too
        if (String.Compare(dimension.FieldName, TechnicianField, true) == 0)
          dimension.Values.Add(GetLocalizedViewAttribute(DimensionLocalizationKey, dimension.DashboardViewDefinition, TechnicianSelf));
      }
      catch (DashboardException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DashboardException(e, DashboardErrorCode.DimensionValuesError);
      }
    }

    /// <summary>
    /// Runs the DataMart$LoadAll procedure on the caller's session. A threshold of -1 or lower
    /// sends no parameter; zero or higher is passed as the single input parameter. Example: 30
    /// sends 30, while -1 sends nothing.
    /// </summary>
    public override void RecalcDataMart(DBSession session, int recalcThresholdInMinutes)
    {
      using (DataAccess da = DataAccessFactory.GetInstance())
      {
        // Use DatabaseDialectHelper to normalize the parameter name.
        string paramName = DatabaseDialectHelper.NormalizeStoredProcedureParameter("RecalcThresholdInMinutes");

        IList parameterArray = null;

        if (recalcThresholdInMinutes > -1)
        {
          parameterArray = new ArrayList(1);
          parameterArray.Add(new DBParameter(paramName, recalcThresholdInMinutes, DBParameterType.In));
        }

        // Raises the timeout on the caller's session before the long procedure runs; nothing here
        // restores the earlier value.
        session.NonProviderCommandTimeout = DataMartCommandTimeout;

        da.ExecuteProcedure(session, "DataMart$LoadAll", string.Empty, parameterArray, true);
      }
    }

    #endregion Private methods

    #endregion Methods
    #region IComponentImpl Members
    
    private InstanceCreationStrategyType _creationStrategyType;

    /// <summary>
    /// Set internally by whoever creates the instance; DashboardSecure.Dispose reads it to decide
    /// whether to call OnDispose.
    /// </summary>
    public InstanceCreationStrategyType CreationStrategyType
    {
      get { return _creationStrategyType; }
      internal set { _creationStrategyType = value; }
    }

    /// <summary>
    /// Clears the init flag and runs OnInit again, so the time slices and their captions are
    /// rebuilt; cached view definitions and the query builder are kept.
    /// </summary>
    public override void OnReinit(object initData)
    {
      Log.InfoForce(Dashboard.ServiceLoggingCategory, "Reinitializing Dashboard Service...");

      // Make sure we're not initialized at the very start
      _isInitialized = false;

      OnInit(initData);
    }

    private DashboardConfiguration _dashboardConfiguration;
    /// <summary>
    /// Fetches the DashboardConfiguration singleton on first use and keeps it for this instance.
    /// </summary>
    internal DashboardConfiguration DashboardConfiguration
    {
      get
      {
        if (_dashboardConfiguration == null)
          _dashboardConfiguration = DashboardConfiguration.Instance();
        
        return _dashboardConfiguration;
      }
    }
    
    private QueryBuilder _queryBuilder;
    internal QueryBuilder QueryBuilder
    {
      get
      {
        // Created on first use from the component's own credentials, not the client's, plus the
        // shared configuration, and kept for the life of this instance.
        if (_queryBuilder == null)
          _queryBuilder = QueryBuilderFactory.GetInstance(GetComponentCredentials(), DashboardConfiguration);

        return _queryBuilder;
      }
    }    

    #region event Observer

    private AbstractDashboardObserver _observer;

    public override AbstractDashboardObserver Observer
    {
      [System.Diagnostics.DebuggerNonUserCode]
      get { return _observer; }
      [System.Diagnostics.DebuggerNonUserCode]
      set { _observer = value; }
    }
    #endregion event Observer

    #region network related members

    /// <summary>
    /// Host always reads N/A and Port always reads -1; both setters discard the value.
    /// </summary>
    public override string Host
    {
      [System.Diagnostics.DebuggerNonUserCode]
      get { return "N/A"; }
      [System.Diagnostics.DebuggerNonUserCode]
      set { }
    }

    public override int Port
    {
      [System.Diagnostics.DebuggerNonUserCode]
      get { return -1; }
      [System.Diagnostics.DebuggerNonUserCode]
      set { }
    }

    #endregion network-related members

    #region security methods
    /// <summary>
    /// This method looks up the internal credentials store in search
    /// for the credentials of this component, and returns them.
    /// </summary>
    /// <returns>SecurityCredentials - The Credentials of your component.</returns>
    [System.Diagnostics.DebuggerNonUserCode]
    internal SecurityCredentials GetComponentCredentials()
    {
      // Authenticates once under the component's own name and caches the result, which later calls
      // return directly.
      if (_generatedComponentCredentials != null)
        return _generatedComponentCredentials;

      ComponentName name = CreateComponentName();
      using (BrariVan.Core.Security.Security securityAPI = BrariVan.Core.Security.SecurityFactory.GetInstance())
        _generatedComponentCredentials = securityAPI.Authenticate(name);

      return _generatedComponentCredentials;
    }

    #region context methods
    /// <summary>
    /// Client credentials per thread, keyed by SystemUtility.CurrentThreadId; every read and write
    /// takes ContextMapLock.
    /// </summary>
    private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();
    private object ContextMapLock = new object();

    /// <summary>
    /// Gets the client credential from the context.
    /// </summary>
    /// <returns></returns>
    [System.Diagnostics.DebuggerNonUserCode]
    internal SecurityCredentials GetClientCredentialsFromContext()
    {
      // Throws CredentialsNotInContextException when this thread has no entry, which is the case
      // outside a DashboardSecure call.
      lock (ContextMapLock)
      {
        int threadId = SystemUtility.CurrentThreadId;
        if (ThreadingContextMap.ContainsKey(threadId))
          return ThreadingContextMap[threadId];
        else
          throw new CredentialsNotInContextException(CredentialsErrorCode.NoCredentialsInContext);
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    internal void SetClientCredentialsInContext(SecurityCredentials credentials)
    {
      lock (ContextMapLock)
      {
        int threadId = SystemUtility.CurrentThreadId;
        // There is one slot per thread, so credentials set here replace any earlier ones for the
        // same thread.
        if (ThreadingContextMap.ContainsKey(threadId))
          ThreadingContextMap.Remove(threadId);
        ThreadingContextMap[threadId] = credentials;
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    internal void RemoveClientCredentialsFromContext()
    {
      lock (ContextMapLock)
      {
        // Removing when no entry exists does nothing, so the finally blocks in DashboardSecure can
        // always call this.
        int threadId = SystemUtility.CurrentThreadId;
        if (ThreadingContextMap.ContainsKey(threadId))
          ThreadingContextMap.Remove(threadId);
      }
    }
    #endregion context methods

    [System.Diagnostics.DebuggerNonUserCode]
    private ComponentName CreateComponentName()
    {
      string name = "Dashboard";
      // The password is derived from the fixed component name, and the two together form the
      // ComponentName that GetComponentCredentials authenticates.
      string password = ComponentEncryption.CreateComponentPassword(name);
      return new ComponentName(name, password);
    }
    #endregion security methods

    #region not-yet-implemented members
    /// <summary>
    /// Always returns null, and DashboardSecure.GetInstanceInformation passes that null on.
    /// </summary>
    public override InstanceInformation GetInstanceInformation()
    {
      return null;
    }

    /// <summary>
    /// Does nothing; teardown goes through OnDispose from DashboardSecure.Dispose, which is also
    /// empty here.
    /// </summary>
    public override void Dispose()
    {
    }
    #endregion not-yet-implemented members
    #endregion IComponentImpl Members
  }

  #region: Secure :
  /// <summary>
  /// Delegator that exposes the dashboard calls with an extra SecurityCredentials argument. Each
  /// method stores the credentials for the current thread, calls the DashboardImpl method of the
  /// same name, and removes them in finally even when that call throws.
  /// </summary>
  [System.Diagnostics.DebuggerNonUserCode]
  internal sealed class DashboardSecure : IDashboardSecureDelegator
  {
    #region constructor
    private DashboardImpl impl;
    /// <summary>
    /// Holds the DashboardImpl that every call is forwarded to; Dispose sets it to null.
    /// </summary>
    internal DashboardSecure(DashboardImpl impl)
    {
      this.impl = impl;
    }
    #endregion constructor

    #region Dashboard Implementation

    [System.Diagnostics.DebuggerNonUserCode]
    public DataSet GetChartDataSet(SecurityCredentials credentials, DBSession session, Chart chart)
    {
      try
      {
        // Credentials must be in context before delegating, because the technician-name lookup and
        // the view-definition load read them back.
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetChartDataSet(session, chart);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public DataSet GetChartDataSet(SecurityCredentials credentials, DBSession session, string timeSlice, string timeDimension, string tableName, string query)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetChartDataSet(session, timeSlice, timeDimension, tableName, query);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public DataSet GetAnalysisDataSet(SecurityCredentials credentials, DBSession session, Analysis analysis)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetAnalysisDataSet(session, analysis);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public DataSet GetDrillAcrossDataSet(SecurityCredentials credentials, DBSession session, string tableName, string primaryKey, BrariVan.Core.BOM.IdCollection ids)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetDrillAcrossDataSet(session, tableName, primaryKey, ids);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public GridViewCollection GetChartViews(SecurityCredentials credentials, DBSession session, int technicianId)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetChartViews(session, technicianId);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public GridView GetChartView(SecurityCredentials credentials, DBSession session, int id)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetChartView(session, id);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public DashboardViewDefinition GetDashboardViewDefinition(SecurityCredentials credentials, string dashboardViewName)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        return impl.GetDashboardViewDefinition(dashboardViewName);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public TimeSliceCollection GetTimeSlices(SecurityCredentials credentials)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        // GetTimeSlices reads no credentials but follows the same pattern as the other calls.
        return impl.GetTimeSlices();
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public void RecalcDataMart(SecurityCredentials credentials, DBSession session, int recalcThresholdInMinutes)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        impl.RecalcDataMart(session, recalcThresholdInMinutes);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public void LoadValuesForDimension(SecurityCredentials credentials, DBSession session, BrariVan.Core.BOM.Dashboard.Dimension dimension)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        impl.LoadValuesForDimension(session, dimension);
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    public void LoadDashboardViewDefinitions(SecurityCredentials credentials)
    {
      try
      {
        impl.SetClientCredentialsInContext(credentials);
        impl.LoadDashboardViewDefinitions();
      }
      finally
      {
        impl.RemoveClientCredentialsFromContext();
      }
    }

    #endregion Dashboard Implementation

    #region delegator's notimplemented methods
    public BrariVan.Framework.Component.InstanceInformation GetInstanceInformation()
    {
      return impl.GetInstanceInformation();
    }
    #endregion delegator's notimplemented methods

    #region IDisposable Members

    /// <summary>
    /// System required method.
    /// </summary>
    public void Dispose()
    {
      // Dispose of the component.
      if (impl != null)
      {
        // Only instances created by accessor creation get OnDispose here. The reference is dropped
        // in every case, after which the null-checked lifecycle methods below do nothing.
        if (impl.CreationStrategyType ==
      BrariVan.Framework.Component.InstanceCreationStrategyType.AccessorCreation)
          // Call the destructor.
          impl.OnDispose();

        impl = null;
      }
    }
    #endregion IDisposable Members

    #region component methods
    public void OnInit(object initData) { /*initData is serialized to implementor's onInit method*/ }
    public void OnReinit(object initData) { if (impl != null) impl.OnReinit(initData); }
    public void OnRegister() { if (impl != null) impl.OnRegister(); }
    /// <summary>
    /// Delegates to Dispose, so it also clears impl.
    /// </summary>
    public void OnDispose() { Dispose(); }
    public void OnRelease() { if (impl != null) impl.OnRelease(); }
    #endregion
  }
  #endregion: Secure :
}
