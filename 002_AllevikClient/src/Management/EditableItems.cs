/*
 * Builds an editable view over one or more items, or over a new item when no ids are given, and
 * writes the edits back as a single merged change set. CreateAsync constructs the object and runs
 * InitializeAsync, which reads a snapshot and fills each field with the value shared by all items,
 * marking a field as not set when the items disagree. The initial values and set flags are kept,
 * so CommitChangesAsync can send only fields that were edited or were mixed at the start.
 * Assignment state and person lists are recomputed when the proxy reports admin or managed-people
 * changes, until Dispose removes that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Allevik.Entities;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Allevik.Transport;
using Allevik.Client.Localization;

namespace Allevik.Client.Management
{
    /// <summary>
    /// Edits the name, notes, per-person interest dates and attribute values of a group of items,
    /// tracking for each field whether it holds a common value.
    /// </summary>
    public class EditableItems
        : IEditableItems, IWrapped<EditableItems>, IDisposable, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Concrete proxy taken from the interface's WrapTarget and used for every later call,
        /// including event subscription and unsubscription.
        /// </summary>
        private ClientProxy ClientProxy;

        /// <summary>
        /// The edited item ids; when creating, a single freshly generated id.
        /// </summary>
        private Guid[] ItemIds;

        /// <summary>
        /// Values as loaded, compared on commit to detect edits.
        /// </summary>
        private string InitialName;
        private string InitialNotes;
        private TimeSpan InitialEstimate;
        private Nullable<DateTime> InitialDue;
        private Nullable<DateTime> InitialComplete;

        /// <summary>
        /// Whether each field held one common value when loaded; false means the items disagreed.
        /// </summary>
        private bool NameWasSet;
        private bool NotesWereSet;
        private bool EstimateWasSet;
        private bool DueWasSet;
        private bool CompleteWasSet;

        /// <summary>
        /// Set only when creating, so the item is written on commit even if name and notes were
        /// never touched.
        /// </summary>
        private bool ForceItemCreateOrUpdate;

        #endregion

        #region Construction

        private EditableItems()
        {

        }

        /// <summary>
        /// Must complete before the object is used, which CreateAsync ensures; every later member
        /// relies on the fields and collections it fills.
        /// </summary>
        private async Task InitializeAsync(IClientProxy clientProxy, params Guid[] itemIds)
        {
            // Computed before the ids are replaced below, since afterwards the array always holds
            // one id.
            IsCreating = itemIds == null || !itemIds.Any();

            if (itemIds == null || itemIds.Length == 0)
            {
                itemIds = new Guid[] { Guid.NewGuid() };
                ForceItemCreateOrUpdate = true;
            }

            // Stores the concrete proxy, while clientProxy itself is still used for the snapshot,
            // person id and wrapping below.
            ClientProxy = clientProxy.WrapTarget;
            ItemIds = itemIds;

            // Each field starts as set; it becomes unset only when the items show more than one
            // distinct value.
            _NameIsSet = true;
            _NotesAreSet = true;
            _EstimateIsSet = true;
            _DueIsSet = true;
            _CompleteIsSet = true;

            // After this await the code may continue off the caller's context because of
            // ConfigureAwait(false).
            var snapshot = await clientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

            var items = new List<Item>();
            // Ids missing from the snapshot are skipped, so a new item contributes no values and
            // every field keeps its default and stays set.
            foreach (var itemId in itemIds)
            {
                Item item;
                if (snapshot.Items.TryGetValue(itemId, out item))
                    items.Add(item);
            }

            // Example: names "A" and "A" give one distinct value, so Name becomes "A"; names "A"
            // and "B" give two, so Name stays null and NameIsSet becomes false.
            var nameValues = items.Select((Item i) => i.Name).Distinct().ToList();
            if (nameValues.Count == 1)
                _Name = nameValues[0];
            else if (nameValues.Count > 1)
                _NameIsSet = false;
            // Stored after the decision above, so a mixed field records its default value together
            // with a false flag.
            InitialName = _Name;
            NameWasSet = _NameIsSet;

            var notesValues = items.Select((Item i) => i.Notes).Distinct().ToList();
            if (notesValues.Count == 1)
                _Notes = notesValues[0];
            else if (notesValues.Count > 1)
                _NotesAreSet = false;
            InitialNotes = _Notes;
            NotesWereSet = _NotesAreSet;

            // Only interests of the current person are read; items without such an interest add
            // nothing, so one item at 1 hour and one with no interest still yield a common 1 hour
            // estimate.
            var interests = snapshot.Interests.Values.Where((ItemPersonCorrelation<Interest> i) => itemIds.Contains(i.ItemId) && i.PersonId == clientProxy.PersonId).Select((ItemPersonCorrelation<Interest> i) => i.CorrelatedEntity).ToList();

            // A single distinct null estimate leaves _Estimate at TimeSpan.Zero while
            // EstimateIsSet stays true.
            var estimateValues = interests.Select((Interest i) => i.Estimate).Distinct().ToList();
            if (estimateValues.Count == 1)
            {
                var estimate = estimateValues[0];
                // A single null date leaves the field null and still set.
                if (estimate.HasValue)
                    _Estimate = estimateValues[0].Value;
            }
            else if (estimateValues.Count > 1)
                _EstimateIsSet = false;
            InitialEstimate = _Estimate;
            EstimateWasSet = _EstimateIsSet;

            var dueValues = interests.Select((Interest i) => i.Due).Distinct().ToList();
            if (dueValues.Count == 1)
            {
                var due = dueValues[0];
                if (due.HasValue)
                    _Due = new System.Nullable<DateTime>(dueValues[0].Value);
            }
            else if (dueValues.Count > 1)
                _DueIsSet = false;
            InitialDue = _Due;
            DueWasSet = _DueIsSet;

            var completeValues = interests.Select((Interest i) => i.Complete).Distinct().ToList();
            if (completeValues.Count == 1)
            {
                var complete = completeValues[0];
                if (complete.HasValue)
                    _Complete = new Nullable<DateTime>(completeValues[0].Value);
            }
            else if (completeValues.Count > 1)
                _CompleteIsSet = false;
            InitialComplete = _Complete;
            CompleteWasSet = _CompleteIsSet;

            var attributeValues = new List<IEditableAttributeValue>();

            // Attributes are ordered by name so the resulting list has a stable display order.
            foreach (var attribute in snapshot.Attributes.OrderBy(a => a.Value.Name))
            {
                EditableAttributeValue av = new EditableAttributeValue();
                await av.InititalizeAsync(clientProxy.WrapTarget).ConfigureAwait(false);
                // Marked as set first; only disagreement among the items clears the flag below.
                av.IsSet = true;

                IEditableAttributeValue attributeValue = ClientProxy.WrapEditableAttributeValue(av);
                // First throws if the attribute's id is not among AvailableAttributes.
                attributeValue.Attribute = attributeValue.AvailableAttributes.First((IBindableGuidEntity a) => a.Id == attribute.Key);

                var values = new List<object>();
                // A missing value counts as null, so one item with a value and one without give
                // two distinct values and make the attribute mixed.
                foreach (var itemId in itemIds)
                {
                    object value;
                    if (snapshot.AttributeValues.TryGetValue(new AttributeObjectCompositeKey(attribute.Key, itemId), out value))
                        values.Add(value);
                    else
                        values.Add(null);
                }
                // One distinct null leaves the attribute empty but still set.
                var distinctValues = values.Distinct().ToList();
                if (distinctValues.Count == 1 && distinctValues[0] != null)
                {
                    // Enumeration values are stored as the Guid of the chosen entry and resolved
                    // against the available entries.
                    if (attribute.Value.IsEnumeration)
                        attributeValue.EnumerationValue = attributeValue.AvailableEnumerationValues.First((IBindableGuidEntity ev) => ev.Id == (Guid)distinctValues[0]);
                    else
                        attributeValue.Value = distinctValues[0];
                }
                else if (distinctValues.Count > 1)
                    attributeValue.IsSet = false;

                // Records the loaded state so CommitChangesAsync can compare InitialValue and
                // WasSet against later edits.
                attributeValue.WrapTarget.SetInitials();
                attributeValues.Add(attributeValue);
            }
            // Lists are bound to ClientProxy.Owner with Post mode, so the later changes made by
            // RefreshAssignmentAsync go through these synchronized collections.
            _AttributeValues = new SynchronizedObservableCollection<IEditableAttributeValue>(ClientProxy.Owner, attributeValues, SynchronizationMode.Post);

            _AvailablePeople = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, SynchronizationMode.Post);
            _People = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, SynchronizationMode.Post);
            // Assignment is only offered when several users exist and a new item is being created;
            // otherwise both person lists stay empty until a proxy change triggers a refresh.
            if (ClientProxy.UserMode == UserMode.Multiple && IsCreating)
                await RefreshAssignmentAsync().ConfigureAwait(false);

            // Subscribed last, after the collections RefreshAssignmentAsync uses already exist.
            ClientProxy.PropertyChanged += ClientProxy_PropertyChanged;
        }

        ~EditableItems()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose unsubscribes; the finalizer path does nothing because the event
        /// source is another managed object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                ClientProxy.PropertyChanged -= ClientProxy_PropertyChanged;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// async void, so an exception thrown by RefreshAssignmentAsync is not returned to the
        /// proxy that raised the event.
        /// </summary>
        private async void ClientProxy_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsAdmin":
                case "ManagedPersonIds":
                    await RefreshAssignmentAsync().ConfigureAwait(false);
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Implementations

        private string _Name;
        /// <summary>
        /// Like the other setters here, assigning always raises PropertyChanged, even when the
        /// value does not change.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        private string _Notes;
        public string Notes
        {
            get { return _Notes; }
            set
            {
                _Notes = value;
                OnPropertyChanged("Notes");
            }
        }

        private TimeSpan _Estimate;
        public TimeSpan Estimate
        {
            get { return _Estimate; }
            set
            {
                _Estimate = value;
                OnPropertyChanged("Estimate");
            }
        }

        private Nullable<DateTime> _Due;
        public Nullable<DateTime> Due
        {
            get { return _Due; }
            set
            {
                _Due = value;
                OnPropertyChanged("Due");
            }
        }

        private Nullable<DateTime> _Complete;
        public Nullable<DateTime> Complete
        {
            get { return _Complete; }
            set
            {
                _Complete = value;
                OnPropertyChanged("Complete");
            }
        }

        /// <summary>
        /// False means the items had different values; setting it true makes commit write the
        /// current value to all items.
        /// </summary>
        private bool _NameIsSet;
        public bool NameIsSet
        {
            get { return _NameIsSet; }
            set
            {
                _NameIsSet = value;
                OnPropertyChanged("NameIsSet");
            }
        }

        private bool _NotesAreSet;
        public bool NotesAreSet
        {
            get { return _NotesAreSet; }
            set
            {
                _NotesAreSet = value;
                OnPropertyChanged("NotesAreSet");
            }
        }

        private bool _EstimateIsSet;
        public bool EstimateIsSet
        {
            get { return _EstimateIsSet; }
            set
            {
                _EstimateIsSet = value;
                OnPropertyChanged("EstimateIsSet");
            }
        }

        private bool _DueIsSet;
        public bool DueIsSet
        {
            get { return _DueIsSet; }
            set
            {
                _DueIsSet = value;
                OnPropertyChanged("DueIsSet");
            }
        }

        private bool _CompleteIsSet;
        public bool CompleteIsSet
        {
            get { return _CompleteIsSet; }
            set
            {
                _CompleteIsSet = value;
                OnPropertyChanged("CompleteIsSet");
            }
        }

        private SynchronizedObservableCollection<IEditableAttributeValue> _AttributeValues;
        /// <summary>
        /// Returns a new read-only wrapper on each access over the same underlying list.
        /// </summary>
        public ReadOnlyObservableCollection<IEditableAttributeValue> AttributeValues
        {
            get { return new ReadOnlyObservableCollection<IEditableAttributeValue>(_AttributeValues); }
        }

        public bool IsCreating { get; private set; }

        private bool _IsAssignmentPossible;
        public bool IsAssignmentPossible
        {
            get { return _IsAssignmentPossible; }
            private set
            {
                _IsAssignmentPossible = value;
                OnPropertyChanged("IsAssignmentPossible");
            }
        }

        private bool _IsAssignmentRequired;
        public bool IsAssignmentRequired
        {
            get { return _IsAssignmentRequired; }
            private set
            {
                _IsAssignmentRequired = value;
                OnPropertyChanged("IsAssignmentRequired");
            }
        }

        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailablePeople;
        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople
        {
            get { return new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailablePeople); }
        }

        private SynchronizedObservableCollection<IBindableGuidEntity> _People;
        /// <summary>
        /// Exposed as a writable collection so selected people can be added; commit reads it to
        /// create assignment interests.
        /// </summary>
        public SynchronizedObservableCollection<IBindableGuidEntity> People
        {
            get { return _People; }
        }

        private bool _StartTimingOnCreate;
        public bool StartTimingOnCreate
        {
            get { return _StartTimingOnCreate; }
            set
            {
                _StartTimingOnCreate = value;
                OnPropertyChanged("StartTimingOnCreate");
            }
        }

        /// <summary>
        /// Returns this object itself, satisfying IWrapped for code that receives only the wrapper.
        /// </summary>
        public EditableItems WrapTarget
        {
            get { return this; }
        }

        /// <summary>
        /// Builds a bindable entry from the person's name in PeopleById, wrapped by the proxy.
        /// </summary>
        private IBindableGuidEntity WrapEntityToBindable(Guid id)
        {
            return ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(id, ClientProxy.PeopleById[id].Name));
        }

        /// <summary>
        /// With no managed ids, every person counts as not managed.
        /// </summary>
        private bool IsNotManagedPerson(IBindableGuidEntity e)
        {
            return ClientProxy.ManagedPersonIds == null || !ClientProxy.ManagedPersonIds.Contains(e.Id);
        }

        /// <summary>
        /// Keeps AvailablePeople in line with the proxy's managed ids and drops any selected person
        /// who is no longer managed.
        /// </summary>
        private async Task RefreshAssignmentAsync()
        {
            // Example: a non-admin with no managed people, or any editor of existing items, cannot
            // assign.
            IsAssignmentPossible = IsCreating && (ClientProxy.IsAdmin || (ClientProxy.ManagedPersonIds != null && ClientProxy.ManagedPersonIds.Any()));
            if (IsAssignmentPossible)
            {
                // Admins never need to assign; other users must assign only when the team agent
                // forbids members to create items.
                bool isAssignmentRequired = !ClientProxy.IsAdmin;
                if (isAssignmentRequired)
                {
                    var teamAgent = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);
                    isAssignmentRequired = !teamAgent.MembersCanCreateItems;
                }
                IsAssignmentRequired = isAssignmentRequired;

                if (ClientProxy.ManagedPersonIds != null)
                {
                    // Adds only ids not yet listed; the name order applies to each added batch,
                    // which is appended after existing entries.
                    foreach (IBindableGuidEntity e in ClientProxy.ManagedPersonIds.Except(_AvailablePeople.Select((IBindableGuidEntity e) => e.Id)).Select(WrapEntityToBindable).OrderBy((IBindableGuidEntity bge) => bge.Name).ToList())
                        _AvailablePeople.Add(e);
                }
                // Removal also clears the person from People, so a selection cannot outlive the
                // person's managed status.
                foreach (IBindableGuidEntity e in _AvailablePeople.Where(IsNotManagedPerson).ToList())
                {
                    _AvailablePeople.Remove(e);
                    _People.Remove(e);
                }
            }
            else
            {
                // When assignment is impossible, both lists are emptied, so commit creates no
                // assignment interests.
                IsAssignmentRequired = false;

                _AvailablePeople.Clear();
                _People.Clear();
            }
        }

        /// <summary>
        /// Reads a fresh snapshot, builds one change set per concern, merges them, applies the
        /// result and returns the ids of affected items.
        /// </summary>
        public async Task<IEnumerable<Guid>> CommitChangesAsync()
        {
            // Checked before any change is built, so nothing is applied when a required assignment
            // is missing.
            if (IsAssignmentRequired && !_People.Any())
                throw new FunctionalException(Localization.Text.EditableItemsAssignmentRequiredMessage, Localization.Text.EditableItemsAssignmentRequiredCaption);

            ChangeSet changeSet;

            var personId = ClientProxy.PersonId;
            var transactor = ClientProxy.ChangeApplicationListener;
            // A new snapshot is taken, so values unchanged by this editor come from the current
            // state rather than from load time.
            var snapshot = await transactor.SnapshotAsync().ConfigureAwait(false);

            // Same person filter as in InitializeAsync, kept as key-value pairs so existing
            // interest ids can be reused.
            var interests = snapshot.Interests.Where(i => ItemIds.Contains(i.Value.ItemId) && i.Value.PersonId == personId).ToList();

            // A field counts as edited when it is set and either differs from its loaded value or
            // was mixed when loaded; setting a mixed field to its old default still writes it.
            if ((_EstimateIsSet && (_Estimate != InitialEstimate || !EstimateWasSet))
                || (_DueIsSet && (_Due != InitialDue || !DueWasSet))
                || (_CompleteIsSet && (_Complete != InitialComplete || !CompleteWasSet)))
            {
                var interestSet = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();

                foreach (var itemId in ItemIds)
                {
                    // With no match this yields the default pair, whose Key is Guid.Empty; the
                    // checks below use that as "no interest yet".
                    var interest = interests.FirstOrDefault(i => i.Value.ItemId == itemId);
                    // A new interest takes the edited value even when the field is mixed; an
                    // existing one keeps its own value unless the field is set.
                    TimeSpan? estimate = (_EstimateIsSet || interest.Key == Guid.Empty)
                        ? _Estimate.ApplyGranularity(TemporalGranularity.Second)
                        : interest.Value.CorrelatedEntity.Estimate;
                    // Dates and estimates are cut to whole seconds; a zero estimate is stored as
                    // null.
                    interestSet.Add(
                        interest.Key == Guid.Empty ? Guid.NewGuid() : interest.Key,
                        new ItemPersonCorrelation<Interest>(
                            itemId,
                            personId,
                            new Interest
                            {
                                Complete = (_CompleteIsSet || interest.Key == Guid.Empty) ? _Complete.ApplyGranularity(TemporalGranularity.Second) : interest.Value.CorrelatedEntity.Complete,
                                Due = (_DueIsSet || interest.Key == Guid.Empty) ? _Due.ApplyGranularity(TemporalGranularity.Second) : interest.Value.CorrelatedEntity.Due,
                                Estimate = (estimate.HasValue && estimate.Value == TimeSpan.Zero) ? default(TimeSpan?) : estimate
                            }
                        )
                    );
                }
                changeSet = new ChangeSet(createOrUpdateInterests: interestSet);
            }
            else
                changeSet = null;

            // Keys to write and keys to delete are gathered apart and passed as separate parts of
            // one change set.
            var attributeValues = new Dictionary<AttributeObjectCompositeKey, object>();
            var attributeClears = new HashSet<AttributeObjectCompositeKey>();
            foreach (var attribute in snapshot.Attributes)
            {
                // Attributes with no editor entry, or whose editor has no attribute chosen, are
                // skipped.
                var av = _AttributeValues.FirstOrDefault((IEditableAttributeValue bav) => (bav.Attribute != null) ? (bav.Attribute.Id == attribute.Key) : false);
                if (av != null && av.IsSet)
                {
                    // Unchanged attributes that were common at load are left out; mixed ones are
                    // written once set.
                    if (av.WrapTarget.InitialValue != av.Value || !av.WrapTarget.WasSet)
                    {
                        foreach (var itemId in ItemIds)
                        {
                            var key = new AttributeObjectCompositeKey(attribute.Key, itemId);

                            object value;
                            if (!snapshot.AttributeValues.TryGetValue(key, out value))
                                value = null;

                            // An enumeration counts as empty when its chosen id is Guid.Empty;
                            // other values are cast to string and count as empty when blank.
                            var isNullable = (av != null) ? ((attribute.Value.IsEnumeration && av.EnumerationValue.Id == Guid.Empty) || (!attribute.Value.IsEnumeration && string.IsNullOrWhiteSpace((string)av.Value))) : true;
                            // Empty values turn into deletes only for keys that currently hold a
                            // value, so clearing an unset attribute produces no change.
                            if (!isNullable)
                                attributeValues.Add(key, attribute.Value.IsEnumeration ? (object)av.EnumerationValue.Id : av.Value);
                            else if (value != null && isNullable)
                                attributeClears.Add(key);
                        }
                    }
                }
            }
            // Built even when both parts are null, in which case it is passed to Merge with
            // nothing to apply.
            var attributeValueChangeSet = new ChangeSet(
                createOrUpdateAttributeValues: (attributeValues.Count > 0) ? attributeValues : null,
                deleteAttributeValues: (attributeClears.Count > 0) ? attributeClears.ToList() : null
            );

            ChangeSet itemChangeSet;

            // Runs when creating, or when name or notes were edited or were mixed, following the
            // same rule as the interest fields.
            if (ForceItemCreateOrUpdate || ((_NameIsSet && (_Name != InitialName || !NameWasSet)) || (_NotesAreSet && (_Notes != InitialNotes || !NotesWereSet))))
            {
                var itemSet = new Dictionary<Guid, Item>();

                foreach (var itemId in ItemIds)
                {
                    Item item;
                    if (!snapshot.Items.TryGetValue(itemId, out item))
                        item = null;
                    // Unset fields keep each item's own name or notes; for an item missing from
                    // the snapshot the edited values are used.
                    itemSet.Add(itemId, new Item(name: _NameIsSet || item == null ? _Name : item.Name, notes: _NotesAreSet || item == null ? _Notes : item.Notes));
                }
                itemChangeSet = new ChangeSet(createOrUpdateItems: itemSet);
            }
            else
                itemChangeSet = null;

            ChangeSet assignmentChangeSet;

            // Each selected person gets an empty interest on the item under a new id, which
            // assigns the item to them.
            if (IsAssignmentPossible && _People?.Any() == true)
            {
                // Assignment is only possible while creating, when there is exactly one id.
                var itemId = ItemIds.First();
                assignmentChangeSet = new ChangeSet(
                        createOrUpdateInterests: _People.ToDictionary(
                            (IBindableGuidEntity e) => Guid.NewGuid(),
                            (IBindableGuidEntity e) => new ItemPersonCorrelation<Interest>(itemId, e.Id, new Interest())
                        )
                    );
            }
            else
                assignmentChangeSet = null;

            ChangeSet startTimingChangeSet;
            ChangeSet stopTimingChangeSet;
            // Timing starts only for a single new item that is not being handed to other people.
            if (IsCreating && StartTimingOnCreate && ItemIds.Length == 1)
            {
                if (!IsAssignmentPossible || _People?.Any() != true)
                {
                    var newPeriodId = Guid.NewGuid();
                    // The new period starts and ends at the same second; its id is also passed in
                    // a later argument of the change set.
                    var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
                    startTimingChangeSet = new ChangeSet(
                        null, null, null, null, null, null,
                        new Dictionary<Guid, ItemPersonCorrelation<Period>>
                        {
                            [newPeriodId] = new ItemPersonCorrelation<Period>(ItemIds[0], personId, new Period(now, now))
                        },
                        null, null, null, null, null, null, null,
                        new[] { newPeriodId },
                        null
                    );

                    // Looks for a period of this person that is timing now; default(Guid) below
                    // means none was found.
                    var timingPeriodId = snapshot.PeriodsTiming.FirstOrDefault(
                        pt => snapshot.Periods[pt].PersonId == personId
                   );
                    if (timingPeriodId != default(Guid))
                    {
                        // The running period is cloned, ended at the same second the new one
                        // starts, and its id passed in the last argument.
                        var newPeriod = snapshot.Periods[timingPeriodId].Clone();
                        newPeriod.CorrelatedEntity.End = now;
                        stopTimingChangeSet = new ChangeSet(
                            null, null, null, null, null, null,
                            new Dictionary<Guid, ItemPersonCorrelation<Period>>
                            {
                                [timingPeriodId] = newPeriod
                            },
                            null, null, null, null, null, null, null, null,
                            new[] { timingPeriodId }
                        );
                    }
                    else
                        stopTimingChangeSet = null;
                }
                else
                {
                    startTimingChangeSet = null;
                    stopTimingChangeSet = null;
                }
            }
            else
            {
                startTimingChangeSet = null;
                stopTimingChangeSet = null;
            }

            // Null parts are passed as well; the interest part from above is merged into the
            // reused changeSet variable.
            changeSet = ChangeSet.Merge(
                itemChangeSet,
                changeSet,
                attributeValueChangeSet,
                assignmentChangeSet,
                startTimingChangeSet,
                stopTimingChangeSet
            );

            // Applying runs on the thread pool so the awaited work does not run on the caller's
            // context.
            await Task.Run(async () =>
                {
                    // The proxy may return a different change set, and the returned ids are read
                    // from that one.
                    changeSet = await ClientProxy.GuaranteeVisibilityOfCreatedItemsAsync(changeSet).ConfigureAwait(false);

                    await transactor.ApplyChangesAsync(changeSet).ConfigureAwait(false);
                }
            ).ConfigureAwait(false);

            // Deletions are not included; for a new item assigned to two people, every part names
            // the same item, so one id is returned.
            var ids = new HashSet<Guid>();
            if (changeSet.CreateOrUpdateItems != null)
                ids.UnionWith(changeSet.CreateOrUpdateItems.Keys);
            if (changeSet.CreateOrUpdateInterests != null)
                ids.UnionWith(changeSet.CreateOrUpdateInterests.Values.Select((ItemPersonCorrelation<Interest> i) => i.ItemId));
            if (changeSet.CreateOrUpdateAttributeValues != null)
                ids.UnionWith(changeSet.CreateOrUpdateAttributeValues.Keys.Select((AttributeObjectCompositeKey k) => k.ObjectId));
            return ids;
        }

        /// <summary>
        /// The only way to obtain an instance: the constructor is private and initialization must
        /// finish before wrapping.
        /// </summary>
        public static async Task<IEditableItems> CreateAsync(IClientProxy clientProxy, params Guid[] itemIds)
        {
            EditableItems editableItems = new EditableItems();
            await editableItems.InitializeAsync(clientProxy, itemIds).ConfigureAwait(false);

            // Callers receive the proxy's wrapper, whose WrapTarget leads back to this object.
            return clientProxy.WrapTarget.WrapEditableItems(editableItems);
        }

        #endregion
    }
}
