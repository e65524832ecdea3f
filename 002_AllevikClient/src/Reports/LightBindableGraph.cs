/*
 * Builds an aggregated graph over a view's entities. Each entity's value in a chosen numeric or
 * TimeSpan column is summed per category value and, optionally, per series value, which gives one
 * series per series value plus a Total series. The constructor builds the available aggregation
 * and delineation columns as live projections of the view's columns, picks defaults by priority,
 * and restores the view's last saved configuration; changing any choice through its setter
 * discards earlier results. RenderAsync computes the results on the thread pool and publishes them
 * through notifying properties, and the Generate methods then export the same numbers as a table
 * in several text formats. Named configurations live in a per-entity-type collection on the client
 * proxy, and the view's last configuration is rewritten after each render.
 */
using Nito.AsyncEx;
using Allevik.Client.Localization;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using Type = System.Type;

namespace Allevik.Client.Reports
{
    /// <summary>
    /// Graph model over views of TEntity. TEntity must be one of the five view entity interfaces
    /// handled in GetConfigurations, or construction throws NotSupportedException.
    /// </summary>
    public class LightBindableGraph<TEntity> : BindableReportBase<TEntity>, ILightBindableGraph<TEntity> where TEntity : class, IViewEntityBase
    {
        #region Constructor and Destructor

        /// <summary>
        /// Requires the view to expose at least one aggregable and one delineable column, because
        /// the defaults are taken with First(), which throws InvalidOperationException on an empty
        /// sequence. Results start cleared, and a saved configuration only adjusts the choices; it
        /// does not render.
        /// </summary>
        public LightBindableGraph(IView<TEntity> view)
            : base(view)
        {
            #region Setup Configuration Lists

            // The backing field is set directly so the Configuration setter's apply-and-clear
            // logic does not run; the same configuration is applied once at the end, after the
            // choice lists exist.
            _Configuration = view.LastBindableGraphConfiguration;
            // Configurations for this entity type, kept live and ordered by name.
            _Configurations = GetConfigurations().LiveOrderBy(c => c.Name);

            #endregion

            #region Setup Delineation/Aggregation Choices

            // The proxy wraps every column and choice entity created below.
            ClientProxy clientProxy = this.View.WrapTarget.ClientProxy;

            #region Extract Columns from View

            // Both column lists are built while holding the view's column lock, so they come from
            // one state of ViewColumns. Besides view columns flagged ReportAggregable, the
            // aggregation list gets properties of TEntity whose ViewPropertyAttribute marks them
            // as not a column but ReportAggregable. Each is wrapped in a new ViewColumn whose
            // header is the localized name or the property name, with an empty indexer array. A
            // property without the attribute is excluded, because the test treats a missing
            // attribute as IsColumn true.
            lock (this.View.ViewColumnsLock)
            {
                // Get all aggregation columns with the explicit ReportAggregable flag.
                AggregationColumns = LiveLinqExtensions.LiveConcat<IViewColumn>(
                    View.ViewColumns.LiveWhere(c => c.WrapTarget.ReportAggregable),
                    typeof(TEntity)
                        .GetDeepRuntimeProperties()
                        .Select(p => new { Property = p, Attribute = p.GetCustomAttribute<ViewPropertyAttribute>() })
                        .Where(o => !(o.Attribute?.IsColumn ?? true) && (o.Attribute?.ReportAggregable ?? false))
                        .Select(o => clientProxy.WrapViewColumn(new ViewColumn()
                        {
                            Header = ViewPropertyAttribute.GetLocalizedName(o.Property) ?? o.Property.Name,
                            Property = o.Property,
                            Indexers = new object[0]
                        }))
                        .ToList());

                // Get all delineation columns with the explicit ReportDelineable flag.
                DelineationColumns =
                    View.ViewColumns.LiveWhere(c => c.WrapTarget.ReportDelineable);
            }

            // Each column becomes a reference entity named by its header. Listing Header as a
            // selector property lets the updater keep the entity's Name equal to the column's
            // current Header.
            AggregationChoicesUnsorted = AggregationColumns
                .LiveSelect(
                    c => clientProxy.WrapBindableReferenceEntity(new BindableReferenceEntity(c.Header, c)),
                    selectorProperties: new[] { nameof(IViewColumn.Header) },
                    updater: (c, p, b) => b.WrapTarget.Name = c.Header
                    );
            // Sorted by display name, which is the order the choices are offered in.
            _AggregationChoices = AggregationChoicesUnsorted.LiveOrderBy(clientProxy.Owner, bre => bre.Name);
            // Default aggregation is the choice whose column has the highest
            // ReportAggregablePriority, with ties broken by name. Example: priorities 2, 5 and 5
            // on columns named Cost, Hours and Amount pick Amount.
            _AggregationChoice = _AggregationChoices.OrderByDescending(ac => ((IViewColumn)ac.WrapTarget.Reference).WrapTarget.ReportAggregablePriority).ThenBy(ac => ac.Name).First();

            // Same header-tracking projection as for aggregation, applied to the delineable
            // columns.
            DelineationChoicesFromColumns = DelineationColumns.LiveSelect(
                c => clientProxy.WrapBindableReferenceEntity(new BindableReferenceEntity(c.Header, c)),
                selectorProperties: new[] { nameof(IViewColumn.Header) },
                updater: (c, p, b) => b.WrapTarget.Name = c.Header
                );

            // Only DelineationChoicesUnsorted keeps the projection afterwards;
            // DelineationChoicesFromColumns is left null once construction ends.
            DelineationChoicesUnsorted = DelineationChoicesFromColumns;
            DelineationChoicesFromColumns = null;
            _DelineationChoices = DelineationChoicesUnsorted.LiveOrderBy(clientProxy.Owner, bre => bre.Name);

            // Series and category defaults use identical ordering, so both start on the same
            // column until one is changed, a configuration is applied, or SwapDelineations runs.
            _SeriesDelineationChoice = _DelineationChoices.OrderByDescending(dc => ((IViewColumn)dc.WrapTarget.Reference).WrapTarget.ReportDelineablePriority).ThenBy(dc => dc.Name).First();
            _CategoryDelineationChoice = _DelineationChoices.OrderByDescending(dc => ((IViewColumn)dc.WrapTarget.Reference).WrapTarget.ReportDelineablePriority).ThenBy(dc => dc.Name).First();

            #endregion

            #endregion

            // Sets the placeholder title and empty headers so bound views have values before any
            // render. A saved configuration, if present, then restores the matching choices and
            // the MultipleSeries flag.
            ClearResults();
            if (View.LastBindableGraphConfiguration != null)
                SoftApplyConfiguration(View.LastBindableGraphConfiguration);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Unsorted projections from which the sorted _AggregationChoices and _DelineationChoices
        /// are built.
        /// </summary>
        private LiveEnumerable<IBindableReferenceEntity> AggregationChoicesUnsorted;
        private LiveEnumerable<IViewColumn> AggregationColumns;
        private LiveEnumerable<IBindableReferenceEntity> DelineationChoicesFromColumns;
        private LiveEnumerable<IBindableReferenceEntity> DelineationChoicesUnsorted;
        private LiveEnumerable<IViewColumn> DelineationColumns;
        /// <summary>
        /// Current selections. Each is an entry of its sorted choice list, and its Reference is the
        /// IViewColumn read during rendering.
        /// </summary>
        private IBindableReferenceEntity _AggregationChoice;
        private LiveEnumerable<IBindableReferenceEntity> _AggregationChoices;
        private IBindableReferenceEntity _CategoryDelineationChoice;
        /// <summary>
        /// Render results. ClearResults resets them, and RenderAsync assigns them together after a
        /// successful computation.
        /// </summary>
        private IEnumerable<string> _CategoryHeaders;
        private IBindableGraphConfiguration _Configuration;
        private LiveEnumerable<IBindableGraphConfiguration> _Configurations;
        /// <summary>
        /// When false, rendering ignores the series choice and produces only the Total series.
        /// </summary>
        private bool _DelineateSeries;
        private LiveEnumerable<IBindableReferenceEntity> _DelineationChoices;
        /// <summary>
        /// Fraction of the organizing phase completed during a render; null when idle.
        /// </summary>
        private double? _Progress;
        private IReadOnlyList<ILightBindableGraphSeries> _Series;
        private IBindableReferenceEntity _SeriesDelineationChoice;
        private IReadOnlyList<ILightBindableGraphSeries> _SeriesWithTotal;
        /// <summary>
        /// Localized name of the current render phase; null when idle.
        /// </summary>
        private string _Status;
        private string _Title;
        private ILightBindableGraphSeries _TotalSeries;

        /// <summary>
        /// Setting any choice clears prior results. They were computed for the old choice, and
        /// exports would otherwise label them with the new one (for example, the TimeSpan
        /// formatting test reads AggregationChoice).
        /// </summary>
        public IBindableReferenceEntity AggregationChoice
        {
            get { return _AggregationChoice; }
            set
            {
                _AggregationChoice = value;
                OnPropertyChanged(nameof(AggregationChoice));
                ClearResults();
            }
        }
        public LiveEnumerable<IBindableReferenceEntity> AggregationChoices { get { return _AggregationChoices; } }
        /// <summary>
        /// Same clear-on-change rule as AggregationChoice.
        /// </summary>
        public IBindableReferenceEntity CategoryDelineationChoice
        {
            get { return _CategoryDelineationChoice; }
            set
            {
                _CategoryDelineationChoice = value;
                OnPropertyChanged(nameof(CategoryDelineationChoice));
                ClearResults();
            }
        }
        /// <summary>
        /// Labels for the category axis, in the same order as the data points of every series.
        /// ClearResults sets this to an empty sequence, not null.
        /// </summary>
        public IEnumerable<string> CategoryHeaders
        {
            get { return _CategoryHeaders; }
            private set
            {
                _CategoryHeaders = value;
                OnPropertyChanged(nameof(CategoryHeaders));
            }
        }
        /// <summary>
        /// Selecting a configuration copies its stored choices into the current ones wherever they
        /// match an available column, then clears results. The value must not be null, because
        /// SoftApplyConfiguration reads its members directly.
        /// </summary>
        public IBindableGraphConfiguration Configuration
        {
            get { return _Configuration; }
            set
            {
                _Configuration = value;
                SoftApplyConfiguration(_Configuration);
                OnPropertyChanged(nameof(Configuration));
                ClearResults();
            }
        }
        public LiveEnumerable<IBindableGraphConfiguration> Configurations { get { return _Configurations; } }
        /// <summary>
        /// Switching between a single Total series and per-series results changes the shape of the
        /// results, so they are cleared.
        /// </summary>
        public bool DelineateSeries
        {
            get { return _DelineateSeries; }
            set
            {
                _DelineateSeries = value;
                OnPropertyChanged(nameof(DelineateSeries));
                ClearResults();
            }
        }
        public LiveEnumerable<IBindableReferenceEntity> DelineationChoices { get { return _DelineationChoices; } }
        public double? Progress
        {
            get { return _Progress; }
            private set
            {
                _Progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }
        /// <summary>
        /// Per-series results; when not delineating, this holds only the Total series.
        /// </summary>
        public IReadOnlyList<ILightBindableGraphSeries> Series
        {
            get { return _Series; }
            private set
            {
                _Series = value;
                OnPropertyChanged(nameof(Series));
            }
        }
        public IBindableReferenceEntity SeriesDelineationChoice
        {
            get { return _SeriesDelineationChoice; }
            set
            {
                _SeriesDelineationChoice = value;
                OnPropertyChanged(nameof(SeriesDelineationChoice));
                ClearResults();
            }
        }
        /// <summary>
        /// Series followed by the Total series; this is the row source for every export.
        /// </summary>
        public IReadOnlyList<ILightBindableGraphSeries> SeriesWithTotal
        {
            get { return _SeriesWithTotal; }
            private set
            {
                _SeriesWithTotal = value;
                OnPropertyChanged(nameof(SeriesWithTotal));
            }
        }
        public string Status
        {
            get { return _Status; }
            private set
            {
                _Status = value;
                OnPropertyChanged(nameof(Status));
            }
        }
        public string Title
        {
            get { return _Title; }
            private set
            {
                _Title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        /// <summary>
        /// The Total series alone, whose data points are the per-category sums across all series.
        /// </summary>
        public ILightBindableGraphSeries TotalSeries
        {
            get { return _TotalSeries; }
            private set
            {
                _TotalSeries = value;
                OnPropertyChanged(nameof(TotalSeries));
            }
        }
        /// <summary>
        /// Exposes the instance itself, in the same way View.WrapTarget and the other wrapped
        /// objects used here are reached.
        /// </summary>
        public LightBindableGraph<TEntity> WrapTarget { get { return this; } }

        #endregion

        #region Methods

        /// <summary>
        /// Saves the current choices under a name. An existing configuration whose name matches
        /// case-insensitively is overwritten and takes the new spelling, so saving as "sales" over
        /// "Sales" renames it. Otherwise a new configuration with a fresh Guid is added to the
        /// shared collection. The backing field is then set directly, so the choices are not
        /// re-applied and the rendered results stay.
        /// </summary>
        public void AddConfiguration(string name, string chartType, bool stackSeries)
        {
            ClientProxy clientProxy = View.WrapTarget.ClientProxy;

            var configurationCollection = GetConfigurations();
            // Null names compare as empty, so a configuration without a name matches only an empty
            // name.
            var configuration = configurationCollection.FirstOrDefault(c => (c.Name ?? String.Empty).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (configuration == null)
            {
                configuration = clientProxy.WrapBindableGraphConfiguration(new BindableGraphConfiguration() { Id = Guid.NewGuid(), Name = name });
                configurationCollection.Add(configuration);
            }
            else
                configuration.Name = name;

            SetConfigurationProperties(configuration, chartType, stackSeries);

            _Configuration = configuration;
            OnPropertyChanged("Configuration");
        }

        /// <summary>
        /// Resets results to an empty graph, so exports made afterwards contain only the header
        /// row. It runs from the constructor, from every choice setter and at the start of each
        /// render.
        /// </summary>
        protected virtual void ClearResults()
        {
            CategoryHeaders = Enumerable.Empty<string>();
            Series = null;
            SeriesWithTotal = null;
            TotalSeries = null;
            Title = $"Blank Graph of {View.Name}";
        }

        /// <summary>
        /// Removes the first configuration whose name matches case-insensitively and ignores
        /// unknown names. The current Configuration is left as it is, even if it was the one
        /// removed.
        /// </summary>
        public void DeleteConfiguration(string name)
        {
            var configurationCollection = GetConfigurations();
            var configuration = configurationCollection.FirstOrDefault(c => (c.Name ?? String.Empty).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (configuration != null)
                configurationCollection.Remove(configuration);
        }

        /// <summary>
        /// Builds the table once and renders it as both comma- and tab-separated text, keyed by
        /// "Csv" and "Tsv".
        /// </summary>
        public Dictionary<string, string> GenerateAllFormats()
        {
            var table = GetTableForExport();

            return new Dictionary<string, string>()
            {
                { "Csv", Utilities.ConvertToCsv(table) },
                { "Tsv", Utilities.ConvertToTsv(table) }
            };
        }

        /// <summary>
        /// Each Generate method rebuilds the export table from the current results. It reflects the
        /// last render, or only the header row after a clear.
        /// </summary>
        public string GenerateCsv()
        {
            return Utilities.ConvertToCsv(GetTableForExport());
        }

        public string GenerateHtml()
        {
            return Utilities.ConvertToHtml(GetTableForExport(), true);
        }

        public string GenerateRtf()
        {
            return Utilities.ConvertToRtf(GetTableForExport());
        }

        public string GenerateTsv()
        {
            return Utilities.ConvertToTsv(GetTableForExport());
        }

        /// <summary>
        /// Finds the choice whose column matches a stored property name and indexer list. Null
        /// indexers match only a column with no indexers (null or empty); otherwise the column's
        /// indexers must be element-wise equal, so a column with null Indexers never matches. Names
        /// compare case-insensitively, and a null name matches nothing. Returns null when nothing
        /// matches, which callers treat as keeping the current choice.
        /// </summary>
        private IBindableReferenceEntity GetChoice(IEnumerable<IBindableReferenceEntity> fromChoices, string propertyName, object[] indexers)
        {
            return fromChoices.FirstOrDefault((IBindableReferenceEntity choice) => {
                var column = choice.WrapTarget.Reference as IViewColumn;
                if (indexers == null) return column.Property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase) && (column.Indexers?.Length ?? 0) == 0;
                return
                    column.Property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                    && column.Indexers?.SequenceEqual(indexers) == true;
            });
        }

        /// <summary>
        /// Maps TEntity to the configuration collection the client proxy holds for that entity
        /// type. Any other type throws NotSupportedException, which also stops construction.
        /// </summary>
        private SynchronizedObservableCollection<IBindableGraphConfiguration> GetConfigurations()
        {
            ClientProxy clientProxy = View.WrapTarget.ClientProxy.WrapTarget;
            Type entityType = typeof(TEntity);

            if (entityType == typeof(IViewEnumerationValue))
                return clientProxy.EnumerationValueBindableGraphConfigurations;
            else if (entityType == typeof(IViewInterest))
                return clientProxy.InterestBindableGraphConfigurations;
            else if (entityType == typeof(IViewItem))
                return clientProxy.ItemBindableGraphConfigurations;
            else if (entityType == typeof(IViewPeriod))
                return clientProxy.PeriodBindableGraphConfigurations;
            else if (entityType == typeof(IViewPerson))
                return clientProxy.PersonBindableGraphConfigurations;
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Builds rows of cells for export. The header row holds the series column name when
        /// delineating, then each category header, then "Total"; each following row holds a series
        /// name when delineating, its per-category values and its total. Without delineation the
        /// header has no leading cell and the single row is the Total series, so the columns still
        /// line up.
        /// </summary>
        private List<List<object>> GetTableForExport()
        {
            List<List<object>> table = new List<List<object>>();

            // TimeSpan aggregates are written through ToHourSpan with a null culture and ":"
            // separator instead of as raw values. This needs AggregationChoice to be set.
            bool useHourStrings =
                new[] { typeof(TimeSpan), typeof(TimeSpan?) }.Contains(((IViewColumn)AggregationChoice.WrapTarget.Reference).Property.PropertyType);

            var headerRow = new List<object>();

            if (DelineateSeries)
                headerRow.Add(SeriesDelineationChoice.Name);

            foreach (var header in CategoryHeaders)
                headerRow.Add(header);

            headerRow.Add("Total");

            table.Add(headerRow);

            var seriesList = SeriesWithTotal;
            // Without results, only the header row is returned.
            if (seriesList != null)
            {
                foreach (var series in seriesList)
                {
                    var row = new List<object>();

                    if (DelineateSeries)
                        row.Add(series.Name);

                    foreach (var dataPoint in series.DataPoints)
                        row.Add(useHourStrings ? ((TimeSpan?)dataPoint.TypedValue).ToHourSpan(null, ":") : dataPoint.TypedValue);

                    row.Add(useHourStrings ? ((TimeSpan?)series.TypedTotalValue).ToHourSpan(null, ":") : series.TypedTotalValue);

                    table.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Writes the current choices, plus a chart type or stack flag when given, into the view's
        /// last configuration, creating that configuration first if the view has none. Null
        /// arguments keep the stored values, and results are cleared afterwards.
        /// </summary>
        public void RefreshViewConfiguration(string chartType = null, bool? stackSeries = null)
        {
            if (View.LastBindableGraphConfiguration == null)
                View.LastBindableGraphConfiguration = View.WrapTarget.ClientProxy.WrapTarget.WrapBindableGraphConfiguration(new BindableGraphConfiguration());

            SetConfigurationProperties(View.LastBindableGraphConfiguration, chartType, stackSeries);

            ClearResults();
        }

        /// <summary>
        /// Runs the whole computation on a thread pool thread, so the property change notifications
        /// it raises come from that thread. The returned task faults with any exception thrown
        /// inside, and the finally block still resets Status and Progress.
        /// </summary>
        public Task RenderAsync()
        {
            return Task.Run(async delegate ()
            {
                try
                {
                    ClearResults();
                    Status = Text.LightBindableGraphGeneratingReport;
                    await Task.Delay(TimeSpan.FromSeconds(0.25));

                    #region Data Collection

                    // Ensure the two columns are of the same type.
                    IViewColumn aggregationChoice = _AggregationChoice.WrapTarget.Reference as IViewColumn;
                    var aggregatedColumnProperty = aggregationChoice.Property;
                    var aggregatedColumnPropertyType = aggregatedColumnProperty.PropertyType;
                    Func<object, double> aggregatedColumnValueTransform = o => Convert.ToDouble(o);
                    Func<double, object> aggregateToTyped = v => Convert.ToString(v);
                    if (aggregatedColumnPropertyType == typeof(TimeSpan))
                    {
                        aggregatedColumnValueTransform = o => Convert.ToDouble(((TimeSpan)o).Ticks);
                        aggregateToTyped = v => TimeSpan.FromTicks((long)v);
                    }
                    else if (aggregatedColumnPropertyType == typeof(TimeSpan?))
                    {
                        aggregatedColumnValueTransform = o => Convert.ToDouble(((TimeSpan?)o).GetValueOrDefault(TimeSpan.Zero).Ticks);
                        aggregateToTyped = v => TimeSpan.FromTicks((long)v);
                        aggregatedColumnPropertyType = typeof(TimeSpan);
                    }
                    else if (aggregatedColumnPropertyType.IsConstructedGenericType && aggregatedColumnPropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        aggregatedColumnPropertyType = aggregatedColumnPropertyType.GenericTypeArguments[0];

                    // Captured once and used by the TimeSpan label conversions below.
                    var culture = CultureInfo.CurrentCulture;

                    IViewColumn categoryDelineationChoice = (IViewColumn)_CategoryDelineationChoice.WrapTarget.Reference;
                    var categoryDelineationProperty = categoryDelineationChoice.Property;
                    var categoryDelineationAttribute = categoryDelineationProperty.GetCustomAttribute<ViewPropertyAttribute>(true);
                    var categoryDelineationPropertyType = categoryDelineationProperty.PropertyType;
                    Func<object, string> categoryLabelTransform = null;
                    // Category labels use the attribute's Format as a composite format; for
                    // example, Format "N2" gives "{0:N2}". Bool, TimeSpan and TimeSpan? columns
                    // override this with Yes/No or ToHourSpan text.
                    if (!String.IsNullOrWhiteSpace(categoryDelineationAttribute?.Format))
                    {
                        string formatString = "{0:" + categoryDelineationAttribute.Format + "}";
                        categoryLabelTransform = o => String.Format(formatString, o);
                    }
                    else
                        categoryLabelTransform = o => Convert.ToString(o);
                    if (categoryDelineationPropertyType == typeof(bool))
                        categoryLabelTransform = o => (bool)o ? Text.Yes : Text.No;
                    else if (categoryDelineationPropertyType == typeof(TimeSpan))
                        categoryLabelTransform = o => ((TimeSpan)o).ToHourSpan(culture, ":");
                    else if (categoryDelineationPropertyType == typeof(TimeSpan?))
                        categoryLabelTransform = o => ((TimeSpan?)o).ToHourSpan(culture, ":");

                    // Null category values are replaced by a non-null key so they group together
                    // and can serve as dictionary keys. The substitute is the default for a
                    // non-nullable value type, or the default of the underlying type for
                    // Nullable<T>, so null and 0 share a category for int?. String and
                    // IReadOnlyDictionary<Guid, string> columns use Text.SelectionNone. Any other
                    // type throws, which stops the render before any entity is read.
                    object categoryNullValue = null;
                    if (categoryDelineationPropertyType.GetTypeInfo().IsValueType && Nullable.GetUnderlyingType(categoryDelineationPropertyType) == null)
                        categoryNullValue = Activator.CreateInstance(categoryDelineationPropertyType);
                    else if (categoryDelineationPropertyType.IsConstructedGenericType && categoryDelineationPropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                        categoryDelineationPropertyType.GenericTypeArguments[0].GetTypeInfo().IsValueType)
                        categoryNullValue = Activator.CreateInstance(categoryDelineationPropertyType.GenericTypeArguments[0]);
                    else if (categoryDelineationPropertyType == typeof(string) || categoryDelineationPropertyType == typeof(IReadOnlyDictionary<Guid, string>))
                        categoryNullValue = Text.SelectionNone;
                    else
                        throw new InvalidOperationException(String.Format(Text.LightBindableGraphCannotDetermineProperDefaultValue, categoryDelineationPropertyType.FullName));

                    var clientProxy = View.WrapTarget.ClientProxy;

                    // Filled by whichever path runs and published together afterwards.
                    IEnumerable<string> categoryHeaders = null;
                    IEnumerable<ILightBindableGraphSeries> series = null;
                    ILightBindableGraphSeries totalSeries = null;

                    // Materialize aggregation values.
                    var aggregatedColumnPropertyAttribute = aggregatedColumnProperty.GetCustomAttribute<ViewPropertyAttribute>();
                    // The aggregated property must carry ViewPropertyAttribute, because the
                    // attribute is read without a null check. A RoundingUnit of zero or less
                    // leaves sums unchanged; otherwise each sum is rounded to a multiple of the
                    // unit. Example with unit 0.25 and sum 1.3 (5.2 units): MidpointAwayFromZero
                    // gives 1.25, AwayFromZero (Ceiling) gives 1.5, and TowardZero (Floor) gives
                    // 1.25. For TimeSpan columns the unit is measured in ticks.
                    Func<double, double> roundingFunction;
                    if (aggregatedColumnPropertyAttribute.RoundingUnit <= 0)
                        roundingFunction = v => v;
                    else
                    {
                        switch (aggregatedColumnPropertyAttribute.RoundingMode)
                        {
                            case RoundingMode.MidpointAwayFromZero:
                                roundingFunction = v => (Math.Round(v / aggregatedColumnPropertyAttribute.RoundingUnit, MidpointRounding.AwayFromZero) * aggregatedColumnPropertyAttribute.RoundingUnit);
                                break;
                            case RoundingMode.AwayFromZero:
                                roundingFunction = v => (Math.Ceiling(v / aggregatedColumnPropertyAttribute.RoundingUnit) * aggregatedColumnPropertyAttribute.RoundingUnit);
                                break;
                            case RoundingMode.TowardZero:
                                roundingFunction = v => (Math.Floor(v / aggregatedColumnPropertyAttribute.RoundingUnit) * aggregatedColumnPropertyAttribute.RoundingUnit);
                                break;
                            default:
                                // An unknown rounding mode fails the render.
                                throw new NotSupportedException();
                        }
                    }

                    // Single-series path: one sum per category value, published only as the Total
                    // series.
                    if (!DelineateSeries)
                    {
                        Dictionary<object, AggregateValue> aggregateValues = new Dictionary<object, AggregateValue>();
                        {
                            HashSet<object> categoryValues = new HashSet<object>();

                            // The entities are read and summed while holding the view's entity
                            // lock, which is released before rounding and organizing.
                            lock (View.WrapTarget.EntitiesLock)
                            {
                                Status = Text.LightBindableGraphCalculatingAggregates;
                                foreach (var entity in View.WrapTarget.SampleEntities())
                                {
                                    var categoryValue = categoryDelineationChoice.GetValue(entity) ?? categoryNullValue;
                                    categoryValues.Add(categoryValue);

                                    var value = aggregatedColumnValueTransform(aggregationChoice.GetValue(entity));

                                    AggregateValue aggregateValue;
                                    // AggregateValue is a reference type, so adding to the
                                    // instance found in the dictionary updates the stored sum.
                                    // Example: rows (A, 2), (B, 1) and (A, 3) leave A = 5 and B =
                                    // 1.
                                    if (aggregateValues.TryGetValue(categoryValue, out aggregateValue))
                                        aggregateValue.Value += value;
                                    else
                                        aggregateValues.Add(categoryValue, new AggregateValue() { Value = value });
                                }
                            }

                            Status = Text.LightBindableGraphRoundingAndTotaling;
                            double totalValue = 0.0;
                            // Each sum is rounded before it is added to the total, so the total
                            // equals the sum of the displayed points. Example with unit 1 and
                            // MidpointAwayFromZero: 1.4 and 1.4 become 1 and 1, giving a total of
                            // 2 rather than the 3 from rounding 2.8.
                            foreach (var aggregateValue in aggregateValues.Values)
                            {
                                aggregateValue.Value = roundingFunction(aggregateValue.Value);
                                totalValue += aggregateValue.Value;
                            }

                            Status = Text.LightBindableGraphOrganizingResults;
                            int progressValue = 0;
                            // Progress moves one step per category out of count + 1. With 4
                            // categories it reports 0.2, 0.4, 0.6 and 0.8 before being reset to
                            // null.
                            int progressMax = categoryValues.Count + 1;
                            // Category values are ordered by casting them to IComparable; a value
                            // that does not implement it makes the cast throw.
                            var orderedCategoryValues = categoryValues.OrderBy(v => (IComparable)(v ?? String.Empty)).ToList();

                            // Headers come from the same ordered list as the data points, so
                            // header i labels point i.
                            categoryHeaders = orderedCategoryValues.Select(v => categoryLabelTransform(v)).ToList();

                            totalSeries = clientProxy.WrapLightBindableGraphSeries(new LightBindableGraphSeries()
                            {
                                Name = Text.Total,
                                DataPoints = orderedCategoryValues
                                    .Select(categoryValue => {
                                        // Progress is updated while ToList builds each point.
                                        Progress = (double)(++progressValue) / (double)progressMax;
                                        var value = aggregateValues[categoryValue].Value;
                                        return (ILightBindableGraphDataPoint)clientProxy.WrapLightBindableGraphDataPoint(new LightBindableGraphDataPoint()
                                        {
                                            Name = categoryLabelTransform(categoryValue),
                                            Value = value,
                                            TypedValue = aggregateToTyped(value)
                                        });
                                    })
                                    .ToList(),
                                TotalValue = totalValue,
                                TypedTotalValue = aggregateToTyped(totalValue)
                            });

                            // The Total series is the only series in this mode.
                            series = new ILightBindableGraphSeries[] { totalSeries };

                            Progress = null;
                        }
                    }
                    else
                    {
                        // Delineated path: sums are keyed by (series value, category value), and
                        // totals per category and per series are derived from the rounded sums.
                        IViewColumn seriesDelineationChoice = (IViewColumn)_SeriesDelineationChoice.WrapTarget.Reference;
                        var seriesDelineationProperty = seriesDelineationChoice.Property;
                        var seriesDelineationAttribute = seriesDelineationProperty.GetCustomAttribute<ViewPropertyAttribute>(true);
                        var seriesDelineationPropertyType = seriesDelineationProperty.PropertyType;
                        Func<object, string> seriesLabelTransform = null;
                        if (!String.IsNullOrWhiteSpace(seriesDelineationAttribute?.Format))
                        {
                            string formatString = "{0:" + seriesDelineationAttribute.Format + "}";
                            seriesLabelTransform = o => String.Format(formatString, o);
                        }
                        else
                            seriesLabelTransform = o => Convert.ToString(o);
                        if (seriesDelineationPropertyType == typeof(bool))
                            seriesLabelTransform = o => (bool)o ? Text.Yes : Text.No;
                        else if (seriesDelineationPropertyType == typeof(TimeSpan))
                            seriesLabelTransform = o => ((TimeSpan)o).ToHourSpan(culture, ":");
                        else if (seriesDelineationPropertyType == typeof(TimeSpan?))
                            seriesLabelTransform = o => ((TimeSpan?)o).ToHourSpan(culture, ":");

                        // A null series value gets a substitute chosen by testing the property
                        // type in the order shown. A reference type other than string or
                        // IReadOnlyDictionary<Guid, string> throws before any entity is read.
                        object seriesNullValue = null;
                        if (seriesDelineationPropertyType.GetTypeInfo().IsValueType)
                            seriesNullValue = Activator.CreateInstance(seriesDelineationPropertyType);
                        else if (seriesDelineationPropertyType.IsConstructedGenericType && seriesDelineationPropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                            seriesDelineationPropertyType.GenericTypeArguments[0].GetTypeInfo().IsValueType)
                            seriesNullValue = Activator.CreateInstance(seriesDelineationPropertyType.GenericTypeArguments[0]);
                        else if (seriesDelineationPropertyType == typeof(string) || seriesDelineationPropertyType == typeof(IReadOnlyDictionary<Guid, string>))
                            seriesNullValue = Text.SelectionNone;
                        else
                            throw new InvalidOperationException(String.Format(Text.LightBindableGraphCannotDetermineProperDefaultValue, seriesDelineationPropertyType.FullName));

                        Dictionary<Tuple<object, object>, AggregateValue> aggregateValues = new Dictionary<Tuple<object, object>, AggregateValue>();
                        Dictionary<object, AggregateValue> totalAggregateValuesPerCategoryValue = new Dictionary<object, AggregateValue>();
                        Dictionary<object, AggregateValue> totalAggregateValuesPerSeriesValue = new Dictionary<object, AggregateValue>();
                        {
                            HashSet<object> categoryValues = new HashSet<object>();
                            HashSet<object> seriesValues = new HashSet<object>();

                            lock (View.WrapTarget.EntitiesLock)
                            {
                                Status = Text.LightBindableGraphCalculatingAggregates;
                                foreach (var entity in View.WrapTarget.SampleEntities())
                                {
                                    var categoryValue = categoryDelineationChoice.GetValue(entity) ?? categoryNullValue;
                                    var seriesValue = seriesDelineationChoice.GetValue(entity) ?? seriesNullValue;

                                    categoryValues.Add(categoryValue);
                                    seriesValues.Add(seriesValue);

                                    // The key relies on Tuple's value equality, so rows with equal
                                    // series and category values add into one sum. Example: rows
                                    // (S1, A, 2), (S1, A, 3) and (S2, A, 4) give (S1, A) = 5 and
                                    // (S2, A) = 4.
                                    var aggregateKeyTuple = new Tuple<object, object>(seriesValue, categoryValue);

                                    var value = aggregatedColumnValueTransform(aggregationChoice.GetValue(entity));

                                    AggregateValue aggregateValue;
                                    if (aggregateValues.TryGetValue(aggregateKeyTuple, out aggregateValue))
                                        aggregateValue.Value += value;
                                    else
                                        aggregateValues.Add(aggregateKeyTuple, new AggregateValue() { Value = value });
                                }
                            }

                            Status = Text.LightBindableGraphRoundingAndTotaling;
                            double totalValue = 0.0;
                            // One pass rounds each cell and adds the rounded value to its category
                            // total, its series total and the grand total, so every total equals
                            // the sum of the displayed cells. Continuing the example: category A
                            // totals 9, S1 totals 5, S2 totals 4, and the grand total is 9.
                            foreach (var pair in aggregateValues)
                            {
                                pair.Value.Value = roundingFunction(pair.Value.Value);

                                AggregateValue categoryTotalValue;
                                if (totalAggregateValuesPerCategoryValue.TryGetValue(pair.Key.Item2, out categoryTotalValue))
                                    categoryTotalValue.Value += pair.Value.Value;
                                else
                                    totalAggregateValuesPerCategoryValue.Add(pair.Key.Item2, new AggregateValue() { Value = pair.Value.Value });

                                AggregateValue seriesTotalValue;
                                if (totalAggregateValuesPerSeriesValue.TryGetValue(pair.Key.Item1, out seriesTotalValue))
                                    seriesTotalValue.Value += pair.Value.Value;
                                else
                                    totalAggregateValuesPerSeriesValue.Add(pair.Key.Item1, new AggregateValue() { Value = pair.Value.Value });

                                totalValue += pair.Value.Value;
                            }

                            Status = Text.LightBindableGraphOrganizingResults;
                            int progressValue = 0;
                            // Progress budgets one step per cell of each series and one per
                            // category of the Total series. With 3 categories and 2 series values
                            // the maximum is 3 × 3 + 1 = 10.
                            int progressMax = categoryValues.Count * (seriesValues.Count + 1) + 1;
                            List<object> orderedCategoryValues = categoryValues.OrderBy(v => (IComparable)(v ?? String.Empty)).ToList();

                            // Header order is the point order of every series built below.
                            categoryHeaders = orderedCategoryValues.Select(v => categoryLabelTransform(v)).ToList();

                            // Series are ordered by their value, and each has one point per
                            // category in header order.
                            series = seriesValues
                                .OrderBy(v => (IComparable)(v ?? String.Empty))
                                .Select(seriesValue => {
                                    // Every series value came from at least one entity, so its
                                    // total entry exists.
                                    var totalSeriesValue = totalAggregateValuesPerSeriesValue[seriesValue].Value;

                                    return (ILightBindableGraphSeries)clientProxy.WrapLightBindableGraphSeries(new LightBindableGraphSeries()
                                    {
                                        Name = seriesLabelTransform(seriesValue),
                                        DataPoints = orderedCategoryValues
                                            .Select(categoryValue => {
                                                Progress = (double)(++progressValue) / (double)progressMax;
                                                AggregateValue aggregateValue;
                                                // A (series, category) combination with no entities
                                                // yields a zero point, so every series has as many
                                                // points as there are headers.
                                                if (!aggregateValues.TryGetValue(new Tuple<object, object>(seriesValue, categoryValue), out aggregateValue))
                                                    aggregateValue = null;
                                                return (ILightBindableGraphDataPoint)clientProxy.WrapLightBindableGraphDataPoint(new LightBindableGraphDataPoint()
                                                {
                                                    Name = categoryLabelTransform(categoryValue),
                                                    Value = aggregateValue?.Value ?? 0.0,
                                                    TypedValue = aggregateToTyped(aggregateValue?.Value ?? 0.0)
                                                });
                                            })
                                            .ToList(),
                                        TotalValue = totalSeriesValue,
                                        TypedTotalValue = aggregateToTyped(totalSeriesValue)
                                    });
                                });

                            // The Total series holds the per-category totals across all series,
                            // plus the grand total.
                            totalSeries = clientProxy.WrapLightBindableGraphSeries(new LightBindableGraphSeries()
                            {
                                Name = Text.Total,
                                DataPoints = orderedCategoryValues
                                    .Select(categoryValue => {
                                        Progress = (double)(++progressValue) / (double)progressMax;
                                        // Every category value came from at least one entity, so
                                        // its total entry exists.
                                        var totalCategoryValue = totalAggregateValuesPerCategoryValue[categoryValue].Value;
                                        return (ILightBindableGraphDataPoint)clientProxy.WrapLightBindableGraphDataPoint(new LightBindableGraphDataPoint()
                                        {
                                            Name = categoryLabelTransform(categoryValue),
                                            Value = totalCategoryValue,
                                            TypedValue = aggregateToTyped(totalCategoryValue)
                                        });
                                    })
                                    .ToList(),
                                TotalValue = totalValue,
                                TypedTotalValue = aggregateToTyped(totalValue)
                            });

                            // Organizing is finished, so the indicator is cleared; the finally
                            // block clears it again.
                            Progress = null;
                        }
                    }

                    #endregion

                    // Titles use localized format strings filled with the view name and the chosen
                    // column names.
                    Status = Text.LightBindableGraphRenderingReport;
                    if (DelineateSeries)
                        Title = String.Format(Text.LightBindableGraphDelineationTitle, View.Name, AggregationChoice.Name, SeriesDelineationChoice.Name, CategoryDelineationChoice.Name);
                    else
                        Title = String.Format(Text.LightBindableGraphTitle, View.Name, AggregationChoice.Name, CategoryDelineationChoice.Name);

                    // Results are published only after the computation completes, so an exception
                    // part-way leaves the cleared state set at the start of the render.
                    CategoryHeaders = categoryHeaders;
                    Series = series.ToList();
                    TotalSeries = totalSeries;
                    // The total series is always last in SeriesWithTotal, which is the row order
                    // the export writes; undelineated, it is the only series.
                    SeriesWithTotal = DelineateSeries ? series.Concat(new[] { totalSeries }).ToList() : Series;

                    // Rendering records its choices as the view's last configuration, creating one
                    // when missing. Chart type and stack flag are not passed, so they keep their
                    // stored values.
                    if (View.LastBindableGraphConfiguration == null)
                        View.LastBindableGraphConfiguration = View.WrapTarget.ClientProxy.WrapTarget.WrapBindableGraphConfiguration(new BindableGraphConfiguration());

                    SetConfigurationProperties(View.LastBindableGraphConfiguration);
                }
                finally
                {
                    // Runs on both success and failure, clearing the status text and the progress
                    // indicator.
                    Status = null;
                    Progress = null;
                }
            });
        }

        /// <summary>
        /// Copies the current state into a configuration. MultipleSeries comes from
        /// DelineateSeries. For each of the three choices, the column's property name and a copy of
        /// its indexer array are stored, or nulls when the choice is missing or not backed by a
        /// column. chartType and stackSeries change the stored values only when they are given.
        /// </summary>
        private void SetConfigurationProperties(IBindableGraphConfiguration configuration, string chartType = null, bool? stackSeries = null)
        {
            if (chartType != null)
                configuration.ChartType = chartType;

            if (stackSeries != null)
                configuration.StackSeries = stackSeries.GetValueOrDefault();

            configuration.MultipleSeries = DelineateSeries;

            var aggregationColumn = (AggregationChoice?.WrapTarget.Reference as IViewColumn);
            if (aggregationColumn != null)
            {
                configuration.AggregationChoicePropertyName = aggregationColumn.Property.Name;
                // Cloning keeps the stored indexers separate from the column's own array.
                configuration.AggregationChoiceIndexers = (object[])aggregationColumn.Indexers.Clone();
            }
            else
            {
                configuration.AggregationChoicePropertyName = null;
                configuration.AggregationChoiceIndexers = null;
            }

            var categoryProperty = (CategoryDelineationChoice?.WrapTarget.Reference as IViewColumn);
            if (categoryProperty != null)
            {
                configuration.CategoryDelineationPropertyName = categoryProperty.Property.Name;
                configuration.CategoryDelineationIndexers = (object[])categoryProperty.Indexers.Clone();
            }
            else
            {
                configuration.CategoryDelineationPropertyName = null;
                configuration.CategoryDelineationIndexers = null;
            }

            var seriesProperty = (SeriesDelineationChoice?.WrapTarget.Reference as IViewColumn);
            if (seriesProperty != null)
            {
                configuration.SeriesDelineationPropertyName = seriesProperty.Property.Name;
                configuration.SeriesDelineationIndexers = (object[])seriesProperty.Indexers.Clone();
            }
            else
            {
                configuration.SeriesDelineationPropertyName = null;
                configuration.SeriesDelineationIndexers = null;
            }
        }

        /// <summary>
        /// Applies a configuration by writing the backing fields, so ClearResults does not run for
        /// each property. MultipleSeries is always taken, while each choice is replaced only when
        /// GetChoice finds a matching column and is otherwise kept. Change notifications are raised
        /// for every applied value, even an unchanged one. Returns true if any value differed; the
        /// short-circuiting || keeps the result true once it is set.
        /// </summary>
        private bool SoftApplyConfiguration(IBindableGraphConfiguration configuration)
        {
            bool result = false;

            result = result || _DelineateSeries != configuration.MultipleSeries;
            _DelineateSeries = configuration.MultipleSeries;
            OnPropertyChanged(nameof(DelineateSeries));

            var aggregationChoice = GetChoice(AggregationChoices, configuration.AggregationChoicePropertyName, configuration.AggregationChoiceIndexers);
            if (aggregationChoice != null)
            {
                result = result || _AggregationChoice != aggregationChoice;
                _AggregationChoice = aggregationChoice;
                OnPropertyChanged(nameof(AggregationChoice));
            }

            var categoryChoice = GetChoice(DelineationChoices, configuration.CategoryDelineationPropertyName, configuration.CategoryDelineationIndexers);
            if (categoryChoice != null)
            {
                result = result || _CategoryDelineationChoice != categoryChoice;
                _CategoryDelineationChoice = categoryChoice;
                OnPropertyChanged(nameof(CategoryDelineationChoice));
            }

            var seriesChoice = GetChoice(DelineationChoices, configuration.SeriesDelineationPropertyName, configuration.SeriesDelineationIndexers);
            if (seriesChoice != null)
            {
                result = result || _SeriesDelineationChoice != seriesChoice;
                _SeriesDelineationChoice = seriesChoice;
                OnPropertyChanged(nameof(SeriesDelineationChoice));
            }

            return result;
        }

        /// <summary>
        /// Exchanges the series and category columns by writing the fields directly, so results are
        /// cleared once, before the swap, instead of once per setter.
        /// </summary>
        public void SwapDelineations()
        {
            ClearResults();
            var swap = _SeriesDelineationChoice;
            _SeriesDelineationChoice = _CategoryDelineationChoice;
            _CategoryDelineationChoice = swap;
            OnPropertyChanged(nameof(SeriesDelineationChoice));
            OnPropertyChanged(nameof(CategoryDelineationChoice));
        }

        #endregion

        #region Wrapping

        /// <summary>
        /// Factory methods for each supported entity type. Each constructs the graph and returns
        /// the proxy-wrapped interface. They hide an inherited Create member with new, and because
        /// they are static, the class's own TEntity argument plays no part in which overload is
        /// chosen.
        /// </summary>
        public static new ILightBindableGraph<IViewEnumerationValue> Create(IView<IViewEnumerationValue> view)
        {
            return view.WrapTarget.ClientProxy.WrapLightBindableGraphOfViewEnumerationValue(new LightBindableGraph<IViewEnumerationValue>(view));
        }

        public static new ILightBindableGraph<IViewInterest> Create(IView<IViewInterest> view)
        {
            return view.WrapTarget.ClientProxy.WrapLightBindableGraphOfViewInterest(new LightBindableGraph<IViewInterest>(view));
        }

        public static new ILightBindableGraph<IViewItem> Create(IView<IViewItem> view)
        {
            return view.WrapTarget.ClientProxy.WrapLightBindableGraphOfViewItem(new LightBindableGraph<IViewItem>(view));
        }

        public static new ILightBindableGraph<IViewPeriod> Create(IView<IViewPeriod> view)
        {
            return view.WrapTarget.ClientProxy.WrapLightBindableGraphOfViewPeriod(new LightBindableGraph<IViewPeriod>(view));
        }

        public static new ILightBindableGraph<IViewPerson> Create(IView<IViewPerson> view)
        {
            return view.WrapTarget.ClientProxy.WrapLightBindableGraphOfViewPerson(new LightBindableGraph<IViewPerson>(view));
        }

        #endregion
    }
}
