/*
 * Builds an editable, data-bindable copy of one time period from a snapshot of the client's change
 * listener, and turns the edits back into a change set. CreateAsync makes the object, awaits
 * InitializeAsync to fill the item and person choices and the start, end and duration, then has
 * the proxy wrap it. The Start, End and Duration setters keep the three values consistent and
 * raise a notification for each field they change. While the period is timing, a one-second timer
 * moves End forward, and the End and Duration setters do nothing. CommitChangesAsync checks the
 * values through GetChanges and applies a change set with a single entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Entities;

namespace Allevik.Client.Management
{
	public class EditablePeriod : IEditablePeriod, IWrapped<EditablePeriod>, IDisposable, INotifyPropertyChanged
	{
		private ITimer RealTimeTimer;
		private ClientProxy ClientProxy;
		private Guid PeriodId;
		private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableItems;
		private IBindableGuidEntity _Item;
		private SynchronizedObservableCollection<IBindableGuidEntity> _AvailablePeople;
		private IBindableGuidEntity _Person;
		private bool _PersonLocked;
		private DateTime _Start;
		private DateTime _End;
		private bool _FromEnd;
		private TimeSpan _Duration;
		private bool _IsTiming;
		private string _Notes;

		private EditablePeriod() { }
		/// <summary>
		/// Item and person choices are sorted by name. A new period starts and ends at the current
		/// UTC second with zero duration. An existing period found in the snapshot replaces these
		/// values and keeps its own id.
		/// </summary>
		private async Task InitializeAsync(IClientProxy clientProxy, Guid? periodId = null, Guid? itemId = null, Guid? personId = null, bool considerTimingState = false)
		{
			ClientProxy = clientProxy.WrapTarget;

			Frame snapshot = await clientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

			List<IBindableGuidEntity> availableItems = snapshot.Items.OrderBy(kv => kv.Value.Name).Select(kv => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(kv.Key, kv.Value.Name))).ToList();
			// Editing cannot go on without at least one item, so the user gets a functional error
			// instead of an empty choice list.
			if (availableItems.Count == 0) throw new FunctionalException(Text.EditablePeriodNoItemsMessage, Text.EditablePeriodNoItemsCaption);
			_AvailableItems = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, availableItems, SynchronizationMode.Post);
			
			IEnumerable<KeyValuePair<Guid, Person>> availablePeople;
			// In Multiple user mode only the managed person ids are offered, and a null id list is
			// treated as empty; otherwise every person in the snapshot is offered.
			if (ClientProxy.UserMode == UserMode.Multiple) availablePeople = (ClientProxy.ManagedPersonIds ?? Enumerable.Empty<Guid>()).Select(id => new KeyValuePair<Guid, Person>(id, snapshot.People[id]));
			else availablePeople = snapshot.People;

			_AvailablePeople = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, availablePeople.OrderBy(kv => kv.Value.Name).Select(kv => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(kv.Key, kv.Value.Name))), SynchronizationMode.Post);
			_PersonLocked = false;
			_Start = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
			_End = _Start;
			_Duration = TimeSpan.Zero;
			_FromEnd = true;

			if (periodId != null)
			{
				if (snapshot.Periods.TryGetValue(periodId.Value, out ItemPersonCorrelation<Period> period))
				{
					PeriodId = periodId.Value;
					_Item = _AvailableItems.FirstOrDefault(i => i.Id == period.ItemId);
					_Person = _AvailablePeople.FirstOrDefault(p => p.Id == period.PersonId);
					// A stored period keeps its person, so the person choice is locked.
					_PersonLocked = true;
					_Start = period.CorrelatedEntity.Start;
					_End = period.CorrelatedEntity.End;
					_Duration = _End - _Start;
					_Notes = period.CorrelatedEntity.Notes;
					// Timing state is used only when the caller asks for it and the snapshot lists
					// this period as timing.
					_IsTiming = snapshot.PeriodsTiming.Contains(periodId.Value) && considerTimingState;
					// The callback runs right away and then every 1000 ms. It writes _End directly
					// because the End setter ignores writes while timing.
					if (_IsTiming) RealTimeTimer = Entanglement.TimerIntConstructor(state => { _End = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second); OnPropertyChanged(nameof(End)); _Duration = _End - _Start; OnPropertyChanged(nameof(Duration)); }, null, 0, 1000);
				}
			}
			else
			{
				PeriodId = Guid.NewGuid();
			}

			// Item precedence: the stored period's item, then itemId, then the first item by name.
			if (_Item == null && itemId != null) _Item = _AvailableItems.FirstOrDefault(i => i.Id == itemId.Value);
			if (_Item == null) _Item = _AvailableItems.FirstOrDefault(); // If there are any items at this point, _Item will reference one of them
			if (_Person == null && personId != null) _Person = _AvailablePeople.FirstOrDefault(p => p.Id == personId.Value);
			// Person precedence: the stored period's person, then personId, then the proxy's own
			// person. The result can still be null if none of these is offered.
			if (_Person == null) _Person = _AvailablePeople.FirstOrDefault(p => p.Id == clientProxy.PersonId);
		}
		~EditablePeriod() { Dispose(false); }
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Only the managed path stops the timer; a call from the finalizer releases nothing.
		/// </summary>
		private void Dispose(bool cleanupManagedObjects)
		{
			if (cleanupManagedObjects)
			{
				RealTimeTimer?.Dispose();
				RealTimeTimer = null;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
		protected void OnPropertyChanged(string propertyName) => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

		public Guid Id => PeriodId;
		/// <summary>
		/// Each read makes a new read-only wrapper over the same synchronized collection.
		/// </summary>
		public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableItems => new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableItems);
		public IBindableGuidEntity Item { get => _Item; set { _Item = value; OnPropertyChanged(nameof(Item)); } }
		public ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople => new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailablePeople);
		public IBindableGuidEntity Person { get => _Person; set { _Person = value; OnPropertyChanged(nameof(Person)); } }
		public bool PersonLocked => _PersonLocked;
		public DateTime Start
		{
			get => _Start;
			set
			{
				// While timing, Start is clamped to End. For example, with End at 10:00:05,
				// setting 10:00:07 re-enters with 10:00:05, which passes this check.
				if (IsTiming && value > _End) { Start = _End; return; }
				_Start = value;
				OnPropertyChanged(nameof(Start));
				// Moving Start past End pulls End along, so Duration becomes zero instead of
				// negative.
				if (_Start > _End)
				{
					_End = _Start;
					OnPropertyChanged(nameof(End));
				}
				_Duration = _End - _Start;
				OnPropertyChanged(nameof(Duration));
			}
		}
		public DateTime End
		{
			get => _End;
			set
			{
				if (IsTiming) return;
				_End = value;
				OnPropertyChanged(nameof(End));
				// Moving End before Start pulls Start back, so Duration becomes zero.
				if (_Start > _End)
				{
					_Start = _End;
					OnPropertyChanged(nameof(Start));
				}
				_Duration = _End - _Start;
				OnPropertyChanged(nameof(Duration));
			}
		}
		public bool FromEnd
		{
			get => _FromEnd;
			set
			{
				_FromEnd = value;
				OnPropertyChanged(nameof(FromEnd));
			}
		}
		public TimeSpan Duration
		{
			get => _Duration;
			set
			{
				if (IsTiming) return;
				_Duration = value;
				OnPropertyChanged(nameof(Duration));
				// FromEnd keeps End fixed. With End at 10:30 and a duration of 20 minutes, Start
				// becomes 10:10. Otherwise Start stays fixed and End moves.
				if (_FromEnd)
				{
					_Start = _End - _Duration;
					OnPropertyChanged(nameof(Start));
				}
				else
				{
					_End = _Start + _Duration;
					OnPropertyChanged(nameof(End));
				}
			}
		}
		public bool IsTiming => _IsTiming;
		public string Notes { get => _Notes; set { _Notes = value; OnPropertyChanged(nameof(Notes)); } }

		public EditablePeriod WrapTarget => this;
		
		internal ChangeSet GetChanges()
		{
			// The setters prevent this except through a negative Duration, which leaves End before
			// Start.
			if (_End < _Start) throw new FunctionalException(Text.EditablePeriodEndCannotPrecedeStartMessage, Text.EditablePeriodEndCannotPrecedeStartCaption);
			// Without a person, the proxy's own person id is used.
			return new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { { PeriodId, new ItemPersonCorrelation<Period>(_Item.Id, _Person?.Id ?? ClientProxy.PersonId, new Period(_End, _Start, _Notes)) } });
		}
		public async Task CommitChangesAsync()
		{
			// If no item is selected, nothing is applied and no error is raised.
			if (_Item != null) await ClientProxy.ChangeApplicationListener.ApplyChangesAsync(GetChanges(), false).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlike InitializeAsync, the timing state is used by default here.
		/// </summary>
		public static async Task<IEditablePeriod> CreateAsync(IClientProxy clientProxy, Guid? periodId = null, Guid? itemId = null, Guid? personId = null, bool considerTimingState = true)
		{
			EditablePeriod result = new EditablePeriod();
			await result.InitializeAsync(clientProxy, periodId, itemId, personId, considerTimingState).ConfigureAwait(false);
			return clientProxy.WrapTarget.WrapEditablePeriod(result);
		}
	}
}
