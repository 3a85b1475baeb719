/*
 * Builds the example database, signs in, and then runs every Dashboard service call once, printing
 * each result. The schema work uses a raw SQLite connection whose connection string comes from the
 * data-access settings, and that connection is closed before any service call. The service calls
 * share one Dashboard instance and one DBSession, both opened with the same credentials. The order
 * is deliberate: RecalcDataMart runs first so that the data mart has rows for the chart calls, and
 * LoadDashboardViewDefinitions runs before the "workorders" view is fetched and used for
 * dimensions. The last part inserts a work order and runs one DashboardMonitor cycle, counting
 * data-mart rows before and after.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using Microsoft.Data.Sqlite;

using BrariVan.Business.Dashboard;
using BrariVan.Business.Dashboard.DashboardImpl;
using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Common;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Security;
using BrariVan.Core.ServiceManagement;

namespace DashboardExample
{
    /// <summary>
    /// Creates the example database, calls each service call of the Dashboard component once as a
    /// technician, then plays the service host for one cycle of the DashboardMonitor.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// This one table name is used by the chart and drill-across calls and by the row count.
        /// </summary>
        private const string DataMart = "DataMartWorkOrder";

        public static void Main()
        {
            // This connection exists only for the setup scripts, and the using block disposes it
            // before the service calls start.
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
            using (SqliteConnection connection = new SqliteConnection(dataAccess.GetConfigProperty("connection_string")))
            {
                connection.Open();
                // Both scripts run as a single command text, so the statements of Schema.sql come
                // before those of Example.sql.
                Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"))
                    + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Example.sql")));
            }

            SecurityCredentials credentials;
            // The Security instance is disposed right after sign-in, but the returned credentials
            // are kept for the factory and the session.
            using (Security security = SecurityFactory.GetInstance())
                credentials = security.Authenticate("jdoe", "secret");

            using (Dashboard dashboard = DashboardFactory.GetInstance(credentials))
            using (DBSession session = DBSession.OpenNew(credentials).Connect())
            {
                // A threshold of -1 asks for the recalculation that the printed line calls a full
                // load.
                dashboard.RecalcDataMart(session, -1);
                Console.WriteLine("RecalcDataMart (full load): {0} rows in the data mart", CountDataMart(session));

                Console.WriteLine();
                Console.WriteLine("GetTimeSlices:");
                foreach (Dashboard.TimeSlice timeSlice in dashboard.GetTimeSlices())
                    Console.WriteLine("  {0,-15} {1}", timeSlice.EnumTimeSlice, timeSlice.Caption);

                dashboard.LoadDashboardViewDefinitions();
                DashboardViewDefinition view = dashboard.GetDashboardViewDefinition("workorders");
                Console.WriteLine();
                Console.WriteLine("GetDashboardViewDefinition: {0} of module {1} reads {2}, time slices on {3}",
                    view.DashboardViewName, view.ModuleName, view.TableName, view.TimeSliceDimension.FieldName);

                // The dimension points back at the loaded view, and LoadValuesForDimension fills
                // its Values list.
                BaseDimension technician = new BaseDimension { FieldName = "Respons", DashboardViewDefinition = view };
                dashboard.LoadValuesForDimension(session, technician);
                Console.WriteLine();
                // Values is a non-generic IList, so Cast<object> is needed before string.Join can
                // take it.
                Console.WriteLine("LoadValuesForDimension Respons: {0}", string.Join(", ", technician.Values.Cast<object>()));

                Console.WriteLine();
                Console.WriteLine("GetChartViews of technician 7:");
                foreach (GridView gridView in dashboard.GetChartViews(session, 7))
                    Console.WriteLine("  {0} {1}", gridView.Id, gridView.Name);
                Console.WriteLine("GetChartView 2: {0}", dashboard.GetChartView(session, 2).Name);

                // This chart groups by Status through an empty view definition and counts distinct
                // WorkOrderId into a column named WorkOrders.
                Chart byStatus = new Chart
                {
                    TableName = DataMart,
                    FirstGrouping = new BaseDimension { FieldName = "Status", DashboardViewDefinition = new DashboardViewDefinition() },
                    Measure = new Measure { AggregatedType = AggregatedType.CountDistinct, AggregatedFieldName = "WorkOrderId", FieldName = "WorkOrders" }
                };
                Print("GetChartDataSet: work orders by status", dashboard.GetChartDataSet(session, byStatus));

                // This chart groups by a date dimension of the real view, keeps only rows where
                // Respons is "(me)", and limits them to this year.
                Chart byMonth = new Chart
                {
                    TableName = DataMart,
                    FirstGrouping = new TimeInterval { FieldName = "CreatedMonth", DashboardViewDefinition = view },
                    Measure = new Measure { AggregatedType = AggregatedType.Sum, AggregatedFieldName = "Hours", FieldName = "Hours" },
                    Filter = new BrariVan.Utility.Filter.Filter { { "Respons", "(me)" } },
                    TimePeriod = new Dashboard.TimeSlice(BrariVan.Core.BOM.Dashboard.TimeSlice.ThisYear)
                };
                Print("GetChartDataSet: my hours by month, this year", dashboard.GetChartDataSet(session, byMonth));
                // ActiveQuery holds the query of the last data set, so it can only be read after
                // GetChartDataSet has run.
                Console.WriteLine("  query: {0}", byMonth.ActiveQuery);

                // This is the saved-query overload: the time-slice name and time field are passed
                // beside the SQL text.
                Print("GetChartDataSet: saved query, work orders by priority in the past month", dashboard.GetChartDataSet(session, "PastMonth", "CreatedDate", DataMart,
                    "Select Priority, count(distinct WorkOrderId) as WorkOrders from DataMartWorkOrder where CreatedDate = PastMonth group by Priority"));

                Analysis analysis = new Analysis
                {
                    TableName = DataMart,
                    GroupByFields = "Priority",
                    TimeDimension = "CreatedDate",
                    TimePeriod = new Dashboard.TimeSlice(BrariVan.Core.BOM.Dashboard.TimeSlice.ThisYear)
                };
                analysis.Measures.Add(new Measure { AggregatedType = AggregatedType.Sum, AggregatedFieldName = "Hours", FieldName = "Hours" });
                // Average is a ratio type, so the field name follows
                // "numerator;denominator;alias": Hours over EstimatedHours, named
                // HoursPerEstimate.
                analysis.Measures.Add(new Measure { AggregatedType = AggregatedType.Average, AggregatedFieldName = "Hours;EstimatedHours;HoursPerEstimate", FieldName = "HoursPerEstimate" });
                Print("GetAnalysisDataSet: hours by priority, this year", dashboard.GetAnalysisDataSet(session, analysis));

                // The drill-across call fetches the data-mart rows whose WorkOrderId is 3, 6 or 9.
                IdCollection ids = new IdCollection { 3, 6, 9 };
                Print("GetDrillAcrossDataSet: work orders 3, 6 and 9", dashboard.GetDrillAcrossDataSet(session, DataMart, "WorkOrderId", ids));

                // The service host's part: a work order changes, then one cycle of the monitor.
                Execute(session, "INSERT INTO WorkOrder VALUES (12, 'Open', 'High', 'Ann Lee', 0, 3, GetUTCDate(), GetUTCDate())");
                Console.WriteLine();
                Console.WriteLine("DashboardMonitor: {0} rows in the data mart before the cycle", CountDataMart(session));
                // The monitor gets a 15-minute interval scheduler, but only one cycle is run here,
                // called directly.
                DashboardMonitor monitor = new DashboardMonitor { Scheduler = new IntervalMonitorScheduler(TimeSpan.FromMinutes(15)) };
                monitor.ExecuteMonitorCycle();
                Console.WriteLine("DashboardMonitor: {0} rows in the data mart after the cycle", CountDataMart(session));
            }
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// This statement goes through DataAccess on the service session instead of the raw
        /// connection, and the returned data set is discarded.
        /// </summary>
        private static void Execute(DBSession session, string sql)
        {
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
                dataAccess.ExecuteSQLQueryAsDataSet(session, sql, "WorkOrder");
        }

        /// <summary>
        /// The cell at table 0, row 0, column 0 is the single COUNT(*) value, returned unconverted
        /// for printing.
        /// </summary>
        private static object CountDataMart(DBSession session)
        {
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
                return dataAccess.ExecuteSQLQueryAsDataSet(session, "SELECT COUNT(*) FROM " + DataMart, DataMart).Tables[0].Rows[0][0];
        }

        /// <summary>
        /// Only the first table is printed, with each column left-aligned in 20 characters.
        /// </summary>
        private static void Print(string title, DataSet dataSet)
        {
            Console.WriteLine();
            Console.WriteLine(title + ":");
            DataTable table = dataSet.Tables[0];
            foreach (DataColumn column in table.Columns)
                Console.Write("  {0,-20}", column.ColumnName);
            Console.WriteLine();
            foreach (DataRow row in table.Rows)
            {
                foreach (object value in row.ItemArray)
                    Console.Write("  {0,-20}", value is double ? ((double)value).ToString("0.##") : value);
                Console.WriteLine();
            }
        }
    }
}
