/*
 * Supplies SQL Server text fragments to the QueryBuilder base type by overriding its protected
 * template properties, each returning one static format string. Slot {0} is a column or
 * expression, and later slots take literal values or an alias. Two fragments build computed
 * columns guarded against division by zero; the rest are WHERE-clause date conditions measured
 * against GetUTCDate(), the server's current UTC time.
 */
using System;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
	#region SQLQueryBuilder Class

	/// <summary>
	/// Query Builder class for SQL Server
	/// </summary>
	internal class SQLQueryBuilder : QueryBuilder
	{
		#region Private Member Fields

		/// <summary>
		/// Divides {0} by {1} as floats under alias {2}; Convert avoids SQL Server integer
		/// division, so 10 and 4 give 2.5 rather than 2, and a zero {1} yields 0.
		/// </summary>
		private static readonly string CaseAverageStringSQL		= "Case when {1} = 0 then 0 else (Convert(float,{0})/Convert(float,{1})) end as {2} ";
		/// <summary>
		/// Gives the share of {0} in {0}+{1} as a percentage: 3 and 1 give 3/4*100 = 75; when both
		/// are 0 the result is 0 instead of a divide-by-zero error.
		/// </summary>
		private static readonly string CasePercentStringSQL		= "Case when {0} + {1} = 0 then 0 else (Convert(float,{0})/Convert(float,{0}+{1})) * 100 end as {2} ";
		private static readonly string ExactYearFilterSQL		= "DatePart(YEAR, {0}) = '{1}' ";
		/// <summary>
		/// Shifts now back one quarter and matches both quarter and year of that shifted date, so a
		/// run in the first quarter selects the previous year's fourth quarter.
		/// </summary>
		private static readonly string LastQuarterFilterSQL		= "DatePart(QUARTER, DateAdd(\"Quarter\", -1, GetUTCDate())) = DatePart(QUARTER, {0}) and DatePart(YEAR, DateAdd(\"Quarter\", -1, GetUTCDate())) = DatePart(YEAR, {0}) ";
		/// <summary>
		/// Slot order is month {1}, then year {2}; the year check keeps the same month of other
		/// years out.
		/// </summary>
		private static readonly string ExactMonthFilterSQL		= "DatePart(MONTH, {0}) = '{1}' and DatePart(YEAR, {0}) = '{2}' ";
		private static readonly string ThisWeekFilterSQL		= "DatePart(WEEK, {0}) = DatePart(WEEK, GetUTCDate()) ";
		private static readonly string LastWeekFilterSQL		= "DatePart(WEEK, DateAdd(\"Week\", -1, GetUTCDate())) = DatePart(WEEK, {0}) and DatePart(Year, DateAdd(\"Week\", -1, GetUTCDate())) = DatePart(YEAR, {0}) ";
		/// <summary>
		/// Unlike the month filter, the year comes first here: {1} year, {2} month, {3} day.
		/// </summary>
		private static readonly string ExactDayFilterSQL		= "DatePart(YEAR, {0}) = '{1}' and DatePart(MONTH, {0}) = '{2}' and DatePart(DAY, {0}) = '{3}' ";
		/// <summary>
		/// The quarter comes from the current UTC date while the year is supplied through {1}.
		/// </summary>
		private static readonly string ThisQuarterFilterSQL		= "DatePart(QUARTER, {0}) = DatePart(QUARTER, GetUTCDate()) and DatePart(YEAR, {0}) = '{1}' ";
		/// <summary>
		/// Rolling window from exactly one year before now up to now, both ends inclusive; the Past
		/// filters below repeat this with a quarter, month and week.
		/// </summary>
		private static readonly string PastYearFilterSQL		= "{0} <= GetUTCDate() and {0} >= DATEADD(YEAR, -1, GetUTCDate()) ";
		private static readonly string PastQuarterFilterSQL		= "{0} <= GetUTCDate() and {0} >= DateAdd(\"Quarter\", -1, GetUTCDate())";
		private static readonly string PastMonthFilterSQL		= "{0} <= GetUTCDate() and {0} >= DateAdd(\"Month\", -1, GetUTCDate())";	
		private static readonly string PastWeekFilterSQL		= "{0} <= GetUTCDate() and {0} >= DateAdd(\"Week\", -1, GetUTCDate())";			
		/// <summary>
		/// Same window shape sized to one day, covering the last 24 hours up to now.
		/// </summary>
		private static readonly string SinceYesterdayFilterSQL  = "{0} <= GetUTCDate() and {0} >= DateAdd(\"Day\", -1, GetUTCDate())";	

		#endregion

		#region Public Properties

		/// <summary> Gets the CaseAverageString.	</summary>
		protected override string CaseAverageString
		{
			// Each override returns its static field unchanged, so changing the generated SQL
			// means editing the fields above.
			get { return SQLQueryBuilder.CaseAverageStringSQL; }
		}

		/// <summary> Gets the CasePercentString.	</summary>
		protected override string CasePercentString
		{
			get { return SQLQueryBuilder.CasePercentStringSQL; }
		}

		/// <summary> Gets the ExactYearFilter.	</summary>
		protected override string ExactYearFilter
		{
			get { return SQLQueryBuilder.ExactYearFilterSQL; }
		}

		/// <summary> Gets the PastYearFilter.	</summary>
		protected override string PastYearFilter
		{
			get { return SQLQueryBuilder.PastYearFilterSQL; }
		}

		/// <summary> Gets the ThisQuarterFilter.	</summary>
		protected override string ThisQuarterFilter
		{
			get { return SQLQueryBuilder.ThisQuarterFilterSQL; }
		}

		/// <summary> Gets the LastQuarterFilter.	</summary>
		protected override string LastQuarterFilter
		{
			get { return SQLQueryBuilder.LastQuarterFilterSQL; }
		}

		/// <summary> Gets the PastQuarterFilter.	</summary>
		protected override string PastQuarterFilter
		{
			get { return SQLQueryBuilder.PastQuarterFilterSQL; }
		}

		/// <summary> Gets the PastMonthFilter.	</summary>
		protected override string PastMonthFilter
		{
			get { return SQLQueryBuilder.PastMonthFilterSQL; }
		}

		/// <summary> Gets the ExactMonthFilter.	</summary>
		protected override string ExactMonthFilter
		{
			get { return SQLQueryBuilder.ExactMonthFilterSQL; }
		}

		/// <summary> Gets the ThisWeekFilter.	</summary>
		protected override string ThisWeekFilter
		{
			get { return SQLQueryBuilder.ThisWeekFilterSQL; }
		}

		/// <summary> Gets the LastWeekFilter.	</summary>
		protected override string LastWeekFilter
		{
			get { return SQLQueryBuilder.LastWeekFilterSQL; }
		}

		/// <summary> Gets the PastWeekFilter.	</summary>
		protected override string PastWeekFilter
		{
			get { return SQLQueryBuilder.PastWeekFilterSQL; }
		}

		/// <summary> Gets the ExactDayFilter.	</summary>
		protected override string ExactDayFilter
		{
			get { return SQLQueryBuilder.ExactDayFilterSQL; }
		}
		/// <summary> Gets the SinceYesterdayFilter.	</summary>
		protected override string SinceYesterdayFilter
		{
			get { return SQLQueryBuilder.SinceYesterdayFilterSQL; }
		}

		#endregion
	}

	#endregion

}
