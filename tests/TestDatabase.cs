/*
 * TestDatabase builds the tests' database once by running Schema.sql on a plain SQLite connection
 * opened from the DataAccess connection_string setting, then signs in a technician and gives out
 * sessions and dashboards for that technician. Settings changes one attribute of one parameter in
 * a temporary copy of BrariVan.config, points BRARIVAN_CONFIG at the copy and clears the cached
 * statics, so the next settings read picks up the change. Reset removes the variable and clears
 * the statics again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using Microsoft.Data.Sqlite;
using Xunit;

using BrariVan.Business.Dashboard.DashboardImpl;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Core.Security;

// The tests share one database and the settings that the component fixes for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVan.Business.Dashboard.Tests
{
    /// <summary>
    /// The tests' database, made from the component's schema, and the technician who signs in.
    /// </summary>
    internal static class TestDatabase
    {
        public static readonly SecurityCredentials Technician;

        /// <summary>
        /// Runs before the first use of any member, so the schema exists before Connect or
        /// GetDashboard opens a session.
        /// </summary>
        static TestDatabase()
        {
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            using (Security security = SecurityFactory.GetInstance())
                Technician = security.Authenticate("jdoe", "secret");
        }

        /// <summary>
        /// Runs the script as one non-query on its own connection, outside any DBSession, so
        /// SqlServerDialect neither translates it nor adds its functions.
        /// </summary>
        public static void Execute(string sql)
        {
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
            using (SqliteConnection connection = new SqliteConnection(dataAccess.GetConfigProperty("connection_string")))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static DBSession Connect()
        {
            return DBSession.OpenNew(Technician).Connect();
        }

        public static Dashboard GetDashboard()
        {
            return DashboardFactory.GetInstance(Technician);
        }

        /// <summary>
        /// Uses the same text form that SqlServerDialect stores and parses dates in.
        /// </summary>
        public static string Date(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Runs the component with changed settings: a copy of BrariVan.config named by BRARIVAN_CONFIG,
    /// and the statics that hold what was read from the settings cleared.
    /// </summary>
    internal static class Settings
    {
        public static void Use(string parameter, string attribute, string value)
        {
            XDocument settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "BrariVan.config"));
            // Single throws unless exactly one Parameter in the file, across all sections, has
            // this Name.
            settings.Descendants("Parameter").Single(p => (string)p.Attribute("Name") == parameter).SetAttributeValue(attribute, value);
            // Every call overwrites this same file.
            string path = Path.Combine(Path.GetTempPath(), "BrariVan.test.config");
            settings.Save(path);
            Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", path);
            ClearStatics();
        }

        public static void Reset()
        {
            // Setting the variable to null removes it, so GetSection goes back to BrariVan.config
            // beside the program.
            Environment.SetEnvironmentVariable("BRARIVAN_CONFIG", null);
            ClearStatics();
        }

        /// <summary>
        /// Sets every static field of these types to its default, except readonly, const and
        /// object-typed fields. ConfigurationSection then reloads its document on the next
        /// GetSection.
        /// </summary>
        private static void ClearStatics()
        {
            Assembly component = typeof(Dashboard).Assembly;
            foreach (Type type in new[] { typeof(ConfigurationSection), typeof(DashboardLocal), typeof(DashboardConfiguration),
                component.GetType("BrariVan.Business.Dashboard.DashboardImpl.InterceptorHelper"),
                component.GetType("BrariVan.Business.Dashboard.DashboardImpl.QueryBuilderFactory"),
                component.GetType("BrariVan.Business.Dashboard.DashboardImpl.DashboardImpl") })
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                    if (!field.IsInitOnly && !field.IsLiteral && field.FieldType != typeof(object))
                        field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        }
    }
}
