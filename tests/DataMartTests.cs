/*
 * Checks that data mart recalculation runs the stored procedure DataMart$LoadAll with the right
 * threshold, and that a DashboardMonitor cycle passes its scheduler's interval. LoadAll replaces
 * that procedure's body with test SQL, so each test first installs the body it needs. AddSource
 * writes source rows with a chosen age, Recalc or a monitor cycle runs the procedure, and Ids
 * reads back the first column of a table.
 */
using System;
using System.Data;
using System.Linq;

using Xunit;

using BrariVan.Business.Dashboard.DashboardImpl;
using BrariVan.Core.DataAccess;
using BrariVan.Core.ServiceManagement;

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// The data mart recalculation and the DashboardMonitor cycle.
    /// </summary>
    public class DataMartTests
    {
        static DataMartTests()
        {
            // MartSource and MartTarget are keyed by Id so that INSERT OR REPLACE updates rows
            // instead of duplicating them; RecalcLog only records each threshold passed.
            TestDatabase.Execute("DROP TABLE IF EXISTS MartSource; CREATE TABLE MartSource (Id INTEGER PRIMARY KEY, ModifiedDate TEXT);"
                + "DROP TABLE IF EXISTS MartTarget; CREATE TABLE MartTarget (Id INTEGER PRIMARY KEY, ModifiedDate TEXT);"
                + "DROP TABLE IF EXISTS RecalcLog; CREATE TABLE RecalcLog (Threshold INTEGER);");
        }

        [Fact]
        public void RecalculationLoadsEverythingWithoutThresholdElseOnlyRecentChanges()
        {
            // A NULL threshold empties the target and copies all source rows. Any other threshold
            // upserts only rows changed within that many minutes, and older target rows stay.
            LoadAll("DELETE FROM MartTarget WHERE @RecalcThresholdInMinutes IS NULL;"
                + "INSERT OR REPLACE INTO MartTarget SELECT * FROM MartSource"
                + " WHERE @RecalcThresholdInMinutes IS NULL OR ModifiedDate >= datetime('now', -@RecalcThresholdInMinutes || ' minutes')");
            AddSource(1, TimeSpan.FromDays(2));
            AddSource(2, TimeSpan.FromMinutes(5));

            // The assertion expects the full load with both rows, so -1 must reach the procedure
            // as NULL.
            Recalc(-1);
            Assert.Equal(new long[] { 1, 2 }, Ids("MartTarget"));

            AddSource(3, TimeSpan.FromDays(1));
            AddSource(4, TimeSpan.FromMinutes(10));
            // With 15 minutes, order 4 (10 minutes old) is copied and order 3 (a day old) is not;
            // orders 1 and 2 remain because nothing was deleted.
            Recalc(15);
            Assert.Equal(new long[] { 1, 2, 4 }, Ids("MartTarget"));
        }

        [Fact]
        public void MonitorCycleRecalculatesWithTheSchedulersIntervalElseFifteenMinutes()
        {
            // The body logs the threshold it receives.
            LoadAll("INSERT INTO RecalcLog VALUES (@RecalcThresholdInMinutes)");
            // Clears rows left by earlier runs, so only this test's two cycles are counted.
            TestDatabase.Execute("DELETE FROM RecalcLog");

            // The interval scheduler's 30 minutes is passed on as the threshold.
            new DashboardMonitor { Scheduler = new IntervalMonitorScheduler(TimeSpan.FromMinutes(30)) }.ExecuteMonitorCycle();
            // DailyScheduler adds nothing to MonitorScheduler, so this cycle takes the fallback of
            // 15 minutes.
            new DashboardMonitor(TestDatabase.Technician) { Scheduler = new DailyScheduler() }.ExecuteMonitorCycle();

            Assert.Equal(new long[] { 30, 15 }, Ids("RecalcLog"));
        }

        private static void LoadAll(string body)
        {
            // Single quotes are doubled so the body survives as an SQL string literal.
            TestDatabase.Execute("INSERT OR REPLACE INTO StoredProcedure VALUES ('DataMart$LoadAll', '" + body.Replace("'", "''") + "')");
        }

        private static void AddSource(int id, TimeSpan age)
        {
            // The row's ModifiedDate is now minus age, written in the TestDatabase.Date format.
            TestDatabase.Execute(string.Format("INSERT OR REPLACE INTO MartSource VALUES ({0}, '{1}')", id, TestDatabase.Date(DateTime.UtcNow - age)));
        }

        private static void Recalc(int thresholdInMinutes)
        {
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
                dashboard.RecalcDataMart(session, thresholdInMinutes);
        }

        private static long[] Ids(string table)
        {
            // Reads column 0 of every row as a 64-bit integer, in the order the query returns
            // them; it serves both for Id columns and for logged thresholds.
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
            using (DBSession session = TestDatabase.Connect())
                return dataAccess.ExecuteSQLQueryAsDataSet(session, "SELECT * FROM " + table, table).Tables[0].Rows.Cast<DataRow>().Select(r => (long)r[0]).ToArray();
        }

        /// <summary>
        /// Has no overrides, so it behaves as a plain MonitorScheduler.
        /// </summary>
        private class DailyScheduler : MonitorScheduler
        {
        }
    }
}
