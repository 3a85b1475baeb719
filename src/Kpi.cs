using System.Collections.Generic;

using BrariVan.Core.BOM.Dashboard;
using BrariVan.Utility.Filter;

namespace BrariVan.Business.Dashboard
{
    /// <summary>
    /// What a dashboard chart or analysis reads: a table, a filter and a time period.
    /// </summary>
    public class Kpi
    {
        public string TableName { get; set; }

        public Filter Filter { get; set; }

        /// <summary>
        /// Whether the results are ordered by the measure, highest first.
        /// </summary>
        public bool IsTopQuery { get; set; }

        public Dashboard.TimeSlice TimePeriod { get; set; }

        /// <summary>
        /// True when there is no filter or it has no condition.
        /// </summary>
        public bool IsFilterEmpty()
        {
            return Filter == null || Filter.Count == 0;
        }
    }

    /// <summary>
    /// A chart: one measure grouped by one or two dimensions.
    /// </summary>
    public class Chart : Kpi
    {
        public Dimension FirstGrouping { get; set; }

        public Dimension SecondGrouping { get; set; }

        public Measure Measure { get; set; }

        /// <summary>
        /// The query of the last data set, with the time filter as its alias.
        /// </summary>
        public string ActiveQuery { get; set; }

        public bool DisplayingTwoGroups()
        {
            return SecondGrouping != null;
        }
    }

    /// <summary>
    /// An analysis: several measures grouped by a list of fields.
    /// </summary>
    public class Analysis : Kpi
    {
        public Analysis()
        {
            Measures = new List<Measure>();
            GroupByFields = string.Empty;
        }

        public List<Measure> Measures { get; private set; }

        /// <summary>
        /// The fields to group by, as a comma list.
        /// </summary>
        public string GroupByFields { get; set; }

        /// <summary>
        /// The date field that the time period limits; none takes every record.
        /// </summary>
        public string TimeDimension { get; set; }
    }
}
