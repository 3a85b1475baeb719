/*
 * Checks the dashboard lifecycle: time slice captions, view definition lookup, instance creation
 * strategy, interceptor and observer hooks, reinit, disposal and query builder choice. Several
 * tests change deployment settings through Settings.Use, and the constructor and Dispose reset
 * them so no test sees another's configuration. Implementation reaches the implementation object
 * behind a dashboard through private fields, and RecordingInterceptor and RecordingObserver record
 * which calls pass through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Xunit;

using BrariVan.Business.Dashboard.DashboardImpl;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// View definitions, time slices, the component's lifecycle and its query builder.
    /// </summary>
    public class LifecycleTests : IDisposable
    {
        public LifecycleTests()
        {
            // xUnit creates a new instance per test and disposes it afterwards, so the settings
            // are reset before and after every test.
            Settings.Reset();
        }

        public void Dispose()
        {
            Settings.Reset();
        }

        [Fact]
        public void TimeSlicesComeInEnumOrderWithTheirCaptions()
        {
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            {
                TimeSliceCollection timeSlices = dashboard.GetTimeSlices();

                // Every TimeSlice value except Custom, in enum order.
                Assert.Equal(Enum.GetValues<TimeSlice>().Where(t => t != TimeSlice.Custom), timeSlices.Select(t => t.EnumTimeSlice));
                Assert.Equal("This Year", timeSlices[0].Caption);
                // Index 14 is the last of the 15 slices.
                Assert.Equal("Since Yesterday", timeSlices[14].Caption);
                Assert.DoesNotContain(timeSlices, t => t.Caption.StartsWith("TechConsole"));
            }
        }

        [Fact]
        public void ViewDefinitionIsFoundByNameWhateverItsCase()
        {
            // The columns give name, module, table and time field; NULL in the last column leaves
            // the view without a time-slice dimension.
            TestDatabase.Execute("INSERT OR REPLACE INTO DashboardViewDefinition VALUES ('Assets', 'Asset Management', 'AssetMart', 'PurchaseDate'), ('Calls', 'Calls', 'CallMart', NULL)");
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            {
                // Definitions are read here, after the rows were inserted; the lookups below
                // depend on this load.
                dashboard.LoadDashboardViewDefinitions();
                // An upper-case name still finds the row stored as Assets.
                DashboardViewDefinition assets = dashboard.GetDashboardViewDefinition("ASSETS");

                Assert.Equal("Asset Management", assets.ModuleName);
                Assert.Equal("AssetMart", assets.TableName);
                Assert.Equal("PurchaseDate", assets.TimeSliceDimension.FieldName);
                Assert.IsType<TimeInterval>(assets.TimeSliceDimension);
                Assert.Null(dashboard.GetDashboardViewDefinition("calls").TimeSliceDimension);
                // An empty name and an unknown name fail with different error keys.
                Assert.StartsWith("NullOrEmptyArgument", Assert.Throws<DashboardException>(() => dashboard.GetDashboardViewDefinition("")).Message);
                Assert.StartsWith("NoCorrespondingViewWasFound", Assert.Throws<DashboardException>(() => dashboard.GetDashboardViewDefinition("Nothing")).Message);
            }
        }

        [Fact]
        public void CreationStrategyComesFromTheSettings()
        {
            using (Dashboard first = TestDatabase.GetDashboard())
            using (Dashboard second = TestDatabase.GetDashboard())
            {
                // With the default settings both dashboards share one implementation, created as
                // Singleton.
                object shared = Implementation(second);
                Assert.Same(Implementation(first), shared);
                Assert.Equal(InstanceCreationStrategyType.Singleton, shared.GetType().GetProperty("CreationStrategyType").GetValue(shared));
            }

            // AlwaysCreateInstance gives each dashboard its own implementation, which still serves
            // calls.
            Settings.Use("Deployment", "InstanceCreationStrategy", "AlwaysCreateInstance");
            using (Dashboard first = TestDatabase.GetDashboard())
            using (Dashboard second = TestDatabase.GetDashboard())
            {
                Assert.NotSame(Implementation(first), Implementation(second));
                Assert.Equal(15, second.GetTimeSlices().Count);
            }
        }

        [Fact]
        public void ConfiguredInterceptorIsUsedAndAMisconfiguredOneFailsEveryCall()
        {
            // The interceptor class is given by its assembly-qualified name so it can be loaded
            // from this test assembly.
            Settings.Use("Deployment", "InterceptorClass", typeof(RecordingInterceptor).AssemblyQualifiedName);
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            {
                Assert.Equal(15, dashboard.GetTimeSlices().Count);
                // The static list must hold exactly this one call, so no other test may route
                // calls through RecordingInterceptor.
                Assert.Equal(new[] { "GetTimeSlices" }, RecordingInterceptor.Calls);
            }

            Settings.Use("Deployment", "InterceptorClass", "No.Such.Interceptor");
            // An unknown interceptor class makes creation fail with a message naming the Service
            // Interceptor, and a second attempt fails the same way.
            Assert.Contains("Service Interceptor", Assert.Throws<DashboardException>(() => TestDatabase.GetDashboard()).Message);
            Assert.Contains("Service Interceptor", Assert.Throws<DashboardException>(() => TestDatabase.GetDashboard()).Message);
        }

        [Fact]
        public void ObserverReinitInstanceInformationAndDispose()
        {
            Dashboard dashboard = TestDatabase.GetDashboard();
            RecordingObserver observer = new RecordingObserver();
            // The observer is set before the call, so both hooks wrap it.
            dashboard.Observer = observer;
            TimeSliceCollection before = dashboard.GetTimeSlices();
            Assert.Equal(new[] { "PreGetTimeSlices", "PostGetTimeSlices" }, observer.Hooks);

            // OnReinit discards the cached time slices: the next call returns a new collection
            // with the same captions.
            dashboard.OnReinit(null);
            TimeSliceCollection after = dashboard.GetTimeSlices();
            Assert.NotSame(before, after);
            Assert.Equal(before.Select(t => t.Caption), after.Select(t => t.Caption));

            // The implementation class is reported by its assembly-qualified name, and the
            // instance type as Local.
            Assert.Equal("BrariVan.Business.Dashboard.DashboardImpl.DashboardImpl, BrariVan.Business.Dashboard",
                dashboard.GetInstanceInformation().ImplementationClass);
            Assert.Equal("Local", dashboard.GetInstanceInformation().InstanceType);

            // After Dispose every call fails with a DashboardException.
            dashboard.Dispose();
            Assert.Throws<DashboardException>(() => dashboard.GetTimeSlices());
        }

        [Fact]
        public void QueryBuilderIsTheOneNamedForTheDialectElseTheDefault()
        {
            // An unknown builder class for SQLServer makes the first query fail with
            // FailToCreateQueryBuilder and an inner exception.
            Settings.Use("QueryBuilder", "SQLServer", "No.Such.QueryBuilder");
            DashboardException failure = Assert.Throws<DashboardException>(() => LoadGridViewNames());
            Assert.StartsWith("FailToCreateQueryBuilder", failure.Message);
            Assert.NotNull(failure.InnerException);
            // For Oracle the configuration names the default SQLQueryBuilder.
            Assert.Equal("BrariVan.Business.Dashboard.DashboardImpl.SQLQueryBuilder", DashboardConfiguration.Instance().GetQueryBuilderImplementer("Oracle"));

            // Switching the dialect to Oracle avoids the broken SQLServer entry, so the load
            // succeeds.
            Settings.Use("dialect", "Value", "Oracle");
            Assert.NotNull(LoadGridViewNames());
        }

        private static object Implementation(Dashboard dashboard)
        {
            // Reads private fields by reflection: DashboardLocal._interceptor, then the impl field
            // of its SecureDelegator. Renaming either field breaks these tests.
            object secure = ((DashboardInterceptor)typeof(DashboardLocal).GetField("_interceptor", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(dashboard)).SecureDelegator;
            return secure.GetType().GetField("impl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(secure);
        }

        private static System.Collections.IList LoadGridViewNames()
        {
            // A view definition with only a table name is enough to load the Name column of
            // GridView.
            BaseDimension names = new BaseDimension { FieldName = "Name", DashboardViewDefinition = new DashboardViewDefinition { TableName = "GridView" } };
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
                dashboard.LoadValuesForDimension(session, names);
            return names.Values;
        }
    }

    /// <summary>
    /// Records each GetTimeSlices call in a static list, then defers to the base interceptor.
    /// </summary>
    public class RecordingInterceptor : DashboardInterceptor
    {
        public static readonly List<string> Calls = new List<string>();

        public override TimeSliceCollection GetTimeSlices()
        {
            Calls.Add("GetTimeSlices");
            return base.GetTimeSlices();
        }
    }

    /// <summary>
    /// Records the order in which the Pre and Post hooks run.
    /// </summary>
    public class RecordingObserver : AbstractDashboardObserver
    {
        public readonly List<string> Hooks = new List<string>();

        public override void PreGetTimeSlices()
        {
            Hooks.Add("PreGetTimeSlices");
        }

        public override void PostGetTimeSlices()
        {
            Hooks.Add("PostGetTimeSlices");
        }
    }
}
