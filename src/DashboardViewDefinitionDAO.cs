/*
 * Reads every row of table DashboardViewDefinition and maps each to a DashboardViewDefinition. A
 * single shared instance does the reads, and each call opens and disposes its own DataAccess.
 */
using System.Data;

using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.Dashboard
{
    /// <summary>
    /// Reads the dashboard views of table DashboardViewDefinition.
    /// </summary>
    public class DashboardViewDefinitionDAO
    {
        private const string SelectAllSQL = "SELECT DashboardViewName, ModuleName, TableName, TimeSliceField FROM DashboardViewDefinition";
        /// <summary>
        /// Created once, when the class is first used, and returned by every call to Instance.
        /// </summary>
        private static readonly DashboardViewDefinitionDAO _instance = new DashboardViewDefinitionDAO();

        public static DashboardViewDefinitionDAO Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Gets every view; its time-slice dimension is a TimeInterval on TimeSliceField, or null when that is empty.
        /// </summary>
        public DashboardViewDefinitionCollection GetAll(DBSession session)
        {
            DashboardViewDefinitionCollection views = new DashboardViewDefinitionCollection();
            using (DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance())
            {
                foreach (DataRow row in dataAccess.ExecuteSQLQueryAsDataSet(session, SelectAllSQL, "DashboardViewDefinition").Tables[0].Rows)
                {
                    DashboardViewDefinition view = new DashboardViewDefinition
                    {
                        DashboardViewName = row["DashboardViewName"] as string,
                        ModuleName = row["ModuleName"] as string,
                        TableName = row["TableName"] as string
                    };
                    string timeSliceField = row["TimeSliceField"] as string;
                    // A null or empty TimeSliceField leaves TimeSliceDimension null.
                    if (!string.IsNullOrEmpty(timeSliceField))
                        view.TimeSliceDimension = new TimeInterval { FieldName = timeSliceField, DashboardViewDefinition = view };
                    views.Add(view);
                }
            }
            return views;
        }
    }
}
