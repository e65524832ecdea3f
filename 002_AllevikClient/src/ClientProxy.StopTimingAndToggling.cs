namespace Allevik.Client
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Threading.Tasks;
  using Allevik;
  using Allevik.Entities;
  using Allevik.Transport;
  using Attribute = Allevik.Entities.Attribute;

  /// <summary>
  /// Represents a proxy for a client application.
  /// </summary>
  public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
  {
    /// <summary>
    /// Stops the person's timing, ending the timed period now.
    /// </summary>
    public async Task StopTimingAsync()
    {
      var snapshot = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

      // Get the period the person is timing.
      var timingPeriodId =
        snapshot.PeriodsTiming
                .FirstOrDefault(c =>
                  snapshot.Periods[c].PersonId == this.PersonId);

      // FirstOrDefault yields Guid.Empty when the person times no period, and then nothing is
      // changed.
      if (timingPeriodId != Guid.Empty) // Truncate end of the timing with the current time.
      {
        // The snapshot entry is cloned so that setting End below does not alter the snapshot
        // itself.
        var timingPeriod = snapshot.Periods[timingPeriodId].Clone();
        // Second granularity keeps the start comparison and the stored end on the same resolution.
        var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);

        // With Start equal to now, truncating would leave a zero-length period, so that case is
        // deleted as well.
        if (timingPeriod.CorrelatedEntity.Start >= now) // Periods that have not started yet are deleted instead.
        {
          await this.ChangeApplicationListener.ApplyChangesAsync(
            new ChangeSet(
              deletePeriods: new[] { timingPeriodId }), false).ConfigureAwait(false);
        }
        else
        {
          timingPeriod.CorrelatedEntity.End = now;

          await this.ChangeApplicationListener.ApplyChangesAsync(
            new ChangeSet(
              null, null, null, null, null, null,
              new Dictionary<Guid, ItemPersonCorrelation<Period>>
              {
                { timingPeriodId, timingPeriod }
              },
              null, null, null, null, null, null, null, null,
              new[] { timingPeriodId }), false).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Replaces the specified attribute with a new one of the opposite kind, carrying its values
    /// over from enumeration values to text or from text to enumeration values.
    /// </summary>
    /// <param name="attributeId">The attribute which is the target.</param>
    public async Task ToggleAttributeEnumerationAsync(Guid attributeId)
    {
      var snapshot = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
      Attribute attribute;

      if (snapshot.Attributes.TryGetValue(attributeId, out attribute))
      {
        // Values are moved to a fresh id rather than converted in place; the old attribute is
        // deleted in the same change set.
        var newAttributeId = Guid.NewGuid();
        var updatedValues = new Dictionary<AttributeObjectCompositeKey, object>();
        var updatedEnumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();
        var deletedValues = new List<AttributeObjectCompositeKey>();
        // Stays null for text attributes, which have no enumeration values to delete.
        List<Guid> deletedEnumerationValueIds = null;

        // If the attribute is an enumeration, its values become the names of the enumeration values
        // they point to, and the enumeration values themselves are deleted.
        if (attribute.IsEnumeration)
        {
          var enumerationNames =
            snapshot.EnumerationValues
                    .Where(kv => kv.Value.AttributeId == attributeId)
                    .ToDictionary(
                      kv => kv.Key,
                      kv => kv.Value.CorrelatedEntity.Name);

          deletedEnumerationValueIds = enumerationNames.Select(kv => kv.Key).ToList();

          foreach (var value in snapshot.AttributeValues.Where(kv => kv.Key.AttributeId.Equals(attributeId)))
          {
            // The cast and lookup assume every value of an enumeration attribute holds the Guid of
            // one of its enumeration values; a missing id throws KeyNotFoundException before any
            // change is applied.
            updatedValues.Add(new AttributeObjectCompositeKey(newAttributeId, value.Key.ObjectId), enumerationNames[(Guid)value.Value]);
            deletedValues.Add(value.Key);
          }
        }
        else // Otherwise, each distinct text becomes an enumeration value of the new attribute.
        {
          var distinctValues =
            snapshot.AttributeValues
                    .Where(kv => kv.Key.AttributeId.Equals(attributeId))
                    .Select(kv => (string)kv.Value)
                    .Distinct();

          updatedEnumerationValues =
            distinctValues.ToDictionary(
              dv => Guid.NewGuid(),
              dv => new AttributeCorrelation<EnumerationValue>(newAttributeId, new EnumerationValue(dv)));

          // Reverse map from text to new enumeration value id; it relies on the distinct texts
          // being unique names, otherwise ToDictionary throws on a duplicate key.
          var enumerationValueIds =
            updatedEnumerationValues.ToDictionary(
              kv => kv.Value.CorrelatedEntity.Name,
              kv => kv.Key);

          foreach (var value in snapshot.AttributeValues.Where(kv => kv.Key.AttributeId.Equals(attributeId)))
          {
            // Every text was collected by the Distinct pass above, so this lookup finds a key for
            // each non-null text.
            updatedValues.Add(new AttributeObjectCompositeKey(newAttributeId, value.Key.ObjectId), enumerationValueIds[(string)value.Value]);
            deletedValues.Add(value.Key);
          }
        }

        // The new attribute, its values and the deletions of the old attribute, values and
        // enumeration values go out as one change set, so the listener never sees the values
        // detached from an attribute.
        await this.ChangeApplicationListener.ApplyChangesAsync(
                new ChangeSet(
                    new Dictionary<Guid, Attribute>
                    {
                      { newAttributeId, new Attribute(attribute.Name, attribute.Notes, !attribute.IsEnumeration) }
                    },
                    updatedValues,
                    updatedEnumerationValues,
                    deleteAttributes: new[] { attributeId },
                    deleteAttributeValues: deletedValues,
                    deleteEnumerationValues: deletedEnumerationValueIds),
                false).ConfigureAwait(false);
      }
    }

    #region Event Handlers

    /// <summary>
    /// Handles property changes of the change application listener and mirrors its state onto this proxy.
    /// </summary>
    /// <param name="sender">The object raising the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void TeamAgentTransactor_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // The cast assumes the only sender subscribed to this handler is a TeamAgentTransactor; any
      // other sender throws InvalidCastException.
      var transactor = (TeamAgentTransactor)sender;
      // Permission properties depend on both admin status and the supervisee set, so a change to
      // either refreshes them.
      if (e.PropertyName == "IsAdmin" || e.PropertyName == "ExtrapolatedSuperviseeIds")
      {
        // This runs in an async void handler, so an exception from the refresh cannot be awaited
        // by the caller that raised the event.
        await this.RefreshPermissionPropertiesAsync();
      }
      else if (e.PropertyName == "HasTimingControl" && !transactor.HasTimingControl && this.CurrentActionableReturnFromAway != null)
      {
        // DE968, A non-controlling user can resume due to the return button and the server will scold them via access exception.
        // As far as non-controlling users knowing of each other's AFK status, we won't display it for them since they shouldn't have to know.
        var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
        // The person is cloned so the snapshot entry is untouched while WentAway is set.
        var currentPerson = frame.People[this.PersonId].Clone();
        // The time recorded by the pending return prompt becomes the person's away time before the
        // prompt is dismissed.
        currentPerson.WentAway = this.CurrentActionableReturnFromAway.TimeLeft;
        this.CurrentActionableReturnFromAway.WrapTarget.Dismiss();
        await this.ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { { this.PersonId, currentPerson } }), false).ConfigureAwait(false);
      }
      else if (e.PropertyName == "IsTransmitting")
      {
        this.IsTransmitting = transactor.IsTransmitting;
      }
      else if (e.PropertyName == "IsReconnecting")
      {
        this.IsReconnecting = transactor.IsReconnecting;
      }
      else if (e.PropertyName == "IsSessionActive")
      {
        this.IsSessionActive = transactor.IsSessionActive;
      }
      else if (e.PropertyName == "IsOffline")
      {
        this.IsOffline = transactor.IsOffline;
      }
    }

    #endregion Event Handlers
  }
}
