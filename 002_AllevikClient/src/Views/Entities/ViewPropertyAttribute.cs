using System;
using System.Reflection;
using Allevik.Client.Localization;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// Marks a view entity property as a filterable column and carries its column and report
    /// defaults, in the positional order the view interfaces use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ViewPropertyAttribute : Attribute
    {
        public ViewPropertyAttribute(FilterIdType filterIdType, FilterOperation allowedFilterOperations, bool isSearchable, bool defaultColumnIsVisible, int defaultColumnIndex, int defaultColumnWidth, bool quickEntry, bool quickEntryFromFilters, string format, bool reportAggregable, int reportAggregablePriority, bool reportDelineable, int reportDelineablePriority = 0, bool isColumn = true, double roundingUnit = 0, RoundingMode roundingMode = RoundingMode.MidpointAwayFromZero)
        {
            FilterIdType = filterIdType;
            AllowedFilterOperations = allowedFilterOperations;
            IsSearchable = isSearchable;
            DefaultColumnIsVisible = defaultColumnIsVisible;
            DefaultColumnIndex = defaultColumnIndex;
            DefaultColumnWidth = defaultColumnWidth;
            QuickEntry = quickEntry;
            QuickEntryFromFilters = quickEntryFromFilters;
            Format = format;
            ReportAggregable = reportAggregable;
            ReportAggregablePriority = reportAggregablePriority;
            ReportDelineable = reportDelineable;
            ReportDelineablePriority = reportDelineablePriority;
            IsColumn = isColumn;
            RoundingUnit = roundingUnit;
            RoundingMode = roundingMode;
        }

        public FilterIdType FilterIdType { get; }
        /// <summary>
        /// None means the defaults of the property type.
        /// </summary>
        public FilterOperation AllowedFilterOperations { get; }
        public bool IsSearchable { get; }
        public bool DefaultColumnIsVisible { get; }
        /// <summary>
        /// Position among the columns shown by default; -1 for the others.
        /// </summary>
        public int DefaultColumnIndex { get; }
        public int DefaultColumnWidth { get; }
        public bool QuickEntry { get; }
        public bool QuickEntryFromFilters { get; }
        public string Format { get; }
        public bool ReportAggregable { get; }
        public int ReportAggregablePriority { get; }
        public bool ReportDelineable { get; }
        public int ReportDelineablePriority { get; }
        public bool IsColumn { get; }
        public double RoundingUnit { get; }
        public RoundingMode RoundingMode { get; }

        /// <summary>
        /// The text named ViewProperty + declaring interface + property, or null when there is none.
        /// </summary>
        public static string GetLocalizedName(PropertyInfo property) => Text.ResourceManager.GetString("ViewProperty" + property.DeclaringType.Name + property.Name, Text.Culture);
    }
}
