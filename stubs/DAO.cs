// Stand-in for the platform's data access objects (BrariVan.Core.DAO) that the Dashboard component uses.
using System;
using System.Data;

using BrariVan.Core.BOM.Common;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO
{
    /// <summary>
    /// Reads business objects of type T from their table.
    /// </summary>
    public abstract class BaseDAO<T> where T : class
    {
        protected abstract string TableName { get; }

        protected abstract T Load(DataRow row);

        /// <summary>
        /// Gets the object whose Id is id, or null when there is none.
        /// </summary>
        public T Retrieve(DBSession session, int id)
        {
            DataTable table = Find(session, "SELECT * FROM " + TableName + " WHERE Id = @Id", new DBParameter("@Id", id, DBParameterType.In));
            return table.Rows.Count == 0 ? null : Load(table.Rows[0]);
        }

        protected DataTable Find(DBSession session, string sql, params DBParameter[] parameters)
        {
            using (DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance())
                return dataAccess.Execute(session, sql, TableName, parameters).Tables[0];
        }
    }
}

namespace BrariVan.Core.DAO.Common
{
    /// <summary>
    /// Reads the saved views of table GridView.
    /// </summary>
    public class GridViewDAO : BaseDAO<GridView>
    {
        private static readonly GridViewDAO _instance = new GridViewDAO();

        public static GridViewDAO Instance()
        {
            return _instance;
        }

        protected override string TableName
        {
            get { return "GridView"; }
        }

        protected override GridView Load(DataRow row)
        {
            return new GridView { Id = Convert.ToInt32(row["Id"]), Name = (string)row["Name"] };
        }

        /// <summary>
        /// Gets the views of a key and render type that are shared (no technician) or the technician's own.
        /// </summary>
        public GridViewCollection FindRenderTypeViews(DBSession session, string viewKey, string renderType, int technicianId)
        {
            GridViewCollection views = new GridViewCollection();
            foreach (DataRow row in Find(session,
                "SELECT * FROM GridView WHERE ViewKey = @ViewKey AND RenderType = @RenderType AND (TechnicianId IS NULL OR TechnicianId = @TechnicianId) ORDER BY Id",
                new DBParameter("@ViewKey", viewKey, DBParameterType.In),
                new DBParameter("@RenderType", renderType, DBParameterType.In),
                new DBParameter("@TechnicianId", technicianId, DBParameterType.In)).Rows)
                views.Add(Load(row));
            return views;
        }
    }
}
