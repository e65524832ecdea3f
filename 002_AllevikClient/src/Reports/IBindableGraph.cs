/*
 * Declares the contracts for graph reports over a view of entities. A saved configuration names a
 * chart type and the property names, with indexers, used for aggregation, categories and series.
 * Data points and series carry a double value alongside a typed value. Two graph shapes are built
 * on IBindableReportBase. The full graph exposes series and headers as live enumerables whose data
 * points sit in observable collections. The light graph exposes plain read-only lists and adds an
 * asynchronous render step with progress and status. Both manage named configurations and export
 * to CSV, HTML, RTF and TSV text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Reports
{
    public interface IBindableGraphConfiguration : IWrapped<BindableGraphConfiguration>
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string ChartType { get; set; }
        string AggregationChoicePropertyName { get; set; }
        /// <summary>
        /// Each delineation is given as a property name plus an object array of indexers, the same
        /// shape as the Indexers array a view column carries.
        /// </summary>
        object[] AggregationChoiceIndexers { get; set; }
        string CategoryDelineationPropertyName { get; set; }
        object[] CategoryDelineationIndexers { get; set; }
        string SeriesDelineationPropertyName { get; set; }
        object[] SeriesDelineationIndexers { get; set; }
        bool MultipleSeries { get; set; }
        bool StackSeries { get; set; }
    }

    /// <summary>
    /// TEntity must be a class implementing IViewEntityBase, the same constraint
    /// IView&lt;TEntity&gt; uses, so series and points share the entity type of the view they
    /// report on.
    /// </summary>
    public interface IBindableGraphDataPoint<TEntity> :
                         IWrapped<BindableGraphDataPoint<TEntity>>,
                         IDisposable,
                         INotifyPropertyChanged
        where TEntity : class, IViewEntityBase
    {
        string Name { get; }
        object TypedValue { get; }
        /// <summary>
        /// Value is always a double, whereas TypedValue is typed object and can hold the value in
        /// another type.
        /// </summary>
        double Value { get; }
    }

    public interface IBindableGraphSeries<TEntity> :
                         IWrapped<BindableGraphSeries<TEntity>>,
                         IDisposable,
                         INotifyPropertyChanged
        where TEntity : class, IViewEntityBase
    {
        ReadOnlyObservableCollection<IBindableGraphDataPoint<TEntity>> DataPoints { get; }
        string Name { get; }
        double TotalValue { get; }
        object TypedTotalValue { get; }
    }

    public interface IBindableGraph<TEntity> :
                         IWrapped<BindableGraph<TEntity>>,
                         IBindableReportBase<TEntity>
        where TEntity : class, IViewEntityBase
    {
        void AddConfiguration(string name, string chartType, bool stackSeries);
        void DeleteConfiguration(string name);

        /// <summary>
        /// GenerateAllFormats returns a string-to-string dictionary beside the four single-format
        /// generators.
        /// </summary>
        Dictionary<string, string> GenerateAllFormats();
        string GenerateCsv();
        string GenerateHtml();
        string GenerateRtf();
        string GenerateTsv();

        /// <summary>
        /// Both parameters default to null, so a caller may pass only the chart type, only the
        /// stack flag, or neither.
        /// </summary>
        void RefreshViewConfiguration(
            string chartType = null,
            bool? stackSeries = null
        );

        void SwapDelineations();

        IBindableReferenceEntity AggregationChoice { get; set; }
        LiveEnumerable<IBindableReferenceEntity> AggregationChoices { get; }
        Type AggregationType { get; }
        IBindableReferenceEntity CategoryDelineationChoice { get; set; }
        LiveEnumerable<string> CategoryHeaders { get; }
        IBindableGraphConfiguration Configuration { get; set; }

        LiveEnumerable<IBindableGraphConfiguration>
        Configurations
        { get; }

        bool DelineateSeries { get; set; }
        LiveEnumerable<IBindableReferenceEntity> DelineationChoices { get; }
        LiveEnumerable<IBindableGraphSeries<TEntity>> Series { get; }
        IBindableReferenceEntity SeriesDelineationChoice { get; set; }
        /// <summary>
        /// SeriesWithTotal and TotalSeries are separate from Series, so the total can be read
        /// together with the other series or on its own.
        /// </summary>
        LiveEnumerable<IBindableGraphSeries<TEntity>> SeriesWithTotal { get; }
        string Title { get; }
        IBindableGraphSeries<TEntity> TotalSeries { get; }
    }

    /// <summary>
    /// IBindableReportBase is the shared root of both graph shapes: it is disposable, raises change
    /// notifications and is tied to one IView&lt;TEntity&gt;.
    /// </summary>
    public interface IBindableReportBase<TEntity> :
                         IDisposable,
                         INotifyPropertyChanged
        where TEntity : class, IViewEntityBase
    {
        IView<TEntity> View { get; }
    }

    /// <summary>
    /// The light point and series contracts are neither disposable nor sources of change
    /// notifications, unlike their full counterparts above.
    /// </summary>
    public interface ILightBindableGraphDataPoint : IWrapped<LightBindableGraphDataPoint>
    {
        string Name { get; }
        object TypedValue { get; }
        double Value { get; }
    }

    public interface ILightBindableGraphSeries : IWrapped<LightBindableGraphSeries>
    {
        IReadOnlyList<ILightBindableGraphDataPoint> DataPoints { get; }
        string Name { get; }
        double TotalValue { get; }
        object TypedTotalValue { get; }
    }

    public interface ILightBindableGraph<TEntity> :
                         IWrapped<LightBindableGraph<TEntity>>,
                         IBindableReportBase<TEntity>
        where TEntity : class, IViewEntityBase
    {
        void AddConfiguration(string name, string chartType, bool stackSeries);
        void DeleteConfiguration(string name);

        Dictionary<string, string> GenerateAllFormats();
        string GenerateCsv();
        string GenerateHtml();
        string GenerateRtf();
        string GenerateTsv();

        void RefreshViewConfiguration(
            string chartType = null,
            bool? stackSeries = null
        );

        /// <summary>
        /// RenderAsync is the light graph's only asynchronous member; its Progress is nullable and
        /// sits beside a Status text.
        /// </summary>
        Task RenderAsync();

        void SwapDelineations();

        IBindableReferenceEntity AggregationChoice { get; set; }
        LiveEnumerable<IBindableReferenceEntity> AggregationChoices { get; }
        IBindableReferenceEntity CategoryDelineationChoice { get; set; }
        /// <summary>
        /// Here CategoryHeaders is a plain IEnumerable of strings, where the full graph uses a
        /// LiveEnumerable.
        /// </summary>
        IEnumerable<string> CategoryHeaders { get; }
        IBindableGraphConfiguration Configuration { get; set; }

        LiveEnumerable<IBindableGraphConfiguration>
        Configurations
        { get; }

        bool DelineateSeries { get; set; }
        LiveEnumerable<IBindableReferenceEntity> DelineationChoices { get; }
        double? Progress { get; }
        IReadOnlyList<ILightBindableGraphSeries> Series { get; }
        IBindableReferenceEntity SeriesDelineationChoice { get; set; }
        IReadOnlyList<ILightBindableGraphSeries> SeriesWithTotal { get; }
        string Status { get; }
        string Title { get; }
        ILightBindableGraphSeries TotalSeries { get; }
    }
}
