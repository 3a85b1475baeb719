using System.Collections;
using System.Collections.Generic;

namespace BrariVan.Core.BOM.Dashboard
{
    public enum TimeSlice
    {
        ThisYear,
        LastYear,
        PastYear,
        ThisQuarter,
        LastQuarter,
        PastQuarter,
        ThisMonth,
        LastMonth,
        PastMonth,
        ThisWeek,
        LastWeek,
        PastWeek,
        Today,
        Yesterday,
        SinceYesterday,
        Custom
    }

    /// <summary>
    /// How a measure aggregates. Every type after CountDistinct is a ratio of two fields.
    /// </summary>
    public enum AggregatedType
    {
        Sum,
        CountDistinct,
        Average,
        Percent,
        CountDistinctAverage
    }

    /// <summary>
    /// A measure of a chart or analysis.
    /// </summary>
    public class Measure
    {
        public AggregatedType AggregatedType { get; set; }

        /// <summary>
        /// The aggregated field; for a ratio "numerator;denominator;alias".
        /// </summary>
        public string AggregatedFieldName { get; set; }

        /// <summary>
        /// The name of the measure's column in the results.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// A condition that the measured rows meet.
        /// </summary>
        public string SQLCriteria { get; set; }
    }

    /// <summary>
    /// A field of a dashboard view that charts group by.
    /// </summary>
    public interface Dimension
    {
        string FieldName { get; }

        DashboardViewDefinition DashboardViewDefinition { get; }

        IList Values { get; }
    }

    public class BaseDimension : Dimension
    {
        public BaseDimension()
        {
            Values = new ArrayList();
        }

        public string FieldName { get; set; }

        public DashboardViewDefinition DashboardViewDefinition { get; set; }

        /// <summary>
        /// The distinct values of the field, once loaded.
        /// </summary>
        public IList Values { get; private set; }
    }

    /// <summary>
    /// A date dimension.
    /// </summary>
    public class TimeInterval : BaseDimension
    {
    }

    /// <summary>
    /// A dashboard view: the table of one module that charts read, and its time-slice dimension.
    /// </summary>
    public class DashboardViewDefinition
    {
        public string DashboardViewName { get; set; }

        public string ModuleName { get; set; }

        public string TableName { get; set; }

        public Dimension TimeSliceDimension { get; set; }
    }

    public class DashboardViewDefinitionCollection : List<DashboardViewDefinition>
    {
    }
}
