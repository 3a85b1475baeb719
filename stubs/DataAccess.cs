// Stand-in for the platform's data access (BrariVan.Core.DataAccess) on SQL Server: it runs the SQL
// on SQLite instead, through SqlServerDialect, and keeps stored procedures as SQL text in table StoredProcedure.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Utility.Filter;

namespace BrariVan.Core.DataAccess
{
    /// <summary>
    /// A database session of a signed-in user: one connection, opened by Connect.
    /// </summary>
    public class DBSession : IDisposable
    {
        private DBSession()
        {
            NonProviderCommandTimeout = 30;
        }

        public static DBSession OpenNew(SecurityCredentials credentials)
        {
            return new DBSession();
        }

        /// <summary>
        /// The command timeout, in seconds, of stored procedures.
        /// </summary>
        public int NonProviderCommandTimeout { get; set; }

        internal SqliteConnection Connection { get; private set; }

        /// <summary>
        /// Opens the connection named by setting DataAccess/connection_string and returns this session.
        /// </summary>
        public DBSession Connect()
        {
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
                Connection = new SqliteConnection(dataAccess.GetConfigProperty("connection_string"));
            Connection.Open();
            SqlServerDialect.AddFunctions(Connection);
            return this;
        }

        public void Close()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public static class DataAccessFactory
    {
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    /// <summary>
    /// Runs SQL and stored procedures on a session.
    /// </summary>
    public class DataAccess : IDisposable
    {
        private const int DefaultCommandTimeout = 30;
        private static readonly Regex ParameterName = new Regex(@"@\w+");

        /// <summary>
        /// Gets the Value of parameter name in settings section "DataAccess".
        /// </summary>
        public string GetConfigProperty(string name)
        {
            return ConfigurationSection.GetSection("DataAccess").GetAttributeValue(name, "Value");
        }

        /// <summary>
        /// Runs a query; its rows come back as BrariVanDataRows of the one table, named tableName.
        /// </summary>
        public DataSet ExecuteSQLQueryAsDataSet(DBSession session, string sql, string tableName)
        {
            return Execute(session, sql, tableName, null);
        }

        /// <summary>
        /// Runs the stored procedure's body from table StoredProcedure with the parameters bound;
        /// a parameter of the body that the call leaves out is NULL.
        /// </summary>
        public DataSet ExecuteProcedure(DBSession session, string name, string tableName, IList parameters, bool nonQuery)
        {
            DataTable procedure = Execute(session, "SELECT Body FROM StoredProcedure WHERE Name = @Name", "StoredProcedure",
                new[] { new DBParameter("@Name", name, DBParameterType.In) }).Tables[0];
            if (procedure.Rows.Count == 0)
                throw new ArgumentException("No stored procedure " + name, "name");

            string body = (string)procedure.Rows[0]["Body"];
            List<DBParameter> bound = parameters == null ? new List<DBParameter>() : parameters.Cast<DBParameter>().ToList();
            foreach (string missing in ParameterName.Matches(body).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !bound.Any(b => string.Equals(b.Name, p, StringComparison.OrdinalIgnoreCase))).ToList())
                bound.Add(new DBParameter(missing, null, DBParameterType.In));

            return Execute(session, body, tableName, bound, nonQuery, session.NonProviderCommandTimeout);
        }

        internal DataSet Execute(DBSession session, string sql, string tableName, IList parameters, bool nonQuery = false, int timeout = DefaultCommandTimeout)
        {
            using (SqliteCommand command = session.Connection.CreateCommand())
            {
                command.CommandText = SqlServerDialect.Translate(sql);
                command.CommandTimeout = timeout;
                if (parameters != null)
                    foreach (DBParameter parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);

                if (nonQuery)
                {
                    command.ExecuteNonQuery();
                    return null;
                }

                using (SqliteDataReader reader = command.ExecuteReader())
                    return ReadDataSet(reader, tableName);
            }
        }

        /// <summary>
        /// Reads the rows, giving each column one type as SQL Server would: a column of integers
        /// and reals is real, a column of mixed kinds is object.
        /// </summary>
        private static DataSet ReadDataSet(SqliteDataReader reader, string tableName)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            DataTable table = new BrariVanDataTable(tableName);
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), ColumnType(rows, i, reader.GetDataTypeName(i)));
            foreach (object[] values in rows)
                table.Rows.Add(values);

            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }

        private static Type ColumnType(List<object[]> rows, int column, string declaredType)
        {
            Type type = null;
            foreach (object[] row in rows)
            {
                Type valueType = row[column].GetType();
                if (valueType == typeof(DBNull) || valueType == type)
                    continue;
                if (type == null)
                    type = valueType;
                else if ((type == typeof(long) || type == typeof(double)) && (valueType == typeof(long) || valueType == typeof(double)))
                    type = typeof(double);
                else
                    return typeof(object);
            }

            if (type != null)
                return type;
            // No values: the declared column type's affinity.
            declaredType = declaredType.ToUpperInvariant();
            if (declaredType.Length == 0)
                return typeof(object);
            if (declaredType.Contains("INT"))
                return typeof(long);
            if (declaredType.Contains("REAL") || declaredType.Contains("FLOA") || declaredType.Contains("DOUB"))
                return typeof(double);
            return typeof(string);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The table of query results, whose rows are BrariVanDataRows.
    /// </summary>
    internal class BrariVanDataTable : DataTable
    {
        public BrariVanDataTable(string tableName)
            : base(tableName)
        {
        }

        protected override Type GetRowType()
        {
            return typeof(BrariVanDataRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new BrariVanDataRow(builder);
        }
    }

    /// <summary>
    /// A row of a query result.
    /// </summary>
    public class BrariVanDataRow : DataRow
    {
        internal BrariVanDataRow(DataRowBuilder builder)
            : base(builder)
        {
        }
    }

    public enum DBParameterType
    {
        In
    }

    /// <summary>
    /// A named value bound to a statement.
    /// </summary>
    public class DBParameter
    {
        public DBParameter(string name, object value, DBParameterType type)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public static class DatabaseDialectHelper
    {
        /// <summary>
        /// Gives a stored procedure parameter's name in SQL Server's form, "@" and the name.
        /// </summary>
        public static string NormalizeStoredProcedureParameter(string name)
        {
            return "@" + name;
        }
    }

    /// <summary>
    /// Turns a dashboard filter into SQL.
    /// </summary>
    public class FilterTranslator
    {
        public static readonly FilterTranslator Instance = new FilterTranslator();

        /// <summary>
        /// Writes each condition as field = 'value', quotes doubled, joined by " And ".
        /// </summary>
        public string BuildSqlFilter(Filter filter)
        {
            return string.Join(" And ", filter.Select(c => c.Key + " = '" + c.Value.Replace("'", "''") + "'"));
        }
    }
}
