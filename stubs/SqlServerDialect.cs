// Part of the SQL Server stand-in on SQLite: makes the T-SQL that the dashboard's query builder writes
// run on SQLite, with SQL Server's meaning. Dates are stored as 'yyyy-MM-dd HH:mm:ss' text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace BrariVan.Core.DataAccess
{
    internal static class SqlServerDialect
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// A string literal, an N prefix of one, the head of DatePart, DateAdd or Convert with its
        /// first argument (a bare or double-quoted word), or a parenthesis.
        /// </summary>
        private static readonly Regex Token = new Regex(
            @"'(?:[^']|'')*'|\bN(?=')|\b(DatePart|DateAdd|Convert)\s*\(\s*""?(\w+)""?\s*,|[()]",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Rewrites T-SQL for SQLite: N'...' becomes '...', the first argument of DatePart, DateAdd and
        /// Convert becomes a string, and DatePart is cast to INTEGER so that, as on SQL Server, it
        /// equals a quoted number such as '2026'.
        /// </summary>
        public static string Translate(string sql)
        {
            Stack<bool> datePartCalls = new Stack<bool>();
            return Token.Replace(sql, match =>
            {
                string token = match.Value;
                if (token[0] == '\'')
                    return token;
                if (token == "(")
                {
                    datePartCalls.Push(false);
                    return token;
                }
                if (token == ")")
                    return datePartCalls.Count > 0 && datePartCalls.Pop() ? ") AS INTEGER)" : token;
                if (!match.Groups[1].Success)
                    return string.Empty;

                bool datePart = string.Equals(match.Groups[1].Value, "DatePart", StringComparison.OrdinalIgnoreCase);
                datePartCalls.Push(datePart);
                return (datePart ? "CAST(" : string.Empty) + match.Groups[1].Value + "('" + match.Groups[2].Value + "',";
            });
        }

        /// <summary>
        /// Adds SQL Server's GetUTCDate, DatePart, DateAdd and Convert(float, x) to a connection.
        /// </summary>
        public static void AddFunctions(SqliteConnection connection)
        {
            connection.CreateFunction("GetUTCDate", () => DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture));
            connection.CreateFunction<string, string, long?>("DatePart",
                (part, date) => date == null ? (long?)null : DatePart(part, Parse(date)));
            connection.CreateFunction<string, long, string, string>("DateAdd",
                (part, number, date) => date == null ? null : DateAdd(part, (int)number, Parse(date)).ToString(DateFormat, CultureInfo.InvariantCulture));
            connection.CreateFunction<string, double?, double?>("Convert", (type, value) => value);
        }

        private static DateTime Parse(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// WEEK counts as SQL Server's default does: weeks start on Sunday and week 1 holds 1 January.
        /// </summary>
        private static long DatePart(string part, DateTime date)
        {
            switch (part.ToUpperInvariant())
            {
                case "YEAR":
                    return date.Year;
                case "QUARTER":
                    return (date.Month - 1) / 3 + 1;
                case "MONTH":
                    return date.Month;
                case "WEEK":
                    return (date.DayOfYear - 1 + (int)new DateTime(date.Year, 1, 1).DayOfWeek) / 7 + 1;
                case "DAY":
                    return date.Day;
                default:
                    throw new ArgumentException("Unknown date part " + part, "part");
            }
        }

        private static DateTime DateAdd(string part, int number, DateTime date)
        {
            switch (part.ToUpperInvariant())
            {
                case "YEAR":
                    return date.AddYears(number);
                case "QUARTER":
                    return date.AddMonths(3 * number);
                case "MONTH":
                    return date.AddMonths(number);
                case "WEEK":
                    return date.AddDays(7 * number);
                case "DAY":
                    return date.AddDays(number);
                default:
                    throw new ArgumentException("Unknown date part " + part, "part");
            }
        }
    }
}
