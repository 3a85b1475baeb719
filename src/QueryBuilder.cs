/*
 * Assembles SQL text for dashboard charts, multi-measure analyses and dimension value lists from
 * string templates, while subclasses supply the date-range and ratio expressions as abstract
 * format strings. Chart queries get a placeholder condition such as "CreatedDate = ThisMonth", so
 * the stored text never changes; ReplaceAliasedFilter later swaps it for a concrete range based on
 * the current UTC date. Analysis queries get the concrete filter straight away. Ratio measures are
 * built on two levels: an inner grouped query sums or counts the two source columns under their
 * own names, and an outer select over "(inner)sq" applies the subclass CASE expression.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrariVan.Core.BOM.Dashboard;
using BrariVan.Core.DataAccess;
using BrariVan.Framework.Component;

namespace BrariVan.Business.Dashboard.DashboardImpl
{
    abstract internal class QueryBuilder
    {
        #region Constants
        
        /// <summary>
        /// The templates are concatenated directly, so their leading and trailing spaces are what
        /// separate the clauses; for example WhereString has no leading space and depends on
        /// FromString, MeasureString or SubQueryMeasureString ending with one.
        /// </summary>
        private const string OneArgument = ", {0}";
        private const string SelectOneArgument = "Select {0}";
        private const string FromString = " From {0} ";
        /// <summary>
        /// Wraps a complete inner query as a derived table named sq, so an outer select can compute
        /// ratios from the inner query's aliased columns.
        /// </summary>
        private const string FromSubQueryString = " From ({0})sq ";
        private const string MeasureString = ", {0} as {1} from {2} ";
        private const string SubQueryMeasureString = ", {0} from {1} ";
        private const string WhereString = "where {0} ";
        private const string GroupByString = " group by {0} ";
        private const string OrderByString = " order by {0} ";
        private const string DescString = " DESC";
        private const string DimensionValueString = "Select distinct {0} from {1}";
        private const string CountDistinctString = "count(distinct {0})";
        private const string SumString = "sum({0})";
        /// <summary>
        /// Aliases the sum with the column's own name, e.g. "sum(Total) as Total", so an outer
        /// level can refer to it as Total; only {0} is used, and extra format arguments are
        /// ignored.
        /// </summary>
        private const string AnalysisSumString = "sum({0}) as {0}";
        private const string AndString = " And ";
        private const string DailyAverageString = "count(distinct {0}) as {1}";
        /// <summary>
        /// Produces aliases such as Distinctb; the same alias is rebuilt when the outer ratio
        /// expression is formatted, so the inner column and the outer reference stay in step only
        /// through this one template.
        /// </summary>
        private const string DistinctFieldName = "Distinct{0}";
        
        /// <summary>
        /// Used by the LastMonth case to wrap from January back to December of the previous year.
        /// </summary>
        private const int January = 1;
        private const int December = 12;
        private const int FirstDayOfTheMonth = 1;
        /// <summary>
        /// Subtracted from the current UTC time for the Yesterday slice, so DateTime handles month
        /// and year rollovers.
        /// </summary>
        private static TimeSpan OneDay = new TimeSpan(1, 0, 0, 0);

        #endregion

        #region Abstract

        /// <summary>
        /// Formatted with the first source column, the second source column (or its Distinct alias
        /// for count-distinct averages) and a result alias; top queries order by that third value,
        /// so the expression has to name its result {2}.
        /// </summary>
        abstract protected string CaseAverageString { get; }
        
        /// <summary>
        /// Takes the same three arguments as CaseAverageString, and the third is again the alias
        /// used for ordering.
        /// </summary>
        abstract protected string CasePercentString { get; }
       
        /// <summary>
        /// Formatted with the field name and a year number; it serves ThisYear, LastYear and any
        /// slice the switches do not list.
        /// </summary>
        abstract protected string ExactYearFilter { get; }

        /// <summary>
        /// This and the other Past, Last, ThisWeek and SinceYesterday templates receive only the
        /// field name as {0}, so any date arithmetic has to happen inside the SQL expression
        /// itself.
        /// </summary>
        abstract protected string PastYearFilter { get; }
      
        /// <summary>
        /// Receives the field name and the current UTC year.
        /// </summary>
        abstract protected string ThisQuarterFilter { get; }

        abstract protected string LastQuarterFilter { get; }

        abstract protected string PastQuarterFilter { get; }

        abstract protected string PastMonthFilter { get; }
      
        /// <summary>
        /// Arguments are field name, then month, then year; ThisWeek also ANDs this template for
        /// the current month onto its own filter.
        /// </summary>
        abstract protected string ExactMonthFilter { get; }

        abstract protected string ThisWeekFilter { get; }
      
        abstract protected string LastWeekFilter { get; }

        abstract protected string PastWeekFilter { get; }
      
        /// <summary>
        /// Arguments are field name, year, month, day, which differs from the month-then-year order
        /// of ExactMonthFilter.
        /// </summary>
        abstract protected string ExactDayFilter { get; }

        abstract protected string SinceYesterdayFilter { get; }
            
        #endregion

        #region Virtual

        /// <summary>
        /// Builds a grouped select over chart.TableName. It contains the grouping columns with
        /// nulls blanked, the measure, one where clause that joins the measure criteria, chart
        /// filters and time-slice placeholder, a group by, and, for top queries, a descending sort
        /// on the measure. For measure types after CountDistinct, this grouped query becomes the
        /// inner level of a second select that computes the ratio.
        /// </summary>
        public virtual string GetChartQuery(Chart chart)
        {
            // Only the select list gets the null-to-blank wrapper; the group by clause further
            // down uses the bare column name.
            StringBuilder query = new StringBuilder(string.Format(SelectOneArgument, ReplaceNullWithSpace(chart.FirstGrouping.FieldName)));
            if (chart.DisplayingTwoGroups())
            {
                query.AppendFormat(OneArgument, ReplaceNullWithSpace(chart.SecondGrouping.FieldName));
            }

			// Depends on the enum's declaration order: every aggregated type declared after
			// CountDistinct takes the two-level path, where GetMeasureQuery returns two
			// self-aliased columns instead of one expression.
			bool subQueryMeasure = (chart.Measure.AggregatedType > AggregatedType.CountDistinct);
			if (subQueryMeasure)
			{
				// No alias is added here, because the measure text already aliases each inner
				// column with its own name, e.g. "sum(a) as a,sum(b) as b".
				query.Append(string.Format(SubQueryMeasureString, GetMeasureQuery(chart), chart.TableName));
			}
			else
			{
				// Gives the aggregate the measure's FieldName as its alias, which the top-query
				// order by below refers to.
				query.Append(string.Format(MeasureString, 
					GetMeasureQuery(chart), chart.Measure.FieldName, chart.TableName));
			}

            // Adding criteria
            if (!string.IsNullOrEmpty(chart.Measure.SQLCriteria))
            {
                query.Append(string.Format(WhereString, chart.Measure.SQLCriteria));
            }

            // Adding filters
            if (!chart.IsFilterEmpty())
            {
                // If the criteria already opened the where clause, the filter is joined with And;
                // otherwise the filter opens it.
                if (!string.IsNullOrEmpty(chart.Measure.SQLCriteria))
                {
                    query.Append(AndString);
                    query.Append(FilterTranslator.Instance.BuildSqlFilter(chart.Filter));
                }
                else
                {
                    query.Append(string.Format(WhereString, FilterTranslator.Instance.BuildSqlFilter(chart.Filter)));
                }
            }

            // Has to run after the criteria and filters and before group by, because it repeats
            // their emptiness test to choose between where and And.
            LimitWithTimeSlice(chart, query);

            query.Append(string.Format(GroupByString, chart.FirstGrouping.FieldName));

            string orderBy = "";
            
            // Time groupings sort first so each time bucket keeps its own descending ranking, e.g.
            // a Month grouping with measure Total gives "Month,Total DESC".
            if (chart.IsTopQuery)
            {
                if (chart.FirstGrouping is TimeInterval)
                {
                    orderBy = chart.FirstGrouping.FieldName + ","; // must order by time dimension first, then measure                    
                }

                orderBy = orderBy + chart.Measure.FieldName + DescString;
            }

            if (chart.DisplayingTwoGroups())
            {
                query.Append(string.Format(OneArgument, chart.SecondGrouping.FieldName));
                // On the two-level path this list is either empty or replaced below, so the second
                // grouping is added only for single-level queries.
                if (!subQueryMeasure)
                {
                    if (orderBy.Length > 0)
                    {
                        orderBy += ",";
                    }
                    orderBy += chart.SecondGrouping.FieldName;
                }
            }

            // The grouped query becomes derived table sq. The outer select repeats the grouping
            // columns, which the CASE wrappers aliased with their own names, and then adds the
            // ratio computed from the inner columns.
            if (subQueryMeasure)
            {
                StringBuilder redefinedQuery = new StringBuilder(string.Format(SelectOneArgument, chart.FirstGrouping.FieldName));
                if (chart.DisplayingTwoGroups())
                {
                    redefinedQuery.Append(string.Format(OneArgument, chart.SecondGrouping.FieldName));
                }

                string percentString;
                // AggregatedFieldName holds three semicolon-separated parts: "a;b;r" gives source
                // columns a and b and result alias r. With fewer than three parts, the indexing
                // below throws IndexOutOfRangeException.
                string[] fields = GetParsedFields(chart.Measure.AggregatedFieldName);
                if (chart.Measure.AggregatedType == AggregatedType.Average)
                {
                    percentString = string.Format(CaseAverageString, fields[0], fields[1], fields[2]);
                }
                else if (chart.Measure.AggregatedType == AggregatedType.CountDistinctAverage)
                {
                    // The second column is referenced by the alias that the inner count produced,
                    // e.g. b becomes Distinctb.
                    percentString = string.Format(CaseAverageString, fields[0], string.Format(DistinctFieldName, fields[1]), fields[2]);
                }
                else
                {
                    percentString = string.Format(CasePercentString, fields[0], fields[1], fields[2]);
                }
                
                if (chart.IsTopQuery)
                {
                    // Replaces the earlier order list, because the measure's FieldName is not a
                    // column of sq.
                    orderBy = (chart.FirstGrouping is TimeInterval ? chart.FirstGrouping.FieldName + "," : "") + fields[2] + DescString; //time dimension first, then the ratio's alias
                }
                
                redefinedQuery.Append(string.Format(OneArgument, percentString));

                // The whole inner query, including its where and group by, is nested unchanged;
                // order by is applied only to the outer select.
                redefinedQuery.Append(string.Format(FromSubQueryString, query.ToString()));
                if (!string.IsNullOrEmpty(orderBy))
                {
                    redefinedQuery.Append(string.Format(OrderByString, orderBy));
                }

                return redefinedQuery.ToString();
            }
            
            if (!string.IsNullOrEmpty(orderBy))
            {
                query.Append(string.Format(OrderByString, orderBy));
            }

            return query.ToString();
        }

        /// <summary>
        /// Splits on ';' only and keeps empty parts, so "a;;r" yields three entries with an empty
        /// middle one.
        /// </summary>
        string[] GetParsedFields(string fieldsString)
        {
            char[] delimiter = new char[] { ';' };
            return fieldsString.Split(delimiter);
        }

        /// <summary>
        /// Wraps the column so nulls come back as a single space under the column's own alias. A
        /// column in the list, compared upper-cased, gets the blank as the national-character
        /// literal N' ', e.g. "CASE WHEN WorkOrderStatusName IS NOT NULL THEN WorkOrderStatusName
        /// ELSE N' ' END AS WorkOrderStatusName".
        /// </summary>
        private static string ReplaceNullWithSpace(string columnName)
        {
            List<string> itemsToReplaceNull = new List<string>() {"WORKORDERSTATUSNAME"};
            return string.Format("CASE WHEN {0} IS NOT NULL THEN {0} ELSE {1}' ' END AS {0}",
                columnName, itemsToReplaceNull.Contains(columnName.ToUpper()) ? "N" : "");
        }

        /// <summary>
        /// Builds one query for several measures: an inner select of sums and counts over
        /// analysis.TableName, with all criteria and a concrete time filter, grouped by
        /// GroupByFields. If any ratio measure is present, an outer select computes the ratios.
        /// Order by is appended last so it refers to names visible at the outermost level.
        /// </summary>
        public virtual string GetAnalysisQuery(Analysis analysis)
        {
            bool subQueryMeasure = false;
            
            StringBuilder selectClause = new StringBuilder();
            StringBuilder whereClause = new StringBuilder();
            StringBuilder orderByClause = new StringBuilder();

            string field;
            foreach (Measure measure in analysis.Measures)
            {
                // Criteria from every measure are ANDed together, so a row has to satisfy all of
                // them even though each measure brings its own criteria.
                if (!string.IsNullOrEmpty(measure.SQLCriteria))
                {
                    if (whereClause.Length > 0)
                    {
                        whereClause.Append(AndString);
                    }
                    whereClause.Append(measure.SQLCriteria);
                }
                
                if (measure.AggregatedType == AggregatedType.Sum)
                {
                    field = string.Format(AnalysisSumString, measure.AggregatedFieldName, measure.FieldName);
                    // A text search on the select list skips a column that an earlier measure
                    // already added, e.g. two measures both summing Total add "sum(Total) as
                    // Total" only once.
                    if (!selectClause.ToString().Contains(field))
                    {
                        if (selectClause.Length > 0)
                        {
                            selectClause.Append(",");
                        }
                        selectClause.Append(field);
                    }

                    if (analysis.IsTopQuery)
                    {
                        if (orderByClause.Length > 0)
                        {
                            orderByClause.Append(",");
                        }
                        // Sorts by the sum's alias, which is valid both in a single-level query
                        // and in the outer select.
                        orderByClause.Append(measure.AggregatedFieldName + DescString);
                    }
                }
                else if (measure.AggregatedType == AggregatedType.Average || measure.AggregatedType == AggregatedType.Percent ||measure.AggregatedType == AggregatedType.CountDistinctAverage)
                {
                    char[] delimiter = new char[] { ';' };
                    string[] fields = measure.AggregatedFieldName.Split(delimiter);
                
                    // The first column is always summed; GetInnerMeasureQuery sums the second one
                    // too, or counts it distinct for CountDistinctAverage.
                    field = GetInnerMeasureQuery(fields[0], AggregatedType.Average);
                    if (!selectClause.ToString().Contains(field))
                    {
                        if (selectClause.Length > 0)
                        {
                            selectClause.Append(",");
                        }
                        selectClause.Append(field);
                    }

                    field = GetInnerMeasureQuery(fields[1], measure.AggregatedType);
                    if (!selectClause.ToString().Contains(field))
                    {
                        if (selectClause.Length > 0)
                        {
                            selectClause.Append(",");
                        }
                        selectClause.Append(field);
                    }
                    
                    if (analysis.IsTopQuery)
                    {                        
                        if (orderByClause.Length > 0)
                        {
                            orderByClause.Append(",");
                        }
                        orderByClause.Append(fields[2] + DescString);
                    }

                    // One ratio measure is enough to wrap the whole query; Sum measures are then
                    // selected again by alias at the outer level.
                    subQueryMeasure = true;
                }
            }
            
            if (analysis.GroupByFields.Length > 0)
            {
                if (selectClause.Length > 0)
                {
                    selectClause.Append(",");
                }
                // Group-by columns also go into the select list so that an outer level can project
                // them.
                selectClause.Append(analysis.GroupByFields.ToString());
            }

            StringBuilder query = new StringBuilder(string.Format(SelectOneArgument, selectClause));
            query.Append(string.Format(FromString, analysis.TableName));

            StringBuilder timeFilterClause = new StringBuilder();
            // Unlike charts, analyses get the concrete date condition now, joined to any criteria
            // with And.
            LimitWithTimeSlice(analysis, whereClause, timeFilterClause);

            if (whereClause.Length > 0)
            {
                query.Append(string.Format(WhereString, whereClause.ToString()));
            }

            if (analysis.GroupByFields.Length > 0)
            {
                query.Append(string.Format(GroupByString, analysis.GroupByFields));
            }

            string redefinedQuery;

            if (subQueryMeasure)
            {
                redefinedQuery = GetAnalysisQuery(analysis, query.ToString());
            }
            else
            {
                redefinedQuery = query.ToString();
            }

            if (orderByClause.Length > 0)
            {
                // Added after wrapping so the order refers to outer-level names such as the ratio
                // alias fields[2].
                redefinedQuery += string.Format(OrderByString, orderByClause.ToString());
            }

            if (timeFilterClause.Length > 0)
            {
                redefinedQuery = timeFilterClause.ToString() + redefinedQuery;
            }

            return redefinedQuery;
        }

        /// <summary>
        /// Returns "count(distinct b) as Distinctb" for CountDistinctAverage and "sum(b) as b" for
        /// every other type, so callers pass Average or Percent only to get the sum form.
        /// </summary>
        private string GetInnerMeasureQuery(string field, AggregatedType type)
        {
            string measure = "";
            if (type == AggregatedType.CountDistinctAverage)
            {
                measure = string.Format(DailyAverageString, field, string.Format(DistinctFieldName, field));
            }
            else
            {
                measure = string.Format(AnalysisSumString, field);
            }
            return measure;
        }
       
        /// <summary>
        /// Builds the outer select over the analysis subquery: Sum measures by alias, ratio
        /// measures through the subclass CASE strings, then the group-by columns. Everything is
        /// read from sq without any further grouping.
        /// </summary>
        private string GetAnalysisQuery(Analysis analysis, string subQuery)
        {
            StringBuilder query = new StringBuilder();

            string[] fields;
            string field;
            foreach (Measure measure in analysis.Measures)
            {
                fields = GetParsedFields(measure.AggregatedFieldName);
                if (measure.AggregatedType == AggregatedType.Sum)
                {
                    field = string.Format(AnalysisSumString, measure.AggregatedFieldName, measure.FieldName);
                    // The inner select always carries this exact text for a Sum measure, so the
                    // outer level reads the alias and does not aggregate again.
                    if (subQuery.Contains(field))
                    {
                        field = measure.AggregatedFieldName;
                    }

                    if (query.Length > 0)
                    {
                        query.Append(",");
                    }
                    query.Append(field);
                }
                else if (measure.AggregatedType == AggregatedType.Average)
                {
                    if (query.Length > 0)
                    {
                        query.Append(",");
                    }
                    query.Append(string.Format(CaseAverageString, fields[0], fields[1], fields[2]));
                }
                else if (measure.AggregatedType == AggregatedType.CountDistinctAverage)
                {
                    if (query.Length > 0)
                    {
                        query.Append(",");
                    }
                    query.Append(string.Format(CaseAverageString, fields[0], string.Format(DistinctFieldName, fields[1]), fields[2]));
                }
                else if (measure.AggregatedType == AggregatedType.Percent)
                {
                    if (query.Length > 0)
                    {
                        query.Append(",");
                    }
                    query.Append(string.Format(CasePercentString, fields[0],fields[1], fields[2]));
                }
            }

            if (analysis.GroupByFields.Length > 0)
            {
                if (query.Length > 0)
                {
                    query.Append(",");
                }
                query.Append(analysis.GroupByFields.ToString());
            }

            StringBuilder redefinedQuery = new StringBuilder(string.Format(SelectOneArgument, query));
            redefinedQuery.Append(string.Format(FromSubQueryString, subQuery));

            return redefinedQuery.ToString();
        }


        /// <summary>
        /// Adds the placeholder "TimeSliceField = SliceName" instead of real dates, so
        /// ReplaceAliasedFilter can substitute the current range each time the stored query runs.
        /// Nothing is added if there is no time period or no time-slice dimension field.
        /// </summary>
        private void LimitWithTimeSlice(Chart chart, StringBuilder query)
        {
            if (chart.TimePeriod != null && chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension != null
                && !string.IsNullOrEmpty(chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension.FieldName))
            {
                string fieldAlias = chart.FirstGrouping.DashboardViewDefinition.TimeSliceDimension.FieldName;
                TimeSlice timeSlice = chart.TimePeriod.EnumTimeSlice;
                StringBuilder timeFilter = new StringBuilder(string.Empty);
                timeFilter.Append(GetTimeFilterAlias(fieldAlias, timeSlice));

                if (timeFilter.Length > 0)
                {
                    // Uses the same test GetChartQuery applied to criteria and filters, so the
                    // query gets exactly one where keyword.
                    if (string.IsNullOrEmpty(chart.Measure.SQLCriteria) && chart.IsFilterEmpty())
                    {
                        query.Append(string.Format(WhereString, timeFilter));
                    }
                    else
                    {
                        query.Append(AndString);
                        query.Append(timeFilter);
                    }
                }
            }
        }

        private void LimitWithTimeSlice(Analysis analysis, StringBuilder whereClause, StringBuilder query)
        {
            // A null TimePeriod leaves the where clause untouched.
            if (analysis.TimePeriod != null)
            {
                string field = analysis.TimeDimension;
                if (string.IsNullOrEmpty(field))
                {
                    //if no time dimension was selected, then we should retrieve all records despite time
                    return;
                }

                TimeSlice timeSlice = analysis.TimePeriod.EnumTimeSlice;
                StringBuilder timeFilter = new StringBuilder(string.Empty);
                timeFilter.Append(GetTimeFilter(query, field, timeSlice));

                if (timeFilter.Length > 0)
                {
                    if (string.IsNullOrEmpty(whereClause.ToString()))
                    {
                        whereClause.Append(timeFilter);
                    }
                    else
                    {
                        whereClause.Append(AndString);
                        whereClause.Append(timeFilter);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the concrete SQL condition for a slice from the subclass templates and the
        /// current UTC date. ReplaceAliasedFilter holds an identical switch, so a change to any
        /// slice has to be made in both places.
        /// </summary>
        private string GetTimeFilter(StringBuilder query, string fieldName, TimeSlice timeSlice)
        {
            StringBuilder timeFilter = new StringBuilder(string.Empty);
            // Date parts come from UTC, so near midnight Today and Yesterday can differ from the
            // local calendar day.
            DateTime dateTimeNow = DateTime.Now.ToUniversalTime();
            int year = dateTimeNow.Year;
            int month = dateTimeNow.Month;
            int day = dateTimeNow.Day;

            switch (timeSlice)
            {
                case TimeSlice.ThisYear:
                // Slices that are not listed fall through to the current year.
                default:
                    timeFilter = new StringBuilder(string.Format(ExactYearFilter, fieldName, year));
                    break;
                case TimeSlice.LastYear:
                    timeFilter = new StringBuilder(string.Format(ExactYearFilter, fieldName, year - 1));
                    break;
                case TimeSlice.PastYear:
                    timeFilter = new StringBuilder(string.Format(PastYearFilter, fieldName));
                    break;
                case TimeSlice.ThisQuarter:
                    timeFilter = new StringBuilder(string.Format(ThisQuarterFilter, fieldName, year));
                    break;
                case TimeSlice.LastQuarter:
                    timeFilter = new StringBuilder(string.Format(LastQuarterFilter, fieldName));
                    break;
                case TimeSlice.PastQuarter:
                    timeFilter = new StringBuilder(string.Format(PastQuarterFilter, fieldName));
                    break;
                case TimeSlice.ThisMonth:
                    timeFilter = new StringBuilder(string.Format(ExactMonthFilter, fieldName, month, year));
                    break;
                case TimeSlice.LastMonth:
                    // Example: in January of year Y the filter targets month 12 of Y-1; in May it
                    // targets month 4 of Y.
                    int targetMonth = month - 1;
                    int targetYear = year;
                    if (month == January)
                    {
                        targetMonth = December;
                        targetYear = year - 1;
                    }
                    timeFilter = new StringBuilder(string.Format(ExactMonthFilter, fieldName, targetMonth, targetYear));
                    break;
                case TimeSlice.PastMonth:                    
                    timeFilter = new StringBuilder(string.Format(PastMonthFilter, fieldName));
                    break;
                case TimeSlice.ThisWeek:
                    timeFilter = new StringBuilder(string.Format(ThisWeekFilter, fieldName));
                    // The week is limited to the current calendar month, so days of this week that
                    // fall in the previous month are excluded.
                    string inMonthFilter = string.Format(ExactMonthFilter, fieldName, month, year);
                    timeFilter.Append(AndString);
                    timeFilter.Append(inMonthFilter);
                    break;
                case TimeSlice.LastWeek:
                    timeFilter = new StringBuilder(string.Format(LastWeekFilter, fieldName));
                    break;
                case TimeSlice.PastWeek:
                    timeFilter = new StringBuilder(string.Format(PastWeekFilter, fieldName));
                    break;
                case TimeSlice.Today:
                    timeFilter = new StringBuilder(string.Format(ExactDayFilter, fieldName, year, month, day));
                    break;
                case TimeSlice.Yesterday:
                    // Subtracting a day lets DateTime handle the rollover, e.g. March 1 gives the
                    // last day of February.
                    DateTime date = dateTimeNow.Subtract(OneDay);
                    timeFilter = new StringBuilder(string.Format(ExactDayFilter, fieldName, date.Year, date.Month, date.Day));
                    break;
                case TimeSlice.SinceYesterday:
                    timeFilter = new StringBuilder(string.Format(SinceYesterdayFilter, fieldName));
                    break;
            }

            return timeFilter.ToString();           
        }

        /// <summary>
        /// The enum value prints by name, e.g. "CreatedDate = LastWeek"; this exact text is what
        /// ReplaceAliasedFilter searches for.
        /// </summary>
        private string GetTimeFilterAlias(string fieldName, TimeSlice timeSlice)
        {
            return
                string.Format("{0} = {1}", fieldName, timeSlice);
        }

        /// <summary>
        /// In order to leverage the caching and saved query, the time filter is replaced with current value
        /// </summary>
        /// <param name="query"></param>
        /// <param name="fieldName"></param>
        /// <param name="timeSlice"></param>
        /// <returns></returns>
        public virtual string ReplaceAliasedFilter(string query, string fieldName, TimeSlice timeSlice)
        {
            StringBuilder timeFilter = new StringBuilder(string.Empty);
            DateTime dateTimeNow = DateTime.Now.ToUniversalTime();
            int year = dateTimeNow.Year;
            int month = dateTimeNow.Month;
            int day = dateTimeNow.Day;

            StringBuilder redefinedQuery = new StringBuilder(query);

            // If the placeholder for the given slice is absent, each TimeSlice name is tried in
            // declaration order and the first one found in the query wins. If none matches, the
            // given slice is kept and the final replace leaves the query unchanged.
            if (query.IndexOf(GetTimeFilterAlias(fieldName, timeSlice), StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                string[] timeSliceArray = Enum.GetNames(typeof(TimeSlice));
                foreach (string timeSliceString in timeSliceArray)
                {
                    TimeSlice candidate = (TimeSlice)Enum.Parse(typeof(TimeSlice), timeSliceString, true);
                    int queryIndex = query.IndexOf(GetTimeFilterAlias(fieldName, candidate), StringComparison.CurrentCultureIgnoreCase);

                    if (queryIndex > -1)
                    {
                        timeSlice = candidate;
                        break;
                    }
                }
            }


            // Same mapping as GetTimeFilter, evaluated at call time so a cached query gets the
            // range for the current date.
            switch (timeSlice)
            {
                case TimeSlice.ThisYear:
                default:
                    timeFilter = new StringBuilder(string.Format(ExactYearFilter, fieldName, year));
                    break;
                case TimeSlice.LastYear:
                    timeFilter = new StringBuilder(string.Format(ExactYearFilter, fieldName, year - 1));
                    break;
                case TimeSlice.PastYear:
                    timeFilter = new StringBuilder(string.Format(PastYearFilter, fieldName));
                    break;
                case TimeSlice.ThisQuarter:
                    timeFilter = new StringBuilder(string.Format(ThisQuarterFilter, fieldName, year));
                    break;
                case TimeSlice.LastQuarter:
                    timeFilter = new StringBuilder(string.Format(LastQuarterFilter, fieldName));
                    break;
                case TimeSlice.PastQuarter:
                    timeFilter = new StringBuilder(string.Format(PastQuarterFilter, fieldName));
                    break;
                case TimeSlice.ThisMonth:
                    timeFilter = new StringBuilder(string.Format(ExactMonthFilter, fieldName, month, year));
                    break;
                case TimeSlice.LastMonth:
                    int targetMonth = month - 1;
                    int targetYear = year;
                    if (month == January)
                    {
                        targetMonth = December;
                        targetYear = year - 1;
                    }
                    timeFilter = new StringBuilder(string.Format(ExactMonthFilter, fieldName, targetMonth, targetYear));
                    break;
                case TimeSlice.PastMonth:
                    timeFilter = new StringBuilder(string.Format(PastMonthFilter, fieldName));
                    break;
                case TimeSlice.ThisWeek:
                    timeFilter = new StringBuilder(string.Format(ThisWeekFilter, fieldName));
                    string inMonthFilter = string.Format(ExactMonthFilter, fieldName, month, year);
                    timeFilter.Append(AndString);
                    timeFilter.Append(inMonthFilter);
                    break;
                case TimeSlice.LastWeek:
                    timeFilter = new StringBuilder(string.Format(LastWeekFilter, fieldName));
                    break;
                case TimeSlice.PastWeek:
                    timeFilter = new StringBuilder(string.Format(PastWeekFilter, fieldName));
                    break;
                case TimeSlice.Today:
                    timeFilter = new StringBuilder(string.Format(ExactDayFilter, fieldName, year, month, day));
                    break;
                case TimeSlice.Yesterday:
                    DateTime date = dateTimeNow.Subtract(OneDay);
                    timeFilter = new StringBuilder(string.Format(ExactDayFilter, fieldName, date.Year, date.Month, date.Day));
                    break;
                case TimeSlice.SinceYesterday:
                    timeFilter = new StringBuilder(string.Format(SinceYesterdayFilter, fieldName));
                    break;
            }

            string replacedQuery = redefinedQuery.ToString();
            string oldString = GetTimeFilterAlias(fieldName, timeSlice);

            // Replaces every occurrence of the placeholder, matching regardless of letter case.
            replacedQuery = ReplaceCaseInsensitive(replacedQuery, oldString, timeFilter.ToString());

            return replacedQuery;
        }

        /// <summary>
        /// Finds matches in a lower-cased copy, then edits the copy and the original at the same
        /// index by the same lengths. This keeps indexes found in the copy valid for the original,
        /// whose casing outside the matches is preserved.
        /// </summary>
        private string ReplaceCaseInsensitive(string inStr, string oldStr, string newStr)
        {
            string search = inStr.ToLower();
            string oldValue = oldStr.ToLower();
            string result = inStr;

            int index = 0;

            while ((index = search.IndexOf(oldValue, index)) != -1)
            {
                search = search.Remove(index, oldStr.Length);
                search = search.Insert(index, newStr);

                result = result.Remove(index, oldStr.Length);
                result = result.Insert(index, newStr);

            }

            return result;
        }

        /// <summary>
        /// Lists every distinct value of the dimension's column from its view definition's table.
        /// </summary>
        public virtual string GetDimensionValuesQuery(Dimension dimension)
        {
            return string.Format(DimensionValueString, dimension.FieldName, dimension.DashboardViewDefinition.TableName);
        }
        
        #endregion

        /// <summary>
        /// Returns the aggregate part of a chart's select list: a single expression for
        /// CountDistinct and Sum, two comma-separated self-aliased columns for the ratio types, and
        /// an empty string for any other type.
        /// </summary>
        private string GetMeasureQuery(Chart chart)
        {
            switch (chart.Measure.AggregatedType)
            {
                case AggregatedType.CountDistinct:
                    return string.Format(CountDistinctString, chart.Measure.AggregatedFieldName);
                case AggregatedType.Sum:
                    return string.Format(SumString, chart.Measure.AggregatedFieldName);
				case AggregatedType.Average:
                case AggregatedType.Percent:
					StringBuilder query = new StringBuilder();
					char[] delimiter = new char[] { ';' };
					string[] fields = chart.Measure.AggregatedFieldName.Split(delimiter);
					// Percent is passed only to obtain the sum form; for "a;b;r" the result is
					// "sum(a) as a,sum(b) as b", and the ratio itself is computed in the outer
					// query.
					string field = GetInnerMeasureQuery(fields[0], AggregatedType.Percent);
					query.Append(field);
					if (query.Length > 0)
					{
						query.Append(",");
					}
					field = GetInnerMeasureQuery(fields[1], AggregatedType.Percent);
					query.Append(field);
					return query.ToString();
				case AggregatedType.CountDistinctAverage:
					StringBuilder innerQuery = new StringBuilder();
					char[] innerDelimiter = new char[] { ';' };
					string[] innerFields = chart.Measure.AggregatedFieldName.Split(innerDelimiter);
					string innerField = GetInnerMeasureQuery(innerFields[0], AggregatedType.Average);
					innerQuery.Append(innerField);
					if (innerQuery.Length > 0)
					{
						innerQuery.Append(",");
					}
					// Example: "a;b;r" yields "sum(a) as a,count(distinct b) as Distinctb".
					innerField = GetInnerMeasureQuery(innerFields[1], AggregatedType.CountDistinctAverage);
					innerQuery.Append(innerField);
					return innerQuery.ToString();
                default:
                    return string.Empty;
            }
        }
    }
}
