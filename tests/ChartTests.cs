/*
 * Checks chart data sets against values computed in memory from the same rows. A static
 * constructor fills two tables once per class: ChartOrder from the Orders tuples, and TimeOrder
 * with ids spread over days relative to the captured Now. Each test builds a Chart, usually
 * through the Chart helper. Run hands it to a fresh dashboard and session and returns the first
 * table, which Values reduces to a map from group to measure so it can be compared with LINQ
 * groupings of Orders. Time-slice tests compare the returned ids with Expected, which applies each
 * slice's date rule to the same Created offsets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using Xunit;

using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;
using BrariVan.Utility.Filter;

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// Chart data sets from a chart and from a saved query, on the SQL Server stand-in.
    /// </summary>
    public class ChartTests
    {
        /// <summary>
        /// Source rows for ChartOrder. A null Status is inserted as SQL NULL. Group Held has zero
        /// Hours and zero Estimate, so the ratio measures meet the zero-denominator case.
        /// </summary>
        private static readonly (int Id, string Status, string Priority, string Respons, int Amount, int Hours, int Estimate)[] Orders =
        {
            (1, "Open", "High", "Jane Doe", 10, 7, 2),
            (2, "Open", "Low", "Sam Hill", 20, 3, 4),
            (3, "Held", "High", "Jane Doe", 30, 0, 0),
            (4, "Closed", "High", "Sam Hill", 5, 1, 2),
            (5, "Closed", "Low", "Jane Doe", 8, 4, 6),
            (6, "Closed", "High", "Jane Doe", 9, 2, 1),
            (7, null, "Medium", "Ann Lee", 12, 5, 5)
        };

        /// <summary>
        /// Read once so that the rows written by the static constructor and the dates computed in
        /// Expected share one reference instant.
        /// </summary>
        private static readonly DateTime Now = DateTime.UtcNow;
        /// <summary>
        /// Carries no time-slice dimension; the charts grouped through it set no TimePeriod.
        /// </summary>
        private static readonly DashboardViewDefinition OrderView = new DashboardViewDefinition { ModuleName = "Work Orders", TableName = "ChartOrder" };
        /// <summary>
        /// The TimeInterval on CreatedDate names the column that a chart's TimePeriod is applied
        /// to, as the time-slice tests show.
        /// </summary>
        private static readonly DashboardViewDefinition TimeView = new DashboardViewDefinition
        {
            ModuleName = "Work Orders", TableName = "TimeOrder", TimeSliceDimension = new TimeInterval { FieldName = "CreatedDate" }
        };

        /// <summary>
        /// Runs once before the first test of the class; both tables are dropped and rebuilt so
        /// every run starts from the same rows.
        /// </summary>
        static ChartTests()
        {
            // Range(-2, 803) gives k from -2 to 800. TimeOrder therefore holds two rows dated in
            // the future and rows reaching over two years back, so every This, Last and Past slice
            // has rows on both sides of its bounds.
            TestDatabase.Execute("DROP TABLE IF EXISTS ChartOrder; CREATE TABLE ChartOrder (Id INTEGER, Status TEXT, Priority TEXT, respons TEXT, Amount INTEGER, Hours INTEGER, Estimate INTEGER);"
                + "INSERT INTO ChartOrder VALUES " + string.Join(",", Orders.Select(o => string.Format("({0}, {1}, '{2}', '{3}', {4}, {5}, {6})",
                    o.Id, o.Status == null ? "NULL" : "'" + o.Status + "'", o.Priority, o.Respons, o.Amount, o.Hours, o.Estimate)))
                + "; DROP TABLE IF EXISTS TimeOrder; CREATE TABLE TimeOrder (Id INTEGER, CreatedDate TEXT);"
                + "INSERT INTO TimeOrder VALUES " + string.Join(",", Enumerable.Range(-2, 803).Select(k => string.Format("({0}, '{1}')", k, TestDatabase.Date(Created(k))))));
        }

        /// <summary>
        /// Work order k of table TimeOrder was created k days and an hour ago.
        /// </summary>
        private static DateTime Created(int k)
        {
            // Example: k = 1 gives a date one day and one hour before Now, while k = -2 gives one
            // 47 hours after it.
            return Now.AddDays(-k).AddHours(-1);
        }

        [Fact]
        public void MeasuresAreComputedPerGroup()
        {
            // Groups are keyed as the chart returns them: a null Status comes back as a single
            // space, so order 7 forms group " " on its own.
            var byStatus = Orders.GroupBy(o => o.Status ?? " ").ToDictionary(g => g.Key, g => g.ToList());

            // CountDistinct on Id must give the number of orders per status as a 64-bit integer,
            // e.g. Closed 3, Open 2, Held 1.
            Assert.Equal(byStatus.ToDictionary(g => g.Key, g => (object)(long)g.Value.Count),
                Values(Run(Chart(AggregatedType.CountDistinct, "Id", "Orders"))));
            // With Priority as second grouping, each row holds one Status and Priority pair. For
            // example, Closed/High sums orders 4 and 6 to 14, and the null status gives " /Medium"
            // = 12.
            Assert.Equal(Orders.GroupBy(o => (o.Status ?? " ") + "/" + o.Priority).ToDictionary(g => g.Key, g => (object)(long)g.Sum(o => o.Amount)),
                Run(Chart(AggregatedType.Sum, "Amount", "Amount", new BaseDimension { FieldName = "Priority" })).Rows.Cast<DataRow>()
                    .ToDictionary(r => r["Status"] + "/" + r["Priority"], r => r["Amount"]));

            // Average with three parts must equal, per group, the sum of the first field over the
            // sum of the second. Open gives (7 + 3) / (2 + 4) ≈ 1.667, and Held gives 0 because
            // both sums are 0.
            Assert.Equal(byStatus.ToDictionary(g => g.Key, g => (object)Ratio(g.Value.Sum(o => o.Hours), g.Value.Sum(o => o.Estimate))),
                Values(Run(Chart(AggregatedType.Average, "Hours;Estimate;Ratio", "Ratio"))));
            // Percent is the first sum over the sum of both fields, times 100: Open gives 100 * 10
            // / 16 = 62.5.
            Assert.Equal(byStatus.ToDictionary(g => g.Key, g => (object)(100 * Ratio(g.Value.Sum(o => o.Hours), g.Value.Sum(o => o.Hours + o.Estimate)))),
                Values(Run(Chart(AggregatedType.Percent, "Hours;Estimate;Share", "Share"))));
            // CountDistinctAverage divides the first field's sum by the count of distinct values
            // of the second: Open gives 10 / 2 = 5, Closed 7 / 3.
            Assert.Equal(byStatus.ToDictionary(g => g.Key, g => (object)Ratio(g.Value.Sum(o => o.Hours), g.Value.Count)),
                Values(Run(Chart(AggregatedType.CountDistinctAverage, "Hours;Id;HoursPerOrder", "HoursPerOrder"))));
        }

        [Fact]
        public void CriteriaFilterAndSelfLabelLimitTheRowsAndTopQueriesOrderThem()
        {
            Chart limited = Chart(AggregatedType.Sum, "Amount", "Amount");
            // SQLCriteria acts as an extra row condition alongside the filter.
            limited.Measure.SQLCriteria = "Amount > 5";
            // "(me)" is the self-label; the chart replaces it with the current technician's
            // respons value, which orders 1, 3, 5 and 6 carry.
            limited.Filter = new Filter { { "Priority", "High" }, { "respons", "(me)" } };
            // Amount > 5 and High leave orders 1, 3 and 6 of that technician, giving Open 10, Held
            // 30 and Closed 9.
            Assert.Equal(Orders.Where(o => o.Amount > 5 && o.Priority == "High" && o.Respons == "Jane Doe").GroupBy(o => o.Status)
                .ToDictionary(g => g.Key, g => (object)(long)g.Sum(o => o.Amount)), Values(Run(limited)));
            // The resolved name, not the label, must appear in the query text that the chart
            // keeps.
            Assert.Contains("respons = 'Jane Doe'", limited.ActiveQuery);

            Chart top = Chart(AggregatedType.Sum, "Amount", "Total");
            // Grouping by respons gives three groups, with sums 57, 25 and 12.
            top.FirstGrouping = new BaseDimension { FieldName = "respons", DashboardViewDefinition = OrderView };
            // A top query must return its rows ordered by the measure with the largest first,
            // which OrderByDescending models here.
            top.IsTopQuery = true;
            Assert.Equal(Orders.GroupBy(o => o.Respons).Select(g => (object)(long)g.Sum(o => o.Amount)).OrderByDescending(a => a),
                Run(top).Rows.Cast<DataRow>().Select(r => r["Total"]));

            Chart topRatio = Chart(AggregatedType.Average, "Hours;Estimate;Ratio", "Ratio");
            topRatio.IsTopQuery = true;
            // The ordering also holds for a computed ratio: Open ≈ 1.667, the null status 1,
            // Closed 7 / 9 ≈ 0.778, Held 0.
            Assert.Equal(Orders.GroupBy(o => o.Status).Select(g => (object)Ratio(g.Sum(o => o.Hours), g.Sum(o => o.Estimate))).OrderByDescending(r => r),
                Run(topRatio).Rows.Cast<DataRow>().Select(r => r["Ratio"]));
        }

        [Fact]
        public void IncompleteChartRaisesNamingTheMissingPart()
        {
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
            {
                // A null chart is rejected, with the argument name after the error key.
                Assert.Equal("NullOrEmptyArgument: chart", Assert.Throws<DashboardException>(() => dashboard.GetChartDataSet(session, null)).Message);
                foreach (string part in new[] { "FirstGrouping", "Measure", "TableName" })
                {
                    Chart chart = Chart(AggregatedType.Sum, "Amount", "Amount");
                    // The part is cleared by reflection, so each name in the array must match a
                    // public settable Chart property.
                    typeof(Chart).GetProperty(part).SetValue(chart, null);
                    // Each missing part is reported by its own name, while the other two stay set.
                    Assert.Equal("ChartIsIncomplete: " + part, Assert.Throws<DashboardException>(() => dashboard.GetChartDataSet(session, chart)).Message);
                }
            }
        }

        [Fact]
        public void EveryTimeSliceSelectsTheDatesSqlServerWould()
        {
            // Custom is left out; every other slice runs through the same chart.
            foreach (TimeSlice slice in Enum.GetValues<TimeSlice>().Where(t => t != TimeSlice.Custom))
            {
                // Grouping by Id with a distinct count makes each selected order its own row, so
                // the returned ids list exactly the orders in the slice.
                Chart chart = new Chart
                {
                    TableName = "TimeOrder",
                    FirstGrouping = new BaseDimension { FieldName = "Id", DashboardViewDefinition = TimeView },
                    Measure = new Measure { AggregatedType = AggregatedType.CountDistinct, AggregatedFieldName = "Id", FieldName = "Orders" },
                    TimePeriod = new Dashboard.TimeSlice(slice)
                };
                // Both sides carry the slice name, so a failure shows which slice differs. The
                // actual ids are joined in the order returned and must already be ascending to
                // match Expected.
                Assert.Equal(Expected(slice), slice + ": " + string.Join(",", Run(chart).Rows.Cast<DataRow>().Select(r => r["Id"])));
            }
        }

        [Fact]
        public void SavedQueryRunsWithItsTimeAliasReplacedByTheCurrentFilter()
        {
            Chart chart = new Chart
            {
                TableName = "TimeOrder",
                FirstGrouping = new BaseDimension { FieldName = "Id", DashboardViewDefinition = TimeView },
                Measure = new Measure { AggregatedType = AggregatedType.CountDistinct, AggregatedFieldName = "Id", FieldName = "Orders" },
                TimePeriod = new Dashboard.TimeSlice(TimeSlice.LastQuarter)
            };
            Run(chart);
            // After a run, ActiveQuery holds the time condition as the field equal to the slice
            // name, not as concrete dates.
            Assert.Contains("CreatedDate = LastQuarter", chart.ActiveQuery);

            // A saved query keeps its own slice, also where the one passed is part of its name.
            foreach ((TimeSlice saved, string passed) in new[] { (TimeSlice.LastQuarter, "LastQuarter"), (TimeSlice.SinceYesterday, "Yesterday") })
            {
                // Re-running the chart rewrites ActiveQuery with this iteration's saved slice
                // before it is passed back as a saved query.
                chart.TimePeriod = new Dashboard.TimeSlice(saved);
                Run(chart);
                // GetChartDataSet receives the passed slice name, the time field, the table and
                // the saved query text; the rows must still match Expected for the saved slice.
                using (Dashboard dashboard = TestDatabase.GetDashboard())
                using (DBSession session = TestDatabase.Connect())
                    Assert.Equal(Expected(saved), saved + ": " + string.Join(",", dashboard.GetChartDataSet(session, passed, "CreatedDate", "TimeOrder",
                        chart.ActiveQuery).Tables[0].Rows.Cast<DataRow>().Select(r => r["Id"])));
            }
        }

        /// <summary>
        /// The ids of table TimeOrder in the slice, as SQL Server selects them: weeks start on Sunday
        /// and week 1 holds 1 January; this week is also limited to this month.
        /// </summary>
        private static string Expected(TimeSlice slice)
        {
            // Reference points one quarter, one month and one week back from Now, used by the Last
            // and Past slices.
            DateTime lastQuarter = Now.AddMonths(-3), lastMonth = Now.AddMonths(-1), lastWeek = Now.AddDays(-7);
            // Maps months 1 to 3 to quarter 1, and so on: month 5 gives (5 + 2) / 3 = 2.
            Func<DateTime, int> quarter = d => (d.Month + 2) / 3;
            // Week numbers count from Sunday under the FirstDay rule.
            Func<DateTime, int> week = d => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
            Func<DateTime, DateTime, bool> sameMonth = (d, m) => d.Month == m.Month && d.Year == m.Year;
            // Past slices are rolling windows ending at Now, so they drop the future rows; This
            // and Last slices compare calendar parts and can include them. The default branch
            // serves the remaining slice, SinceYesterday, as the last 24 hours.
            Func<DateTime, bool> inSlice = slice switch
            {
                TimeSlice.ThisYear => d => d.Year == Now.Year,
                TimeSlice.LastYear => d => d.Year == Now.Year - 1,
                TimeSlice.PastYear => d => d <= Now && d >= Now.AddYears(-1),
                TimeSlice.ThisQuarter => d => quarter(d) == quarter(Now) && d.Year == Now.Year,
                TimeSlice.LastQuarter => d => quarter(d) == quarter(lastQuarter) && d.Year == lastQuarter.Year,
                TimeSlice.PastQuarter => d => d <= Now && d >= lastQuarter,
                TimeSlice.ThisMonth => d => sameMonth(d, Now),
                TimeSlice.LastMonth => d => sameMonth(d, lastMonth),
                TimeSlice.PastMonth => d => d <= Now && d >= lastMonth,
                TimeSlice.ThisWeek => d => week(d) == week(Now) && sameMonth(d, Now),
                TimeSlice.LastWeek => d => week(d) == week(lastWeek) && d.Year == lastWeek.Year,
                TimeSlice.PastWeek => d => d <= Now && d >= lastWeek,
                TimeSlice.Today => d => d.Date == Now.Date,
                TimeSlice.Yesterday => d => d.Date == Now.Date.AddDays(-1),
                _ => d => d <= Now && d >= Now.AddDays(-1)
            };
            // Only the k whose Created date passes the slice rule are kept, sorted ascending and
            // prefixed with the slice name like the actual side.
            return slice + ": " + string.Join(",", Enumerable.Range(-2, 803).Where(k => inSlice(Created(k))).Select(k => (long)k).OrderBy(k => k));
        }

        private static double Ratio(int numerator, int denominator)
        {
            // A zero denominator gives 0, matching what the chart returns for group Held, whose
            // Hours and Estimate are both 0.
            return denominator == 0 ? 0 : (double)numerator / denominator;
        }

        private static Chart Chart(AggregatedType type, string aggregatedField, string field, BaseDimension secondGrouping = null)
        {
            // Every helper chart groups ChartOrder by Status first; the optional second grouping
            // splits each status further.
            return new Chart
            {
                TableName = "ChartOrder",
                FirstGrouping = new BaseDimension { FieldName = "Status", DashboardViewDefinition = OrderView },
                SecondGrouping = secondGrouping,
                Measure = new Measure { AggregatedType = type, AggregatedFieldName = aggregatedField, FieldName = field }
            };
        }

        private static DataTable Run(Chart chart)
        {
            // A new dashboard and session are opened per call and both are disposed after the data
            // set is read, so tests share no open connection.
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
                return dashboard.GetChartDataSet(session, chart).Tables[0];
        }

        /// <summary>
        /// The measure (last column) of each group (first column).
        /// </summary>
        private static Dictionary<string, object> Values(DataTable table)
        {
            // Column 0 must hold a string group key, so the null status has to come back as text;
            // the last column holds the measure.
            return table.Rows.Cast<DataRow>().ToDictionary(r => (string)r[0], r => r[table.Columns.Count - 1]);
        }
    }
}
