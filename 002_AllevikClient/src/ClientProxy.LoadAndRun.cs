/*
 * Builds the client's view model from one indexed snapshot taken from a newly connected change
 * listener. It sets SynchronizationMode to None on the six view collections and, in multi-user
 * mode, subscribes to the team agent transactor and copies its status. It then wraps attributes,
 * enumeration values, items, people, interests and periods into view objects, each added to its
 * collection and to its by-id index. The loops run in dependency order, and interests and periods
 * resolve their associations in a second pass. SynchronizationMode is set back to Normal and the
 * temporary processing state is cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client {
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged {
		/// <summary>
		/// Must run once on an empty proxy: every index is filled with Dictionary.Add, so a key
		/// already present throws.
		/// </summary>
		private async Task LoadAndRunAsync(Transactor transactor) {
			this.Attributes.SynchronizationMode = SynchronizationMode.None;
			this.EnumerationValues.SynchronizationMode = SynchronizationMode.None;
			this.Interests.SynchronizationMode = SynchronizationMode.None;
			this.Items.SynchronizationMode = SynchronizationMode.None;
			this.Periods.SynchronizationMode = SynchronizationMode.None;
			this.People.SynchronizationMode = SynchronizationMode.None;

			// The listener is connected and its event handler attached before the snapshot at the
			// indexed frame is read, and that snapshot comes from this same listener.
			this.ChangeApplicationListener = await transactor.ConnectAsync(new ChangeApplicationListener()).ConfigureAwait(false);
			this.ChangeApplicationListener.ChangesAppliedAsync += this.ChangeApplicationListener_ChangesAppliedAsync;

			if (this.UserMode == UserMode.Multiple) {
				TeamAgentTransactor teamAgentTransactor = await transactor.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);
				teamAgentTransactor.PropertyChanged += this.TeamAgentTransactor_PropertyChanged;

				// Awaited without ConfigureAwait(false), unlike the other awaits here, so its
				// continuation resumes on the captured context.
				await this.RefreshPermissionPropertiesAsync();
				this.IsTransmitting = teamAgentTransactor.IsTransmitting;
				this.IsReconnecting = teamAgentTransactor.IsReconnecting;
			}

			// The time is taken once, so every calendar recalculation below uses the same
			// localTime.
			DateTime processingTime = (DateTime.UtcNow).ApplyGranularity(TemporalGranularity.Second);
			DateTime localTime = processingTime.ToLocalTime();

			this.currentFrame = await this.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

			// ProcessingFrame and the lookup exist only while loading and are set to null at the
			// end.
			this.ProcessingFrame = this.currentFrame;
			this.ProcessingEnumerationValueViewItemLookUp = new Dictionary<Guid, IEnumerable<IViewItem>>();
			this.ProcessingTime = processingTime;

			this.TimedPeriodIds = new HashSet<Guid>(this.currentFrame.PeriodsTiming);

			// These caches are shared across all items and handed to GetItemAttributeValues on
			// each call.
			var allItemEnumeratedAttributeValues = new Dictionary<Guid, Dictionary<Guid, Guid>>();
			var allItemTextAttributeValues = new Dictionary<Guid, Dictionary<Guid, string>>();

			foreach (KeyValuePair<Guid, Allevik.Entities.Attribute> keyValuePair in this.currentFrame.Attributes) {
				Allevik.Entities.Attribute attribute = keyValuePair.Value;

				IViewAttribute viewAttribute = this.WrapViewAttribute(
					new ViewAttribute(this, keyValuePair.Key, attribute.Name, attribute.Notes, attribute.IsEnumeration));
				this.Attributes.Add(viewAttribute);
				this.AttributesById.Add(keyValuePair.Key, viewAttribute);
			}

			foreach (KeyValuePair<Guid, AttributeCorrelation<EnumerationValue>> keyValuePair in this.currentFrame.EnumerationValues) {
				EnumerationValue enumerationValue = keyValuePair.Value.CorrelatedEntity;

				IViewEnumerationValue viewEnumerationValue = this.WrapViewEnumerationValue(
					new ViewEnumerationValue(this, keyValuePair.Key, keyValuePair.Value.AttributeId, enumerationValue.Name, this.currentFrame.Attributes[keyValuePair.Value.AttributeId].Name));
				this.EnumerationValues.Add(viewEnumerationValue);
				this.EnumerationValuesById.Add(keyValuePair.Key, viewEnumerationValue);
			}

			foreach (KeyValuePair<Guid, Item> keyValuePair in this.currentFrame.Items) {
				Item item = keyValuePair.Value;

				(Dictionary<Guid, Guid> enumeratedAttributeValues, Dictionary<Guid, string> textAttributeValues) = ClientProxy.GetItemAttributeValues(this.currentFrame, allItemEnumeratedAttributeValues, allItemTextAttributeValues, keyValuePair.Key);

				IViewItem viewItem = this.WrapViewItem(
					new ViewItem(this, keyValuePair.Key, item.Name, item.Notes, enumeratedAttributeValues, textAttributeValues));
				this.Items.Add(viewItem);
				this.ItemsById.Add(keyValuePair.Key, viewItem);

				ViewItem wrapTarget = viewItem.WrapTarget;

				// This is a lazy LINQ query, so it reads EnumerationValuesById when enumerated,
				// not now. Ids with no enumeration value are skipped. An item with values {A→e1,
				// B→e9}, where only e1 exists, yields just e1's view.
				wrapTarget.AssociatedEnumerationValues = viewItem.ItemEnumeratedAttributeValues.Values
					.Where(id => this.EnumerationValuesById.ContainsKey(id))
					.Select(id => this.EnumerationValuesById[id]);
			}

			foreach (KeyValuePair<Guid, Person> keyValuePair in this.currentFrame.People) {
				Person person = keyValuePair.Value;

				ItemPersonCorrelation<Period> period;
				// A person with a timing entry gets the item of that period. The Periods indexer
				// throws if the timing id is unknown.
				if (this.currentFrame.TimingByPersonId.TryGetValue(keyValuePair.Key, out Guid timingId)) {
					period = this.currentFrame.Periods[timingId];
				} else {
					period = null;
				}

				IViewPerson viewPerson = this.WrapViewPerson(
					new ViewPerson(this, keyValuePair.Key, person.Name, person.WentAway));
				this.People.Add(viewPerson);
				this.PeopleById.Add(keyValuePair.Key, viewPerson);
				if (period != null) {
					// Works only because items were all added above. ItemsById throws for an
					// ItemId it lacks.
					viewPerson.WrapTarget.AssociatedItem = this.ItemsById[period.ItemId];
				}
			}

			foreach (KeyValuePair<Guid, ItemPersonCorrelation<Interest>> keyValuePair in this.currentFrame.Interests) {
				Interest interest = keyValuePair.Value.CorrelatedEntity;

				IViewInterest viewInterest = this.WrapViewInterest(new ViewInterest(this, keyValuePair.Key, interest.Complete, interest.Due, interest.Estimate));
				viewInterest.WrapTarget.RecalculateCompleteCalendarProperties(localTime);
				viewInterest.WrapTarget.RecalculateDueCalendarProperties(localTime);
				this.Interests.Add(viewInterest);
				this.InterestsById.Add(keyValuePair.Key, viewInterest);
				// Add throws if two interests share one (item, person) pair.
				this.InterestsByItemPerson.Add((keyValuePair.Value.ItemId, keyValuePair.Value.PersonId), viewInterest);
			}

			// A second pass, so SetAssociatedEntities runs only once every interest, item and
			// person is already indexed.
			foreach (KeyValuePair<Guid, ItemPersonCorrelation<Interest>> keyValuePair in this.currentFrame.Interests) {
				this.InterestsById[keyValuePair.Key].WrapTarget.SetAssociatedEntities();
			}

			foreach (KeyValuePair<Guid, ItemPersonCorrelation<Period>> keyValuePair in this.currentFrame.Periods) {
				Period period = keyValuePair.Value.CorrelatedEntity;

				IViewPeriod viewPeriod = this.WrapViewPeriod(new ViewPeriod(this, keyValuePair.Key, period.Start, period.End, period.Notes));
				viewPeriod.WrapTarget.RecalculateCalendarProperties(localTime);
				this.Periods.Add(viewPeriod);
				this.PeriodsById.Add(keyValuePair.Key, viewPeriod);
				(Guid itemId, Guid personId) = (keyValuePair.Value.ItemId, keyValuePair.Value.PersonId);
				// Periods are grouped per (item, person) pair. The inner dictionary is created on
				// the first period for a pair.
				if (!this.PeriodsByItemPerson.TryGetValue((itemId, personId), out Dictionary<Guid, IViewPeriod> periodByItemPerson)) {
					periodByItemPerson = new Dictionary<Guid, IViewPeriod>();
					this.PeriodsByItemPerson.Add((itemId, personId), periodByItemPerson);
				}
				periodByItemPerson.Add(viewPeriod.Id, viewPeriod);
			}
			// Each SetAssociatedEntitiesAsync is awaited in turn, after all periods are indexed.
			foreach (KeyValuePair<Guid, ItemPersonCorrelation<Period>> keyValuePair in this.currentFrame.Periods) {
				await this.PeriodsById[keyValuePair.Key].WrapTarget.SetAssociatedEntitiesAsync().ConfigureAwait(false);
			}

			// Reached only if every step succeeded. An exception above leaves all six collections
			// in None.
			this.Attributes.SynchronizationMode = SynchronizationMode.Normal;
			this.EnumerationValues.SynchronizationMode = SynchronizationMode.Normal;
			this.Interests.SynchronizationMode = SynchronizationMode.Normal;
			this.Items.SynchronizationMode = SynchronizationMode.Normal;
			this.Periods.SynchronizationMode = SynchronizationMode.Normal;
			this.People.SynchronizationMode = SynchronizationMode.Normal;

			// Cleared after loading, so later reads of ProcessingFrame see null.
			this.ProcessingFrame = null;
			this.ProcessingEnumerationValueViewItemLookUp = null;
		}
	}
}
