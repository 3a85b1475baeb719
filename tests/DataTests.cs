/*
 * Checks analysis data sets, drill-across data and the loading of dimension values, against tables
 * that each test creates itself. The analysis test builds expected group values in LINQ from the
 * same tuples it inserts, then compares them as joined strings with the rows that Run reads back
 * by Priority. The drill-across and dimension tests call the dashboard directly and inspect the
 * returned DataSet or the dimension's Values list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Xunit;

using BrariVan.Core.BOM;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// Analysis, drill-across and dimension values data on the SQL Server stand-in.
    /// </summary>
    public class DataTests
    {
        [Fact]
        public void AnalysisComputesItsMeasuresPerGroupWithinTheTimePeriod()
        {
            int year = DateTime.UtcNow.Year;
            // Orders 1 and 5 sit on either side of the year boundary, so ThisYear must decide them
            // by date and time. Order 3 has zero hours and zero estimate, which exercises the zero
            // guard of Percent.
            var orders = new[]
            {
                (Id: 1, Priority: "High", Hours: 6, Estimate: 2, Created: new DateTime(year, 1, 1, 12, 0, 0)),
                (Id: 2, Priority: "High", Hours: 3, Estimate: 4, Created: new DateTime(year, 2, 1)),
                (Id: 3, Priority: "Low", Hours: 0, Estimate: 0, Created: new DateTime(year, 1, 15)),
                (Id: 4, Priority: "Low", Hours: 9, Estimate: 1, Created: new DateTime(year - 1, 6, 1)),
                (Id: 5, Priority: "High", Hours: 5, Estimate: 5, Created: new DateTime(year - 1, 12, 31, 23, 0, 0))
            };
            TestDatabase.Execute("DROP TABLE IF EXISTS AnalysisOrder; CREATE TABLE AnalysisOrder (Id INTEGER, Priority TEXT, Hours INTEGER, Estimate INTEGER, CreatedDate TEXT);"
                + "INSERT INTO AnalysisOrder VALUES " + string.Join(",", orders.Select(o => string.Format("({0}, '{1}', {2}, {3}, '{4}')",
                    o.Id, o.Priority, o.Hours, o.Estimate, TestDatabase.Date(o.Created)))));
            // IsTopQuery orders the rows, but Run keys them by Priority, so the order does not
            // affect this test.
            Analysis analysis = new Analysis
            {
                TableName = "AnalysisOrder",
                GroupByFields = "Priority",
                TimeDimension = "CreatedDate",
                TimePeriod = new Dashboard.TimeSlice(TimeSlice.ThisYear),
                IsTopQuery = true
            };
            // Result columns are named after the aggregated field, not after FieldName: Run reads
            // Hours, Share and HoursPerOrder.
            analysis.Measures.Add(new Measure { AggregatedType = AggregatedType.Sum, AggregatedFieldName = "Hours", FieldName = "WorkedHours" });
            analysis.Measures.Add(new Measure { AggregatedType = AggregatedType.Percent, AggregatedFieldName = "Hours;Estimate;Share", FieldName = "SharePercent" });
            analysis.Measures.Add(new Measure { AggregatedType = AggregatedType.CountDistinctAverage, AggregatedFieldName = "Hours;Id;HoursPerOrder", FieldName = "HoursPerOrder" });

            // For this year, High has orders 1 and 2: 9 hours, 9 / 15 * 100 = 60 percent and 9 / 2
            // = 4.5 per order, giving "9|60|4.5". Low has only order 3 and gives "0|0|0".
            Func<bool, Dictionary<string, string>> expected = thisYearOnly => orders.Where(o => !thisYearOnly || o.Created.Year == year).GroupBy(o => o.Priority)
                .ToDictionary(g => g.Key, g => string.Join("|", (double)g.Sum(o => o.Hours),
                    g.Sum(o => o.Hours + o.Estimate) == 0 ? 0 : (double)g.Sum(o => o.Hours) / g.Sum(o => o.Hours + o.Estimate) * 100,
                    (double)g.Sum(o => o.Hours) / g.Count()));
            Assert.Equal(expected(true), Run(analysis));

            // Without a time dimension no period is applied: High becomes 14 | 56 | 14/3, and Low
            // becomes 9 | 90 | 4.5.
            analysis.TimeDimension = null;
            Assert.Equal(expected(false), Run(analysis));
        }

        [Fact]
        public void DrillAcrossMergesTheRowsOfEveryBatchOfIds()
        {
            // Ids 1 to 500, each named "Order " plus the id.
            TestDatabase.Execute("DROP TABLE IF EXISTS DrillOrder; CREATE TABLE DrillOrder (Id INTEGER PRIMARY KEY, Name TEXT);"
                + "INSERT INTO DrillOrder VALUES " + string.Join(",", Enumerable.Range(1, 500).Select(i => string.Format("({0}, 'Order {0}')", i))));
            IdCollection ids = new IdCollection();
            // 300 odd ids from 1 to 599; those above 500 match no row.
            ids.AddRange(Enumerable.Range(0, 300).Select(i => 2 * i + 1));

            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
            {
                DataSet dataSet = dashboard.GetDrillAcrossDataSet(session, "DrillOrder", "Id", ids);

                // The merged result is a single table named after the source table.
                DataTable table = Assert.Single(dataSet.Tables.Cast<DataTable>());
                Assert.Equal("DrillOrder", table.TableName);
                // Names are sorted by the number after the six-character "Order " prefix because
                // the row order is not asserted; the 250 odd ids up to 499 must each appear once.
                Assert.Equal(ids.Where(i => i <= 500).Select(i => "Order " + i), table.Rows.Cast<DataRow>().Select(r => r["Name"]).OrderBy(n => int.Parse(((string)n).Substring(6))));
            }
        }

        [Fact]
        public void DimensionValuesAreTheDistinctValuesWithTheSelfLabelForTechnicians()
        {
            // The duplicate name and the NULL check that values come back distinct and that NULL
            // is kept.
            string[] technicians = { "Jane Doe", "Sam Hill", "Jane Doe", null };
            TestDatabase.Execute("DROP TABLE IF EXISTS TechOrder; CREATE TABLE TechOrder (respons TEXT, Priority TEXT);"
                + "INSERT INTO TechOrder VALUES " + string.Join(",", technicians.Select(t => t == null ? "(NULL, 'Low')" : "('" + t + "', 'High')")));
            DashboardViewDefinition view = new DashboardViewDefinition { ModuleName = "Work Orders", TableName = "TechOrder" };
            BaseDimension respons = new BaseDimension { FieldName = "respons", DashboardViewDefinition = view };
            BaseDimension priority = new BaseDimension { FieldName = "Priority", DashboardViewDefinition = view };

            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
            {
                // LoadValuesForDimension fills the dimension's own Values list instead of
                // returning it.
                dashboard.LoadValuesForDimension(session, respons);
                dashboard.LoadValuesForDimension(session, priority);
                // An unknown column surfaces as a DashboardException whose message starts with
                // DimensionValuesError.
                Assert.StartsWith("DimensionValuesError", Assert.Throws<DashboardException>(() => dashboard.LoadValuesForDimension(session,
                    new BaseDimension { FieldName = "NoSuchField", DashboardViewDefinition = view })).Message);
            }

            // Distinct values in first-seen order, with NULL as DBNull.Value, followed by the
            // self-label "(me)" for the respons field.
            Assert.Equal(technicians.Distinct().Select(t => t ?? (object)DBNull.Value).Append("(me)"), respons.Values.Cast<object>());
            // Priority gets no self-label.
            Assert.Equal(new[] { "High", "Low" }, priority.Values.Cast<object>());
        }

        private static Dictionary<string, string> Run(Analysis analysis)
        {
            // Keys each row by Priority and joins the three measure columns with "|", matching the
            // strings built in expected.
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
                return dashboard.GetAnalysisDataSet(session, analysis).Tables[0].Rows.Cast<DataRow>()
                    .ToDictionary(r => (string)r["Priority"], r => string.Join("|", r["Hours"], r["Share"], r["HoursPerOrder"]));
        }
    }
}
