/*
 * Holds the settings of one graph as plain settable properties: its chart type, and for the
 * aggregated value, the categories and the series, a property name each paired with an array of
 * indexers.
 */
using System;

namespace Allevik.Client.Reports
{
    public class BindableGraphConfiguration : IBindableGraphConfiguration, IWrapped<BindableGraphConfiguration>
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ChartType { get; set; }
        public string AggregationChoicePropertyName { get; set; }
        public object[] AggregationChoiceIndexers { get; set; }
        public string CategoryDelineationPropertyName { get; set; }
        public object[] CategoryDelineationIndexers { get; set; }
        public string SeriesDelineationPropertyName { get; set; }
        public object[] SeriesDelineationIndexers { get; set; }
        public bool MultipleSeries { get; set; }
        public bool StackSeries { get; set; }
        /// <summary>
        /// Returns the instance itself, so the configuration serves as its own wrap target.
        /// </summary>
        public BindableGraphConfiguration WrapTarget => this;
    }
}
