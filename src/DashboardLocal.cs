/*
 * Exposes the Dashboard service in local, in-process mode. Each data method wraps one call to a
 * per-instance interceptor between optional observer Pre and Post hooks and trace logging, and
 * turns any exception that is not a BaseException into a DashboardException. OnInit must run
 * first: it takes a new interceptor from InterceptorHelper and sets as its SecureDelegator a
 * DashboardSecure around a DashboardImpl obtained through the configured creation strategy. The
 * strategy, the implementation class name and the interceptor type are resolved under locks into
 * static fields shared by all instances. OnDispose, reached through Dispose or the finalizer,
 * disposes the interceptor and clears the observer.
 */
using System;
using System.Data;
using System.Diagnostics;

using BrariVan.Framework.ErrorHandling;
using BrariVan.Framework.Component;
using BrariVan.Core.BOM;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.Common;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DAO;
using BrariVan.Core.DataAccess;
using BrariVan.Core.SessionManagement;
using BrariVan.Core.Security;
using BrariVan.Utility.Common;
using Logging = BrariVan.Utility.Common.Logging;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
    /// <summary>
    /// Local implementation of the remote/local wrapper for Dashboard
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public sealed class DashboardLocal : Dashboard
    {

        #region Private Class Members

        /// <summary>
        /// Set once the dispose logic has run, so repeated Dispose calls run OnDispose only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Static lock shared by all DashboardLocal instances; it serializes first-time strategy
        /// setup, singleton reinitialization and the interceptor's register, dispose and release
        /// calls.
        /// </summary>
        private static object ObjectLock = new Object();
        /// <summary>
        /// Static, so shared by every instance: after one failed OnDispose logs a warning, later
        /// failures from any instance stay silent until an OnDispose succeeds and sets it back to
        /// true.
        /// </summary>
        private static bool _logOnDisposeError = true;
        /// <summary>
        /// Same throttling as the dispose flag, applied to OnRelease failures.
        /// </summary>
        private static bool _logOnReleaseError = true;

        /// <summary>
        /// Read from the deployment spec during first-time setup and passed to the creation
        /// strategy on every GetInstance call; null until that setup has run.
        /// </summary>
        private static string ImplementationClassName;
        /// <summary>
        /// Filled on the first GetInstanceInformation call and never rebuilt, so it keeps the class
        /// name and assembly version seen at that moment.
        /// </summary>
        private static InstanceInformation InstanceInfo;

        /// <summary>
        /// Created by reflection from the framework configuration. The code treats a
        /// SingletonInstanceCreationStrategy and an AlwaysCreateInstanceCreationStrategy
        /// differently when deciding when to call OnInit on the returned implementation.
        /// </summary>
        private static IInstanceCreationStrategy CreationStrategy;
        /// <summary>
        /// Set to true only at the end of first-time setup, inside ObjectLock; an exception during
        /// setup leaves it false, so the next OnInit repeats the whole setup.
        /// </summary>
        private static bool IsCreationStrategyInitialized;

        /// <summary>
        /// Cast from the OnInit argument and passed on to the interceptor and to implementation
        /// instances on init and reinit.
        /// </summary>
        private SecurityCredentials _credentials;
        /// <summary>
        /// Built per wrapper in OnInit; every data method calls it, and OnDispose sets it back to
        /// null.
        /// </summary>
        private DashboardInterceptor _interceptor;
        /// <summary>
        /// Optional hooks; when null, the data methods skip both the Pre and the Post calls.
        /// </summary>
        private AbstractDashboardObserver _observer;
        /// <summary>
        /// Filled lazily by ImplementationAssemblyVersion.
        /// </summary>
        private string _implementationAssemblyVersion;

        #endregion Private Class Members

        #region Public Properties

        public override AbstractDashboardObserver Observer
        {
            get
            {
                return _observer;
            }
            set
            {
                _observer = value;
            }
        }

        /// <summary>
        /// Always reports the local machine name; assigned values are discarded.
        /// </summary>
        public override string Host
        {
            get
            {
                return System.Environment.MachineName;
            }
            set
            {
                // Not needed in case of Local Mode
            }
        }
        
        public override int Port
        {
            get
            {
                // Port number not used in Local Mode
                return -1;
            }
            set
            {
                // Not needed in case of Local Mode
            }
        }

        #endregion Public Properties

        #region Implementation of Component Interface

        /// <summary>
        /// Get the Instance Information for this Service
        /// </summary>
        public override InstanceInformation GetInstanceInformation()
        {
            // Built once for all instances; if this runs before any OnInit,
            // ImplementationClassName is still null and that null is what stays cached.
            if (InstanceInfo == null)
                InstanceInfo = new InstanceInformation(
                    "N/A",
                    "Dashboard",
                    "Component",
                    "N/A",
                    "localhost",
                    "N/A",
                    "N/A",
                    ImplementationClassName,
                    ComponentInstanceType.Local.ToString(),
                    ImplementationAssemblyVersion);
            return InstanceInfo;
        }

        /// <summary>
        /// Computed from this object's assembly on first read and then cached per instance.
        /// </summary>
        private string ImplementationAssemblyVersion
        {
            get
            {
                if (_implementationAssemblyVersion == null)
                    _implementationAssemblyVersion = SystemUtility.GetAssemblyVersionAsString(this);

                return _implementationAssemblyVersion;
            }
        }

        #endregion Implementation of Component Interface

        public DashboardLocal()
            : base()
        {
            // Do nothing
        }

        /// <summary>
        /// Finalizer path, reached only when Dispose was never called, because Dispose suppresses
        /// finalization.
        /// </summary>
        ~DashboardLocal()
        {
            Dispose(false);
        }

        /// <summary>
        /// Every data method follows this pattern: start a trace stopwatch, call the observer's Pre
        /// hook, delegate to the interceptor, call the Post hook, end the trace. If any step
        /// throws, the later steps are skipped, TraceOut included, so the Post hook runs only after
        /// a successful interceptor call. Called before OnInit or after OnDispose, the null
        /// interceptor raises a NullReferenceException, which is wrapped like any other
        /// non-BaseException.
        /// </summary>
        public override DataSet GetChartDataSet(DBSession session, Chart chart)
        {
            DataSet chartDataSet;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetChartDataSet(session, chart);
                chartDataSet = _interceptor.GetChartDataSet(session, chart);
                if (Observer != null)
                    Observer.PostGetChartDataSet(session, chart);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                // Framework exceptions pass through unchanged, keeping their type and stack trace;
                // all other exceptions are wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return chartDataSet;
        }

        /// <summary>
        /// The time slice, time dimension, table name and query text go to the observer and the
        /// interceptor exactly as given; nothing is checked here.
        /// </summary>
        public override DataSet GetChartDataSet(DBSession session, string timeSlice, string timeDimension, string tableName, string query)
        {
            DataSet chartDataSet;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetChartDataSet(session, timeSlice, timeDimension, tableName, query);
                chartDataSet = _interceptor.GetChartDataSet(session, timeSlice, timeDimension, tableName, query);
                if (Observer != null)
                    Observer.PostGetChartDataSet(session, timeSlice, timeDimension, tableName, query);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return chartDataSet;
        }

        public override DataSet GetAnalysisDataSet(DBSession session, Analysis analysis)
        {
            DataSet analysisDataSet;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetAnalysisDataSet(session, analysis);
                analysisDataSet = _interceptor.GetAnalysisDataSet(session, analysis);
                if (Observer != null)
                    Observer.PostGetAnalysisDataSet(session, analysis);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return analysisDataSet;
        }

        /// <summary>
        /// The IdCollection is passed unchanged to both observer hooks and the interceptor.
        /// </summary>
        public override DataSet GetDrillAcrossDataSet(DBSession session, string tableName, string primaryKey, IdCollection ids)
        {
            DataSet drillAcrossDataSet;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetDrillAcrossDataSet(session, tableName, primaryKey, ids);
                drillAcrossDataSet = _interceptor.GetDrillAcrossDataSet(session, tableName, primaryKey, ids);
                if (Observer != null)
                    Observer.PostGetDrillAcrossDataSet(session, tableName, primaryKey, ids);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return drillAcrossDataSet;
        }

        public override GridViewCollection GetChartViews(DBSession session, int technicianId)
        {
            GridViewCollection views;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetChartViews(session, technicianId);
                views = _interceptor.GetChartViews(session, technicianId);
                if (Observer != null)
                    Observer.PostGetChartViews(session, technicianId);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return views;
        }

        public override GridView GetChartView(DBSession session, int id)
        {
            GridView view;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetChartView(session, id);
                view = _interceptor.GetChartView(session, id);
                if (Observer != null)
                    Observer.PostGetChartView(session, id);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return view;
        }

        /// <summary>
        /// Takes no session, unlike the data-set methods; the view name is passed straight through.
        /// </summary>
        public override DashboardViewDefinition GetDashboardViewDefinition(string dashboardViewName)
        {
            DashboardViewDefinition definition;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetDashboardViewDefinition(dashboardViewName);
                definition = _interceptor.GetDashboardViewDefinition(dashboardViewName);
                if (Observer != null)
                    Observer.PostGetDashboardViewDefinition(dashboardViewName);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return definition;
        }

        public override TimeSliceCollection GetTimeSlices()
        {
            TimeSliceCollection col;
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreGetTimeSlices();
                col = _interceptor.GetTimeSlices();
                if (Observer != null)
                    Observer.PostGetTimeSlices();
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
            return col;
        }

        /// <summary>
        /// Returns nothing, so success shows only as the absence of an exception; the Post hook
        /// runs only after the interceptor call returns.
        /// </summary>
        public override void RecalcDataMart(DBSession session, int recalcThresholdInMinutes)
        {
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreRecalcDataMart(session, recalcThresholdInMinutes);
                _interceptor.RecalcDataMart(session, recalcThresholdInMinutes);
                if (Observer != null)
                    Observer.PostRecalcDataMart(session, recalcThresholdInMinutes);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
        }

        /// <summary>
        /// The Dimension is handed to the interceptor; this method returns nothing itself.
        /// </summary>
        public override void LoadValuesForDimension(DBSession session, Dimension dimension)
        {
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreLoadValuesForDimension(session, dimension);
                _interceptor.LoadValuesForDimension(session, dimension);
                if (Observer != null)
                    Observer.PostLoadValuesForDimension(session, dimension);
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
       }

        public override void LoadDashboardViewDefinitions()
        {
            try
            {
                Stopwatch sw = Logging.Log.TraceIn(ServiceLoggingCategory);
                if (Observer != null)
                    Observer.PreLoadDashboardViewDefinitions();
                _interceptor.LoadDashboardViewDefinitions();
                if (Observer != null)
                    Observer.PostLoadDashboardViewDefinitions();
                Logging.Log.TraceOut(ServiceLoggingCategory, sw);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Runs the dispose logic, then suppresses finalization so the finalizer does not repeat
        /// it.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is not consulted: the explicit and the finalizer paths both run OnDispose,
        /// which takes ObjectLock and calls into the interceptor.
        /// </summary>
        private void Dispose(bool disposeManagedResources)
        {
            if (!_disposed)
            {
                OnDispose();
                // OnDispose catches its own exceptions, so this flag is set even when disposing
                // the interceptor fails.
                _disposed = true;
            }
        }

        #endregion

        #region ComponentBase Members

        /// <summary>
        /// Initialization for the given object        
        /// </summary>
        /// <param name="initData">Initialization data.  Passed here as a generic 
        /// object so that the service can decide what format the data should
        /// be passed in.</param>
        /// <remarks>
        /// Typically this data is passed as null as all initialization from
        /// the service should come from configuration or previous initialization
        /// (OnReinit).    Initialization should include setting up any external resources that
        /// are needed to provide service, such as database connections.   After the component
        /// is initialized it is registered with the Authenticator. if OnInit completes without
        /// errors, the component is assumed to be ready to use.  In this method any services that
        /// a component uses should be obtained via the ServiceLocator
        /// </remarks>
        public override void OnInit(object initData)
        {
            // A non-null initData that is not SecurityCredentials throws InvalidCastException
            // here, outside the try, so it is not wrapped; null is accepted and stored.
            _credentials = (SecurityCredentials)initData;
            try
            {
                // Initialize interceptor instance only if necessary and set
                // its delegators ( if any )
                this.InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wraps setup failures with ComponentInitializationError; for example, an
                // unresolvable strategy class name makes Type.GetType return null and
                // Activator.CreateInstance throw, and that surfaces here as a DashboardException.
                throw new DashboardException(ex, ErrorCode.ComponentInitializationError, "DashboardLocal");
            }
        }

        /// <summary>
        /// Only a singleton implementation is reinitialized, with the credentials this wrapper
        /// stored in OnInit; for other strategies, or before first-time setup, nothing happens. The
        /// initData argument is not used.
        /// </summary>
        public override void OnReinit(object initData)
        {
            DashboardImpl impl;

            //  Call onReinit only if creation strategy is Singleton
            if (IsCreationStrategyInitialized &&
                CreationStrategy is SingletonInstanceCreationStrategy)
            {
                // Held so reinitialization cannot interleave with first-time setup or with another
                // wrapper's reinit of the same shared instance.
                lock (ObjectLock)
                {
                    impl = (DashboardImpl)CreationStrategy.GetInstance(ImplementationClassName);
                    impl.OnReinit(_credentials);
                }
            }
        }

        /// <summary>
        /// Initialize interceptor instance to proper type and set service's delegators	
        /// </summary>
        private void InitializeInterceptorInstance()
        {
            // Order matters: the implementation is obtained first, then the interceptor is created
            // and initialized with the credentials, and only then given the DashboardSecure
            // wrapper. A throw partway leaves _interceptor unchanged or without its delegator, and
            // the exception goes on to OnInit.
            DashboardSecure secure;

            // Get service's delegator instances
            DashboardImpl implInstance = GetImplementationInstance();
            secure = new DashboardSecure(implInstance);

            // Instantiate interceptor instance		
            _interceptor = InterceptorHelper.GetInterceptorInstance();
            _interceptor.OnInit(_credentials);

            // Set service's delegators into interceptor instance	
            _interceptor.SecureDelegator = secure;
        }

        /// <summary>
        /// Retrieve a proper instance with the service implementation class for given type
        /// of instance creation strategy as specified in the component framework configuration
        /// </summary>
        /// <returns>Instance with service implementation</returns>
        private DashboardImpl GetImplementationInstance()
        {
            // Double-checked locking: the unlocked test lets later calls skip the lock, and the
            // test inside it stops racing first callers from each creating a strategy. impl stays
            // null unless first-time singleton setup has already fetched and initialized it.
            DashboardImpl impl = null;
            // Read before the lock because every path, including calls that skip setup, stamps it
            // on the returned instance; the setup branch reads it again.
            InstanceCreationStrategyType strType = Dashboard.ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

            // First time thru, determine configured implementation class and creation strategy
            if (!IsCreationStrategyInitialized)
            {
                lock (ObjectLock)
                {
                    if (!IsCreationStrategyInitialized)
                    {
                        // Get info from BOM configuration for Service
                        ImplementationClassName = Dashboard.ConfigurationManager.DeploymentSpec.ImplementationClass;
                        strType = Dashboard.ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

                        // Get full name of Creation Strategy class from RCF configuration
                        ConfigurationSection rcfCfg = RampComponentConfiguration.GetComponentFrameworkConfigurationSection();
                        // The parameter key is the enum member name plus InstanceCreationStrategy,
                        // so a member named Singleton would look up
                        // SingletonInstanceCreationStrategy; its Class attribute must be a name
                        // Type.GetType can resolve.
                        string className = rcfCfg.GetParameter(Enum.GetName(typeof(InstanceCreationStrategyType), strType) +
                            "InstanceCreationStrategy").GetAttribute("Class").Value;

                        // Instantiate Instance Creation Strategy class
                        Type reflectedType = Type.GetType(className);
                        CreationStrategy = (IInstanceCreationStrategy)Activator.CreateInstance(reflectedType);
                        Logging.Log.Debug(ServiceLoggingCategory,
                            "Using " + CreationStrategy + " to obtain instance of " + "DashboardImpl");
                    }

                    if (CreationStrategy == null)
                        throw new DashboardException(ErrorCode.ComponentInitializationError, "Dashboard Strategy");

                    // For a singleton, the shared implementation gets OnInit during setup, under
                    // the lock; calls that skip setup take it below without another OnInit.
                    if (CreationStrategy is SingletonInstanceCreationStrategy)
                    {
                        impl = (DashboardImpl)CreationStrategy.GetInstance(ImplementationClassName);
                        impl.OnInit(_credentials);
                    }

                    // Set last, so a throw from the strategy or from the singleton's OnInit leaves
                    // it false and the next call repeats setup.
                    IsCreationStrategyInitialized = true;
                }
            }

            // Obtain instance of service implementation
            if (impl == null)
            {
                // Reached on every call except one that just initialized a singleton. Only an
                // AlwaysCreate strategy triggers OnInit here, so each fresh instance gets this
                // wrapper's credentials; instances from any other strategy are returned without
                // OnInit.
                impl = (DashboardImpl)CreationStrategy.GetInstance(ImplementationClassName);
                if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
                    impl.OnInit(_credentials);
            }

            // Written on every returned instance, a shared singleton included, so every wrapper
            // writes this value to the same object.
            impl.CreationStrategyType = strType;

            return impl;
        }

        /// <summary>
        /// Runs under the shared lock and needs the interceptor set by OnInit; a null interceptor
        /// throws, and the exception is wrapped as a DashboardException.
        /// </summary>
        public override void OnRegister()
        {
            try
            {
                lock (ObjectLock)
                {
                    _interceptor.OnRegister();
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DashboardException(ex);
            }
        }

        /// <summary>
        /// Catches every exception, so disposal never throws into Dispose or the finalizer. The
        /// finally block clears the interceptor and observer even when the interceptor's OnDispose
        /// fails, so later data calls on this wrapper throw.
        /// </summary>
        public override void OnDispose()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                        _interceptor.OnDispose();
                    // Reset on success so the next failure, from any instance, is logged again.
                    _logOnDisposeError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnDisposeError)
                {
                    Logging.Log.Warn(ServiceLoggingCategory,
                        "Problems disposing Local Wrapper. Details: " + ex.Message);
                    _logOnDisposeError = false;
                }
            }
            finally
            {
                _interceptor = null;
                Observer = null;
            }
        }

        /// <summary>
        /// Same throttled logging as OnDispose, but unlike OnDispose this keeps the interceptor and
        /// the observer.
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                        _interceptor.OnRelease();
                    _logOnReleaseError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnReleaseError)
                {
                    Logging.Log.Warn(ServiceLoggingCategory,
                        "Problems releasing Local Wrapper. Details: " + ex.Message);
                    _logOnReleaseError = false;
                }
            }
        }

        #endregion ComponentBase Members
    }

    /// <summary>
    /// Resolves the configured interceptor type with double-checked locking under its own lock,
    /// then creates a new interceptor on every call; a null or empty configured class name selects
    /// the base DashboardInterceptor.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    internal static class InterceptorHelper
    {
        private static object _interceptorCreationLock = new Object();
        private static Type _interceptorClassReflectedType = null;
        private static bool _interceptorClassInitialized = false;

        /// <summary>
        /// Provide instance of Interceptor Class as specified in BOM configuration for Dashboard.
        /// </summary>
        public static DashboardInterceptor GetInterceptorInstance()
        {
            DashboardInterceptor interceptor = null;
            string interceptorClassName;

            if (!_interceptorClassInitialized)
            {
                lock (_interceptorCreationLock)
                {
                    if (!_interceptorClassInitialized)
                    {
                        try
                        {
                            // Obtain interceptor class name from configuration
                            interceptorClassName = Dashboard.ConfigurationManager.DeploymentSpec.InterceptorClass;
                            // Obtain type corresponding to interceptor class name for future use
                            if (interceptorClassName.IsNotEmptyOrNullString())
                            {
                                // Type.GetType returns null rather than throwing for an unknown
                                // type name, hence the explicit check below.
                                _interceptorClassReflectedType = Type.GetType(interceptorClassName);

                                // Throw exception when interceptor class could not be obtained
                                if (_interceptorClassReflectedType == null)
                                    throw new DashboardException(ErrorCode.ComponentInitializationError,
                                        "Service Interceptor type: " + interceptorClassName);
                            }
                            // Set only after a successful lookup; a throw above leaves it false,
                            // so the next call reads the configuration again.
                            _interceptorClassInitialized = true;

                        }
                        catch (BaseException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception raised during the lookup is wrapped with
                            // ComponentInitializationError.
                            throw new DashboardException(ex, ErrorCode.ComponentInitializationError, "Service Interceptor");
                        }
                    }
                }
            }

            // Instantiate interceptor instance
            if (_interceptorClassReflectedType != null)
            {
                // A new object per call, so each DashboardLocal gets its own interceptor; the
                // configured type must be a DashboardInterceptor with a public parameterless
                // constructor, or creation or the cast throws, and OnInit then wraps that
                // exception.
                interceptor = (DashboardInterceptor)Activator.CreateInstance(_interceptorClassReflectedType);
            }
            else
            {
                interceptor = new DashboardInterceptor();
            }

            return interceptor;
        }
    }
}
