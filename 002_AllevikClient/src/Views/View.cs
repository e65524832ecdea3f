/*
 * Maintains a filtered list of one entity type for display, rebuilt from the shared entity
 * collection whenever a change set is applied or the predicate changes.
 * SetPredicateDefinitionAsync compiles the definition into Predicate, refreshes the visible list
 * on the owner's synchronization context and recomputes quick entry availability. Selection holds
 * ids, and only selected entities that are still visible count toward the selection sum. Quick
 * entry turns typed text into a change set for a new item, person or list value and sends it to
 * the client proxy. CreateAsync builds a view, adding its columns and applying the first
 * predicate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using Allevik.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// The entities of one kind that pass a predicate, with columns, selection, export and quick
    /// entry. The visible list is brought up to date on every applied change set.
    /// </summary>
    public class View<TEntity> : ViewBase, IView<TEntity> where TEntity : class, IViewEntityBase
    {
        /// <summary>
        /// The shared source collection of all entities of this type; the view only reads it.
        /// </summary>
        private readonly SynchronizedObservableCollection<TEntity> Entities;
        /// <summary>
        /// Owned by this view and bound to the proxy owner's synchronization context; only
        /// UpdateVisible and Trash change it.
        /// </summary>
        private readonly SynchronizedObservableCollection<TEntity> Visible;
        private Func<TEntity, bool> Predicate;
        /// <summary>
        /// Holds ids, not entities, so it can name entities that are not visible.
        /// </summary>
        private HashSet<Guid> Selection = new HashSet<Guid>();
        /// <summary>
        /// Flags from the latest UpdateQuickEntryAvailabilityAsync.
        /// </summary>
        private QuickEntryAvailability Availability;

        private View(ClientProxy clientProxy, ViewBaseSettings settings, SynchronizedObservableCollection<TEntity> entities)
            : base(settings)
        {
            ClientProxy = clientProxy;
            Entities = entities;
            Visible = new SynchronizedObservableCollection<TEntity>(clientProxy.Owner);
            VisibleEntities = new ReadOnlyObservableCollection<TEntity>(Visible);
            // Picks ViewBase methods marked as quick view operations whose first parameter takes
            // this entity type. Each gets a localized name, and its result entity type is the
            // first generic argument of the method's return type.
            QuickViewOperations = typeof(ViewBase).GetRuntimeMethods()
                .Where(m => m.GetCustomAttribute<QuickViewOperationAttribute>() != null && m.GetParameters()[0].ParameterType == typeof(IEnumerable<TEntity>))
                .Select(m => clientProxy.WrapQuickViewOperation(new QuickViewOperation { Name = Text.ResourceManager.GetString(m.GetCustomAttribute<QuickViewOperationAttribute>().ResourceKey, Text.Culture), MethodInfo = m, ViewEntityType = m.ReturnType.GenericTypeArguments[0] }))
                .ToArray();
        }

        /// <summary>
        /// Columns come from the ViewProperty columns of TEntity, those shown by default first in
        /// their order, then one per property when attributes are given.
        /// </summary>
        public static async Task<IView<TEntity>> CreateAsync(IClientProxy clientProxy, ViewBaseSettings settings, PredicateDefinition<TEntity> predicateDefinition, SynchronizedObservableCollection<TEntity> entities, IReadOnlyDictionary<Guid, IViewAttribute> attributesById = null)
        {
            var proxy = clientProxy.WrapTarget;
            var view = new View<TEntity>(proxy, settings, entities);
            // Keeps only properties marked as columns and leaves out dictionary-typed ones, which
            // the attribute columns below cover. Negative default indexes sort last, and OrderBy
            // is stable, so ties keep reflection order.
            var properties = typeof(TEntity).GetDeepRuntimeProperties()
                .Select(p => (Property: p, Attribute: p.GetCustomAttribute<ViewPropertyAttribute>()))
                .Where(p => p.Attribute != null && p.Attribute.IsColumn && !typeof(System.Collections.IDictionary).IsAssignableFrom(p.Property.PropertyType) && !p.Property.PropertyType.Name.StartsWith("IReadOnlyDictionary"))
                .OrderBy(p => p.Attribute.DefaultColumnIndex < 0 ? int.MaxValue : p.Attribute.DefaultColumnIndex);
            // Headers use the localized name and fall back to the property name.
            foreach ((PropertyInfo property, ViewPropertyAttribute attribute) in properties)
                view.InternalViewColumns.Add(proxy.WrapViewColumn(ViewColumn.Create(ViewPropertyAttribute.GetLocalizedName(property) ?? property.Name, property, attribute, new object[0])));
            // Attribute columns are added only for entity types that carry item attribute values.
            if (attributesById != null && typeof(IViewItemAttributeValueContainerEntityBase).IsAssignableFrom(typeof(TEntity)))
            {
                var property = typeof(IViewItemAttributeValueContainerEntityBase).GetRuntimeProperty(nameof(IViewItemAttributeValueContainerEntityBase.ItemTextAttributeValues));
                // One column per attribute, sorted by name, each reading ItemTextAttributeValues
                // with the attribute id as its argument.
                foreach (var attribute in attributesById.Values.OrderBy(a => a.Name))
                    view.InternalViewColumns.Add(proxy.WrapViewColumn(ViewColumn.Create(attribute.Name, property, property.GetCustomAttribute<ViewPropertyAttribute>(), new object[] { attribute.Id })));
            }
            // Applying the predicate fills Visible and sets the quick entry flags before the view
            // is handed out.
            await view.SetPredicateDefinitionAsync(predicateDefinition).ConfigureAwait(false);
            return Wrap(proxy, view);
        }

        private static IView<TEntity> Wrap(ClientProxy proxy, View<TEntity> view)
        {
            // Matches the concrete generic type to the proxy's wrapper for it; any other entity
            // type throws NotSupportedException.
            switch (view)
            {
                case View<IViewAttribute> v: return (IView<TEntity>)proxy.WrapViewOfViewAttribute(v);
                case View<IViewEnumerationValue> v: return (IView<TEntity>)proxy.WrapViewOfViewEnumerationValue(v);
                case View<IViewInterest> v: return (IView<TEntity>)proxy.WrapViewOfViewInterest(v);
                case View<IViewItem> v: return (IView<TEntity>)proxy.WrapViewOfViewItem(v);
                case View<IViewPeriod> v: return (IView<TEntity>)proxy.WrapViewOfViewPeriod(v);
                case View<IViewPerson> v: return (IView<TEntity>)proxy.WrapViewOfViewPerson(v);
                default: throw new NotSupportedException(Text.ViewMonitorUnknownEntityTypeException);
            }
        }

        public event EventHandler<EntitiesAddedEventArgs<TEntity>> EntitiesAdded;

        internal ClientProxy ClientProxy { get; }
        internal object EntitiesLock { get; } = new object();
        public override Type EntityType => typeof(TEntity);
        public bool ApplyingPredicateDefinition { get; private set; }
        public PredicateDefinition<TEntity> PredicateDefinition { get; private set; }
        public ReadOnlyObservableCollection<TEntity> VisibleEntities { get; }
        public override int VisibleEntityCount => Visible.Count;
        public override TimeSpan? SelectionDurationSum
        {
            get
            {
                // Periods add their Duration, and other types add a TotalPeriodDuration property
                // if TEntity has one; entities without a value are skipped. Example: selected
                // periods of 30 and 45 minutes give 1 h 15 min.
                var durations = SelectedEntities().Select(e => e is IViewPeriod p ? p.Duration : (typeof(TEntity).GetRuntimeProperty("TotalPeriodDuration")?.GetValue(e) as TimeSpan?)).Where(d => d != null).ToList();
                // Null when no selected entity contributes a value.
                return durations.Count == 0 ? null : (TimeSpan?)new TimeSpan(durations.Sum(d => d.Value.Ticks));
            }
        }
        public IQuickViewOperation[] QuickViewOperations { get; }
        /// <summary>
        /// True only when the flags equal Available exactly; any extra flag turns quick entry off.
        /// </summary>
        public bool QuickEntryAvailable => Availability == QuickEntryAvailability.Available;
        public bool QuickEntryQuickEntryFilter => (Availability & QuickEntryAvailability.QuickEntryFilter) > 0;
        public bool QuickEntryUnenterableFilter => (Availability & QuickEntryAvailability.UnenterableFilter) > 0;
        public bool QuickEntryAmbiguousFilter => (Availability & QuickEntryAvailability.AmbiguousFilter) > 0;
        public bool QuickEntryAttributeSpecificationRequired => (Availability & QuickEntryAvailability.AttributeSpecificationRequired) > 0;
        public bool QuickEntryEntityTypeNotSupported => (Availability & QuickEntryAvailability.EntityTypeNotSupported) > 0;
        public bool QuickEntrySearchTextSpecified => (Availability & QuickEntryAvailability.SearchTextSpecified) > 0;
        public View<TEntity> WrapTarget => this;

        /// <summary>
        /// Iterates a copy of Visible, so selected ids that are no longer visible are ignored.
        /// </summary>
        private IEnumerable<TEntity> SelectedEntities() => Visible.ToList().Where(e => Selection.Contains(e.Id));

        /// <summary>
        /// The entities, read under EntitiesLock.
        /// </summary>
        internal IEnumerable<TEntity> SampleEntities() => Visible.ToList();

        /// <summary>
        /// Runs UpdateVisible on the owner's context, waiting for it when called from another
        /// thread.
        /// </summary>
        internal void ChangeSetApplied() => OnOwner(UpdateVisible);

        /// <summary>
        /// Adds the entities that now pass the predicate and removes those that no longer do.
        /// </summary>
        private void UpdateVisible()
        {
            List<TEntity> added;
            lock (EntitiesLock)
            {
                // Works from a copy of the source, and the predicate runs on every entity.
                var passing = Entities.ToList().Where(Predicate).ToList();
                var keep = new HashSet<TEntity>(passing);
                // Removes entities first, then appends newcomers in source order, so entities
                // already shown keep their place.
                foreach (var entity in Visible.Where(e => !keep.Contains(e)).ToList())
                    Visible.Remove(entity);
                var present = new HashSet<TEntity>(Visible);
                added = passing.Where(e => !present.Contains(e)).ToList();
                foreach (var entity in added)
                    Visible.Add(entity);
            }
            // Raised outside the lock; EntitiesAdded fires only when something was added, and
            // carries exactly the new entities.
            OnPropertyChanged(nameof(VisibleEntityCount));
            if (added.Count > 0)
                EntitiesAdded?.Invoke(this, new EntitiesAddedEventArgs<TEntity>(added));
        }

        /// <summary>
        /// Detaches the view when it is deleted.
        /// </summary>
        internal void Trash()
        {
            // A predicate that rejects everything keeps any later UpdateVisible from filling the
            // list again.
            Predicate = e => false;
            OnOwner(() =>
            {
                lock (EntitiesLock)
                    Visible.Clear();
            });
        }

        /// <summary>
        /// Visible sends each change to the owner thread, so a caller on another thread hands the
        /// whole update over to it: holding EntitiesLock while the owner thread waits for that
        /// lock would block both for good.
        /// </summary>
        private void OnOwner(Action action)
        {
            var owner = ClientProxy.Owner;
            // Runs inline without an owner or when already on the owner; otherwise Send blocks the
            // caller until the owner has run the action.
            if (owner == null || SynchronizationContext.Current == owner)
                action();
            else
                owner.Send(_ => action(), null);
        }

        internal Task ExcludeSelections(IEnumerable<Guid> ids)
        {
            // Drops the given ids, such as those of deleted entities, and updates the selection
            // sum.
            Selection.ExceptWith(ids);
            OnPropertyChanged(nameof(SelectionDurationSum));
            return Task.CompletedTask;
        }

        public override Task SetSelectionAsync(IEnumerable<Guid> entityKeys = null)
        {
            // Replaces the whole selection; null clears it.
            Selection = new HashSet<Guid>(entityKeys ?? Enumerable.Empty<Guid>());
            OnPropertyChanged(nameof(SelectionDurationSum));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Drops the filters that name any of the deleted entities.
        /// </summary>
        internal async Task RemovePredicateReferencesAsync(params IEnumerable<Guid>[] deletedIds)
        {
            // Null arrays are skipped and duplicate ids merged.
            var ids = new HashSet<Guid>(deletedIds.Where(d => d != null).SelectMany(d => d));
            // True for a Guid parameter that is deleted, or a Guid list containing any deleted id.
            bool names(object parameter) => parameter is Guid id ? ids.Contains(id) : parameter is IEnumerable<Guid> list && list.Any(ids.Contains);
            var filters = PredicateDefinition?.Filters?.ToList();
            if (filters == null || ids.Count == 0)
                return;
            // A filter is also dropped when it holds attribute value filters and any of them names
            // a deleted attribute or value.
            var kept = filters.Where(f => !names(f.FilterParameter) && !(f.FilterParameter is IEnumerable<AttributeValueFilter> avfs && avfs.Any(avf => ids.Contains(avf.AttributeId) || names(avf.FilterParameter)))).ToList();
            // Reapplies only if a filter was dropped, keeping the search text.
            if (kept.Count != filters.Count)
                await SetPredicateDefinitionAsync(new PredicateDefinition<TEntity>(kept, PredicateDefinition.SearchText)).ConfigureAwait(false);
        }

        public async Task SetPredicateDefinitionAsync(PredicateDefinition<TEntity> predicateDefinition)
        {
            ApplyingPredicateDefinition = true;
            OnPropertyChanged(nameof(ApplyingPredicateDefinition));
            // Null becomes an empty definition.
            PredicateDefinition = predicateDefinition ?? new PredicateDefinition<TEntity>();
            // Must come before ChangeSetApplied, which filters with the new predicate.
            Predicate = Filter.CompilePredicate(PredicateDefinition);
            ChangeSetApplied();
            await UpdateQuickEntryAvailabilityAsync().ConfigureAwait(false);
            ApplyingPredicateDefinition = false;
            OnPropertyChanged(nameof(PredicateDefinition));
            OnPropertyChanged(nameof(ApplyingPredicateDefinition));
        }

        /// <summary>
        /// Also serves as the resolution for the SearchTextSpecified flag.
        /// </summary>
        public Task ClearSearchTextAsync() => SetPredicateDefinitionAsync(PredicateDefinition.Clone(null));

        public InlineComparer<TEntity> GetSortingComparer()
        {
            // An out-of-range sort index gives a comparer that treats all entities as equal.
            var column = SortColumnIndex >= 0 && SortColumnIndex < ViewColumns.Count ? ViewColumns[SortColumnIndex] : null;
            var sign = SortDescending ? -1 : 1;
            // The column is fixed when the comparer is made; Comparer.Default orders null before
            // any value, and descending flips the sign.
            return new InlineComparer<TEntity>((x, y) => column == null ? 0 : sign * System.Collections.Comparer.Default.Compare(column.GetValue(x), column.GetValue(y)));
        }

        #region Export

        private List<List<string>> Rows(bool includeHeaders, IEnumerable<Guid> includeOnlyElements)
        {
            List<IViewColumn> columns;
            // Takes the visible columns under ViewColumnsLock so the header and value rows use one
            // set of columns.
            lock (ViewColumnsLock)
                columns = ViewColumns.Where(c => c.IsVisible).ToList();
            // Null means every visible entity; otherwise only entities whose ids are listed, in
            // visible order.
            var only = includeOnlyElements == null ? null : new HashSet<Guid>(includeOnlyElements);
            var rows = includeHeaders ? new List<List<string>> { columns.Select(c => c.Header).ToList() } : new List<List<string>>();
            // Values pass through LocalTime and then Convert.ToString, which gives an empty string
            // for null.
            rows.AddRange(Visible.ToList().Where(e => only == null || only.Contains(e.Id)).Select(e => columns.Select(c => Convert.ToString(LocalTime(c.GetValue(e)))).ToList()));
            return rows;
        }

        /// <summary>
        /// The views hold times in UTC and the list shows them in local time, so the export does
        /// too. Local calendar fields (Date, Week, Month) are not UTC and stay as they are.
        /// </summary>
        private static object LocalTime(object value) => value is DateTime dateTime && dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : value;

        public string GenerateCsv(bool includeHeaders, IEnumerable<Guid> includeOnlyElements = null) => Utilities.ConvertToCsv(Rows(includeHeaders, includeOnlyElements));

        public string GenerateTsv(bool includeHeaders, IEnumerable<Guid> includeOnlyElements = null) => Utilities.ConvertToTsv(Rows(includeHeaders, includeOnlyElements));

        public string GenerateHtml(bool includeHeaders, IEnumerable<Guid> includeOnlyElements = null) => Utilities.ConvertToHtml(Rows(includeHeaders, includeOnlyElements), includeHeaders);

        public string GenerateRtf(bool includeHeaders, IEnumerable<Guid> includeOnlyElements = null) => Utilities.ConvertToRtf(Rows(includeHeaders, includeOnlyElements));

        /// <summary>
        /// Builds the rows once for each format.
        /// </summary>
        public Dictionary<string, string> GenerateAllFormats(bool includeHeaders, IEnumerable<Guid> includeOnlyElements = null) => new Dictionary<string, string>
        {
            ["Csv"] = GenerateCsv(includeHeaders, includeOnlyElements),
            ["Tsv"] = GenerateTsv(includeHeaders, includeOnlyElements),
            ["Html"] = GenerateHtml(includeHeaders, includeOnlyElements),
            ["Rtf"] = GenerateRtf(includeHeaders, includeOnlyElements)
        };

        #endregion

        #region Quick entry

        /// <summary>
        /// Quick entry creates items, people, and list values of one list property.
        /// </summary>
        internal override Task UpdateQuickEntryAvailabilityAsync()
        {
            // Starts from the definition's own flags, given the ids of the list attributes.
            var availability = PredicateDefinition.GetQuickEntryAvailability(EnumeratedAttributeIds);
            // Only items, people and list values can be quick-entered; list values also need an
            // attribute named by a filter.
            if (typeof(TEntity) != typeof(IViewItem) && typeof(TEntity) != typeof(IViewPerson) && typeof(TEntity) != typeof(IViewEnumerationValue))
                availability |= QuickEntryAvailability.EntityTypeNotSupported;
            else if (typeof(TEntity) == typeof(IViewEnumerationValue) && QuickEntryAttributeId() == null)
                availability |= QuickEntryAvailability.AttributeSpecificationRequired;
            Availability = availability;
            // Raises all properties so each QuickEntry flag property is re-read.
            OnPropertyChanged(string.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Recomputed on each read from the proxy's attributes.
        /// </summary>
        private List<Guid> EnumeratedAttributeIds => ClientProxy.AttributesById.Values.Where(a => a.IsEnumerated).Select(a => a.Id).ToList();

        private Guid? QuickEntryAttributeId()
        {
            // The first filter on AttributeId that is not negated.
            var filter = PredicateDefinition.Filters?.FirstOrDefault(f => f.Property.Name == nameof(IViewEnumerationValue.AttributeId) && (f.FilterOperation & FilterOperation.Negate) == 0);
            // A single Guid is used as is, and a Guid list gives its first element; anything else
            // gives null.
            return filter?.FilterParameter as Guid? ?? (filter?.FilterParameter as IEnumerable<Guid>)?.Cast<Guid?>().FirstOrDefault();
        }

        public async Task QuickEntryAsync(string text)
        {
            // When quick entry is available, UpdateQuickEntryAvailabilityAsync has found an
            // attribute id for list values, which the last branch below relies on.
            if (!QuickEntryAvailable)
                throw new InvalidOperationException(Text.ViewQuickEntryNotAvailableException);
            var id = Guid.NewGuid();
            ChangeSet changeSet;
            if (typeof(TEntity) == typeof(IViewItem))
            {
                // A temporary item receives the typed name, and ApplyQuickEntryInference fills in
                // attribute values implied by the filters.
                var item = new ViewItem(ClientProxy, id, text, null, null, null);
                PredicateDefinition.ApplyQuickEntryInference(item);
                // Values are keyed by attribute and the new id; a text value for the same
                // attribute overwrites an enumerated one.
                var values = item.EnumeratedValues.ToDictionary(v => new AttributeObjectCompositeKey(v.Key, id), v => (object)v.Value);
                foreach (var value in item.TextValues)
                    values[new AttributeObjectCompositeKey(value.Key, id)] = value.Value;
                changeSet = new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [id] = new Item(item.Name, item.Notes) }, createOrUpdateAttributeValues: values);
            }
            else if (typeof(TEntity) == typeof(IViewPerson))
                changeSet = new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [id] = new Person(text) });
            else
                changeSet = new ChangeSet(createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>> { [id] = new AttributeCorrelation<EnumerationValue>(QuickEntryAttributeId().Value, new EnumerationValue(text)) });
            // The new entity exists only once the change set is applied through the proxy.
            await ClientProxy.ApplyChangeSetAsync(changeSet).ConfigureAwait(false);
        }

        public async Task<IEditableQuickEntrySpecificationResolution<TEntity>> ResolveQuickEntryAttributeSpecificationRequiredAsync()
        {
            // Only views of list values resolve this flag.
            if (typeof(TEntity) != typeof(IViewEnumerationValue))
                throw new InvalidOperationException(Text.ViewResolveQuickEntryAttributeSpecificationRequiredException);
            var resolution = new EditableQuickEntrySpecificationResolution<TEntity>();
            // The resolution edits the AttributeId filter and offers enumerated attributes.
            await resolution.InitializeAsync(ClientProxy, this, typeof(IViewEnumerationValue).GetRuntimeProperty(nameof(IViewEnumerationValue.AttributeId)), EditableEntityType.Attribute | EditableEntityType.Enumerated).ConfigureAwait(false);
            return resolution;
        }

        public Task ResolveQuickEntryQuickEntryFilterAsync() => ResolveAsync(p => p.ResolveQuickEntryQuickEntryFilter(EnumeratedAttributeIds));
        public Task ResolveQuickEntryUnenterableFilterAsync() => ResolveAsync(p => p.ResolveQuickEntryUnenterableFilter(EnumeratedAttributeIds));
        public Task ResolveQuickEntryAmbiguousFilterAsync() => ResolveAsync(p => p.ResolveQuickEntryAmbiguousFilter());
        public Task ResolveQuickEntrySearchTextSpecifiedAsync() => ClearSearchTextAsync();

        private Task ResolveAsync(Action<PredicateDefinition<TEntity>> resolve)
        {
            // Works on a clone so the current definition is not changed in place, then runs the
            // full apply path.
            var predicateDefinition = PredicateDefinition.Clone();
            resolve(predicateDefinition);
            return SetPredicateDefinitionAsync(predicateDefinition);
        }

        #endregion
    }
}
