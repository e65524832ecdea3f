/*
 * Reads one snapshot to fill the available items and people, preselects the items and people of
 * the given interests, and derives each editable field from their values. With ids, the interests
 * stay tied to their own item and person, and commit rewrites only those still present. Without
 * ids, commit covers every pair of a selected item and a selected person, reusing the interest
 * that already exists for a pair or making a new one. An unset field keeps each interest's stored
 * value. Instances must come from CreateAsync, since only InitializeAsync fills the fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Entities;

namespace Allevik.Client.Management
{
    /// <summary>
    /// Edit state for interests. Given ids, it edits those interests and their items and people
    /// are locked; given none, it creates an interest for each chosen item and person that lacks
    /// one. As in EditableItems, a field whose loaded values disagree starts unset, and commit
    /// writes only the set fields.
    /// </summary>
    public class EditableInterests : IEditableInterests, IWrapped<EditableInterests>, INotifyPropertyChanged
    {
        #region Fields

        private ClientProxy ClientProxy;

        /// <summary>
        /// Empty rather than null after initialization; its length decides whether the correlations
        /// are locked.
        /// </summary>
        private Guid[] InterestIds;

        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableItems;
        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailablePeople;
        private SynchronizedObservableCollection<IBindableGuidEntity> _Items;
        private SynchronizedObservableCollection<IBindableGuidEntity> _People;

        #endregion

        #region Construction

        private EditableInterests()
        {

        }

        private async Task InitializeAsync(IClientProxy clientProxy, Guid[] interestIds)
        {
            ClientProxy = clientProxy.WrapTarget;
            InterestIds = interestIds ?? new Guid[0];
            CorrelationsLocked = InterestIds.Length > 0;

            var snapshot = await clientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

            // Ordered by name; with no items at all, editing is refused with a message.
            var availableItems = snapshot.Items.OrderBy(kv => kv.Value.Name).Select(kv => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(kv.Key, kv.Value.Name))).ToList();
            if (availableItems.Count == 0)
                throw new FunctionalException(Text.EditableInterestsNoItemsMessage, Text.EditableInterestsNoItemsCaption);
            _AvailableItems = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, availableItems, SynchronizationMode.Post);

            // As in EditablePeriod, Multiple mode offers only the managed people.
            var availablePeople = ClientProxy.UserMode == UserMode.Multiple
                ? (ClientProxy.ManagedPersonIds ?? Enumerable.Empty<Guid>()).Select(id => new KeyValuePair<Guid, Person>(id, snapshot.People[id]))
                : snapshot.People;
            _AvailablePeople = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, availablePeople.OrderBy(kv => kv.Value.Name).Select(kv => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(kv.Key, kv.Value.Name))), SynchronizationMode.Post);

            // Ids no longer in the snapshot are dropped here and again at commit.
            var interests = InterestIds.Where(snapshot.Interests.ContainsKey).Select(id => snapshot.Interests[id]).ToList();
            // Preselected from the available entries, so selected entries are the very instances
            // that are offered.
            _Items = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, _AvailableItems.Where(i => interests.Any(c => c.ItemId == i.Id)), SynchronizationMode.Post);
            _People = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, _AvailablePeople.Where(p => interests.Any(c => c.PersonId == p.Id)), SynchronizationMode.Post);

            // The number of distinct values sets the start state: none or one means set, more
            // means unset. Example: estimates of 1 h and 2 h give two values, so EstimateIsSet is
            // false and Estimate shows zero; with no interests, every field is set and empty.
            var estimates = interests.Select(i => i.CorrelatedEntity.Estimate).Distinct().ToList();
            _EstimateIsSet = estimates.Count <= 1;
            // A missing estimate shows as zero; commit turns zero back into no estimate.
            _Estimate = estimates.Count == 1 ? estimates[0] ?? TimeSpan.Zero : TimeSpan.Zero;
            var dues = interests.Select(i => i.CorrelatedEntity.Due).Distinct().ToList();
            _DueIsSet = dues.Count <= 1;
            _Due = dues.Count == 1 ? dues[0] : null;
            var completes = interests.Select(i => i.CorrelatedEntity.Complete).Distinct().ToList();
            _CompleteIsSet = completes.Count <= 1;
            _Complete = completes.Count == 1 ? completes[0] : null;
        }

        public static async Task<IEditableInterests> CreateAsync(IClientProxy clientProxy, params Guid[] interestIds)
        {
            var editableInterests = new EditableInterests();
            await editableInterests.InitializeAsync(clientProxy, interestIds).ConfigureAwait(false);
            return clientProxy.WrapTarget.WrapEditableInterests(editableInterests);
        }

        #endregion

        #region Event Handling

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion

        #region Implementations

        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableItems => new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableItems);
        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople => new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailablePeople);
        public SynchronizedObservableCollection<IBindableGuidEntity> Items => _Items;
        public SynchronizedObservableCollection<IBindableGuidEntity> People => _People;
        public bool CorrelationsLocked { get; private set; }

        private TimeSpan _Estimate;
        public TimeSpan Estimate { get => _Estimate; set { _Estimate = value; OnPropertyChanged(nameof(Estimate)); } }

        private DateTime? _Due;
        public DateTime? Due { get => _Due; set { _Due = value; OnPropertyChanged(nameof(Due)); } }

        private DateTime? _Complete;
        public DateTime? Complete { get => _Complete; set { _Complete = value; OnPropertyChanged(nameof(Complete)); } }

        private bool _EstimateIsSet;
        public bool EstimateIsSet { get => _EstimateIsSet; set { _EstimateIsSet = value; OnPropertyChanged(nameof(EstimateIsSet)); } }

        private bool _DueIsSet;
        public bool DueIsSet { get => _DueIsSet; set { _DueIsSet = value; OnPropertyChanged(nameof(DueIsSet)); } }

        private bool _CompleteIsSet;
        public bool CompleteIsSet { get => _CompleteIsSet; set { _CompleteIsSet = value; OnPropertyChanged(nameof(CompleteIsSet)); } }

        public EditableInterests WrapTarget => this;

        /// <summary>
        /// Ignored while the correlations are locked.
        /// </summary>
        public void SelectItems(params Guid[] itemIds) => Select(_AvailableItems, _Items, itemIds);

        public void SelectPeople(params Guid[] peopleIds) => Select(_AvailablePeople, _People, peopleIds);

        private void Select(IEnumerable<IBindableGuidEntity> available, SynchronizedObservableCollection<IBindableGuidEntity> selected, Guid[] ids)
        {
            if (CorrelationsLocked)
                return;
            // Only adds: ids that are not offered or are already selected are ignored, and nothing
            // is removed here.
            foreach (var entity in available.Where(e => ids.Contains(e.Id)).Except(selected).ToList())
                selected.Add(entity);
        }

        public async Task CommitChangesAsync()
        {
            // Both lists need an entry even when locked, where they hold only the preselection.
            if (!_Items.Any())
                throw new FunctionalException(Text.EditableInterestsNoSelectedItemsMessage, Text.EditableInterestsNoSelectedItemsCaption);
            if (!_People.Any())
                throw new FunctionalException(Text.EditableInterestsNoSelectedPeopleMessage, Text.EditableInterestsNoSelectedPeopleCaption);

            // A fresh snapshot, so interests changed since loading are seen.
            var snapshot = await ClientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            // The interests to write: the given ones, or one per chosen item and person, reusing
            // the key of an interest that already exists.
            var targets = CorrelationsLocked
                ? InterestIds.Where(snapshot.Interests.ContainsKey).Select(id => (id, snapshot.Interests[id].ItemId, snapshot.Interests[id].PersonId))
                : _Items.SelectMany(i => _People.Select(p => (snapshot.Interests.FirstOrDefault(kv => kv.Value.ItemId == i.Id && kv.Value.PersonId == p.Id).Key, i.Id, p.Id)))
                    .Select(t => (t.Item1 == Guid.Empty ? Guid.NewGuid() : t.Item1, t.Item2, t.Item3));

            // Example for the unlocked case: two items and three people give six entries. A pair
            // with an interest keeps its id, and a pair without one gets a new id, because a
            // missing match yields Guid.Empty. Since targets is lazy, each new id is made once as
            // this loop reads it.
            var changes = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
            foreach (var (id, itemId, personId) in targets)
            {
                // A new interest starts from Interest's defaults, so its unset fields take those
                // values.
                var existing = snapshot.Interests.TryGetValue(id, out var correlation) ? correlation.CorrelatedEntity : new Interest();
                // Values are cut to whole seconds before writing.
                var estimate = _EstimateIsSet ? _Estimate.ApplyGranularity(TemporalGranularity.Second) : existing.Estimate;
                changes.Add(id, new ItemPersonCorrelation<Interest>(itemId, personId, new Interest(
                    _CompleteIsSet ? _Complete.ApplyGranularity(TemporalGranularity.Second) : existing.Complete,
                    _DueIsSet ? _Due.ApplyGranularity(TemporalGranularity.Second) : existing.Due,
                    estimate == TimeSpan.Zero ? null : estimate)));
            }
            // All interests go in one change set, as its only non-null part.
            await ClientProxy.ApplyChangeSetAsync(new ChangeSet(null, null, null, changes)).ConfigureAwait(false);
        }

        #endregion
    }
}
