/*
 * Checks which chart views a technician sees, and the lookup of a single view by id, over GridView
 * rows that the static constructor adds once.
 */
using System.Linq;

using Xunit;

using BrariVan.Core.DataAccess;

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// The chart views of a technician and one chart view by id.
    /// </summary>
    public class ChartViewTests
    {
        static ChartViewTests()
        {
            // INSERT OR REPLACE lets the rows be written again on every run. The rows differ by
            // owner (NULL, 41, 42), by kind (Chart or Grid) and by view family, so each filter
            // condition excludes at least one row.
            TestDatabase.Execute("INSERT OR REPLACE INTO GridView VALUES (101, 'Shared chart', 'Dashboard.KpiView', 'Chart', NULL),"
                + " (102, 'Chart of 41', 'Dashboard.KpiView', 'Chart', 41), (103, 'Chart of 42', 'Dashboard.KpiView', 'Chart', 42),"
                + " (104, 'Shared grid', 'Dashboard.KpiView', 'Grid', NULL), (105, 'Shared report', 'Reports.View', 'Chart', NULL)");
        }

        [Fact]
        public void ChartViewsAreTheSharedOnesAndTheTechniciansOwn()
        {
            // Technician 41 sees the shared chart and its own, in ascending id order; the grid,
            // the other view family and technician 42's chart are left out.
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
                Assert.Equal(new[] { "Shared chart", "Chart of 41" }, dashboard.GetChartViews(session, 41).Select(v => v.Name));
        }

        [Fact]
        public void ChartViewIsFoundByIdAndAnUnknownIdGivesNull()
        {
            using (Dashboard dashboard = TestDatabase.GetDashboard())
            using (DBSession session = TestDatabase.Connect())
            {
                // Lookup by id ignores the owner: id 103 belongs to technician 42 and is still
                // returned, while an unknown id gives null instead of throwing.
                Assert.Equal("Chart of 42", dashboard.GetChartView(session, 103).Name);
                Assert.Null(dashboard.GetChartView(session, 999));
            }
        }
    }
}
