using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik.Client.Management
{
  /// <summary>
  /// This class fetches a <see cref="Frame"/>, gives the user the option to select a different person, to select existing people,
  /// and to provide text representations of text and enumeration attributes used by the person (because they
  /// may conflict), transforms the <see cref="Frame"/>, and then synchronizes the transformed <see cref="Frame"/> to the database.
  /// </summary>
  public class EditableNewPersonIntegrator : IEditableNewPersonIntegrator, IWrapped<EditableNewPersonIntegrator>, IDisposable, INotifyPropertyChanged
  {
    /// <summary>
    /// Should not be called directly by a client.
    /// </summary>
    private EditableNewPersonIntegrator() { }

    private async Task InitializeAsync(ClientProxy clientProxy)
    {
      ClientProxy = clientProxy;

      ChangeApplicationListener changeApplicationListener = ClientProxy.ChangeApplicationListener;

      Frame frame = await changeApplicationListener.SnapshotAsync().ConfigureAwait(false);

      lock (Lock)
      {
        // The match collections are built through the owner's Send, so they are created on the
        // owner's context before the read-only wrappers below use them.
        ClientProxy.Owner.Send(state =>
          {
            ObservedAttributeMatches = new SynchronizedRangeObservableCollection<IEditableEntityMatch<IViewAttribute>>(
              ClientProxy.Owner
              );

            ObservedItemMatches = new SynchronizedRangeObservableCollection<IEditableEntityMatch<IViewItem>>(
              ClientProxy.Owner
              );
          },
          null
          );

        _AttributeMatches = new ReadOnlyObservableCollection<IEditableEntityMatch<IViewAttribute>>(ObservedAttributeMatches);
        _ItemMatches = new ReadOnlyObservableCollection<IEditableEntityMatch<IViewItem>>(ObservedItemMatches);

        // Subscribed only after the collections exist, so the handler never sees them unset.
        // Dispose removes the subscription.
        changeApplicationListener.ChangesAppliedAsync += ChangeApplicationListener_ChangesAppliedAsync;
      }
    }

    /// <summary>
    /// This class fetches a <see cref="Frame"/>, gives the user the option to select a different person, to select existing people,
    /// and to provide text representations of text and enumeration attributes used by the person (because they
    /// may conflict), transforms the <see cref="Frame"/>, and then synchronizes the transformed <see cref="Frame"/> to the database.
    /// </summary>
    public static async Task<IEditableNewPersonIntegrator> CreateAsync(IClientProxy clientProxy)
    {
      ClientProxy target = clientProxy.WrapTarget;

      var result = new EditableNewPersonIntegrator();

      await result.InitializeAsync(target).ConfigureAwait(false);

      return target.WrapEditableNewPersonIntegrator(result);
    }

    /// <summary>
    /// Called to dispose of this instance.
    /// </summary>
    /// <param name="disposing"><see langword="true"/> if this method is called by <see cref="Dispose()"/>; <see langword="false"/> if it is called by the finalizer.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Unsubscribes only on explicit disposal. The finalizer path touches no other object.
        ClientProxy.ChangeApplicationListener.ChangesAppliedAsync -= ChangeApplicationListener_ChangesAppliedAsync;
      }
    }

    /// <summary>
    /// Called when a change application has occurred. Updates all missing matches.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Information about the change application event.</param>
    private Task ChangeApplicationListener_ChangesAppliedAsync(object sender, ChangesAppliedEventArgs e)
    {
      lock (Lock)
      {
        // A missing change set or delete list counts as no deletions.
        HashSet<Guid> deletedAttributeIds = new HashSet<Guid>(e.ChangeSet?.DeleteAttributes ?? Enumerable.Empty<Guid>());

        foreach (IEditableEntityMatch<IViewAttribute> m in ObservedAttributeMatches)
        {
          // A pairing to a target that was just deleted is cleared, so the user must pick again
          // instead of committing a reference to a missing object.
          if (deletedAttributeIds.Contains(m.Match?.Id ?? Guid.Empty))
          {
            m.Match = null;
          }
        }

        HashSet<Guid> deletedItemIds = new HashSet<Guid>(e.ChangeSet?.DeleteItems ?? Enumerable.Empty<Guid>());

        foreach (IEditableEntityMatch<IViewItem> m in ObservedItemMatches)
        {
          if (deletedItemIds.Contains(m.Match?.Id ?? Guid.Empty))
          {
            m.Match = null;
          }
        }
      }

      return Task.CompletedTask;
    }

    /// <summary>
    /// Transforms the current data and synchronizes it up to the database.
    /// </summary>
    public Task CommitAsync()
    {
      // Runs on the thread pool, so Status and Progress notifications are raised from a background
      // thread.
      return Task.Run(async () =>
        {
          Guid personId;

          Dictionary<Guid, Attribute> attributes;
          Dictionary<AttributeObjectCompositeKey, object> attributeValues;
          Dictionary<Guid, ItemPersonCorrelation<Interest>> interests;
          Dictionary<Guid, Item> items;
          Dictionary<Guid, Person> people;
          Dictionary<Guid, ItemPersonCorrelation<Period>> periods;
          ChangeSet changeSet;
          bool ownData;
          Frame data;

          try
          {
            Dictionary<Guid, IViewAttribute> matchingAttributes;
            Dictionary<Guid, IViewItem> matchingItems;

            lock (Lock)
            {
              // Data is null until ImportAsync completes, and it stays null if that import threw.
              if (Data == null)
              {
                throw new FunctionalException(Text.EditableNewPersonIntegratorSelectDatabaseMessage, Text.EditableNewPersonIntegratorSelectDatabaseCaption);
              }

              data = Data;

              if (OwnData)
              {
                Status = Text.EditableNewPersonIntegratorPreparingPersonal;
              }
              else
              {
                Status = String.Format(Text.EditableNewPersonIntegratorPreparing, Name);
              }

              // determine which objects are mapped from the source database

              matchingAttributes = ObservedAttributeMatches
                .Where(m => m.Match != null)
                .ToDictionary(m => m.Id, m => m.Match);

              matchingItems = ObservedItemMatches
                .Where(m => m.Match != null)
                .ToDictionary(m => m.Id, m => m.Match);
            }

            // Caches converted values by source attribute and source value, so each distinct value
            // is converted, and possibly created, only once.
            var convertedAttributeValues = new Dictionary<(Guid attributeId, object value), object>();

            // determine what the user intended enumeration values to map to. If they specified a value that doesn't exist, we'll have to create it.

            var determinedEnumerationValues = new Dictionary<(Guid attributeId, string name), Guid>();

            // The target snapshot is taken at most once, and only if a matched enumerated
            // attribute needs a lookup.
            AsyncLazy<IndexedFrame> currentFrame = new AsyncLazy<IndexedFrame>(() => ClientProxy.ChangeApplicationListener.IndexedSnapshotAsync());

            var createEnumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();

            // async function to get an enumeration value for an attribute. creates it if the user specified a new one.

            async Task<object> GetEnumerationValue((Guid attributeId, object textValue) av)
            {
              bool isEnumerationValue = av.textValue is Guid;
              string textValue = isEnumerationValue ? data.EnumerationValues[(Guid) av.textValue].CorrelatedEntity.Name : (string) av.textValue;
              bool isMatched = matchingAttributes.TryGetValue(av.attributeId, out var attribute);

              // An enumeration value is produced when the attribute is unmatched and the source
              // value was an enumeration value, or when it is matched to an enumerated target
              // attribute. Every other case yields text, so a source enumeration value paired with
              // a text attribute uploads its name.
              if ((!isMatched && isEnumerationValue) || (isMatched && attribute.IsEnumerated))
              {
                // figure out if there's an enumeration value that corresponds to this use

                Guid attributeId = attribute?.Id ?? av.attributeId;

                // Keyed by the upper-cased name, so "Red" and "red" on the same attribute resolve
                // to a single enumeration value and only one is created.
                if (!determinedEnumerationValues.TryGetValue((attributeId, textValue.ToUpperInvariant()), out Guid enumerationValueId))
                {
                  if (isMatched)
                  {
                    IndexedFrame currentSnapshot = await currentFrame.Task.ConfigureAwait(false);

                    // Only a matched attribute is searched for an existing value of the same name,
                    // ignoring case. An unmatched attribute is new, so it always gets new values.
                    enumerationValueId = await currentSnapshot.EnumerationValueIdsByAttributeId[attribute.Id].FirstOrDefaultAsync(async id => (await currentFrame.Task.ConfigureAwait(false)).EnumerationValues[id].CorrelatedEntity.Name.Equals(textValue, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false);
                  }

                  // If no existing value was found, a new id is made and the value is queued for
                  // creation under this attribute.
                  if (enumerationValueId == default(Guid))
                  {
                    enumerationValueId = Guid.NewGuid();

                    createEnumerationValues.Add(enumerationValueId, new AttributeCorrelation<EnumerationValue>(attributeId, new EnumerationValue(textValue)));
                  }

                  determinedEnumerationValues.Add((attributeId, textValue.ToUpperInvariant()), enumerationValueId);
                }

                return enumerationValueId;
              }
              else
              {
                return textValue;
              }
            }

            // With OwnData the upload is attributed to the current user. Otherwise it uses the
            // imported person's id, which is the only entry in Data.People.
            personId = OwnData ? ClientProxy.PersonId : data.People.First().Key;

            attributeValues = new Dictionary<AttributeObjectCompositeKey, object>();

            // Values that belong to items paired with existing items are not uploaded. The
            // existing item keeps its own values.
            foreach (KeyValuePair<AttributeObjectCompositeKey, object> av in data.AttributeValues.Where(kv => !matchingItems.ContainsKey(kv.Key.ObjectId)))
            {
              // Values of a paired attribute are re-keyed to the target attribute id. The
              // conversion cache still uses the source id.
              AttributeObjectCompositeKey key = matchingAttributes.TryGetValue(av.Key.AttributeId, out var attribute) ?
                new AttributeObjectCompositeKey(attribute.Id, av.Key.ObjectId) :
                av.Key;

              attributeValues.Add(key, await convertedAttributeValues.GetOrAddAsync((av.Key.AttributeId, av.Value), GetEnumerationValue));
            }

            // Only attributes without a pairing are created. Paired ones are referenced through
            // the re-keyed values.
            attributes = data.Attributes
              .Where(kv => ! matchingAttributes.ContainsKey(kv.Key))
              .ToDictionary(kv => kv.Key, kv => kv.Value);

            // Interests and periods are redirected to the paired item where one exists and always
            // point at personId.
            interests = data.Interests
              .ToDictionary(
                kv => kv.Key,
                kv => new ItemPersonCorrelation<Interest>(
                  matchingItems.TryGetValue(kv.Value.ItemId, out var item) ? item.Id : kv.Value.ItemId,
                  personId,
                  kv.Value.CorrelatedEntity
                  )
                );

            items = data.Items
              .Where(kv => ! matchingItems.ContainsKey(kv.Key))
              .ToDictionary(kv => kv.Key, kv => kv.Value);

            // Data.People holds exactly one entry after ImportAsync, so this yields one Person
            // keyed by personId and carrying the current Name.
            people = data.People.ToDictionary(kv => personId, kv => new Person(Name, null));

            periods = data.Periods
              .ToDictionary(
                kv => kv.Key,
                kv => new ItemPersonCorrelation<Period>(
                  matchingItems.TryGetValue(kv.Value.ItemId, out var item) ? item.Id : kv.Value.ItemId,
                  personId,
                  kv.Value.CorrelatedEntity
                  )
                );

            changeSet = new ChangeSet(
              attributes,
              attributeValues,
              createEnumerationValues,
              interests,
              items,
              people,
              periods,
              null,
              null,
              null,
              null,
              null,
              null,
              null,
              null,
              null
              );

            // OwnData is read again under the lock because the user may change it while the change
            // set is being built.
            lock (Lock)
            {
              ownData = OwnData;
            }

            // When importing as the current user, the current user's existing interest and period
            // ids are merged in. They are taken from a fresh snapshot.
            if (ownData)
            {
              IndexedFrame source = await ClientProxy.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

              changeSet = ChangeSet.Merge(
                changeSet,
                new ChangeSet(
                  null,
                  null,
                  null,
                  null,
                  null,
                  null,
                  null,
                  null,
                  null,
                  null,
                  source.InterestIdsByPersonId[personId],
                  null,
                  null,
                  source.PeriodIdsByPersonId[personId],
                  null,
                  null
                  )
                );
            }

            TeamAgentTransactor teamAgent = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

            try
            {
              // The change set is uploaded in chunks of 100, one after another. Each chunk is
              // awaited before the next is sent.
              ChangeSet[] changeSets = changeSet.Split(100);

              // The total is one more than the batch count so progress stays below 1 until the
              // finally block clears it. For example, 3 batches show 1/4, 2/4, 3/4, while the
              // status text reads 1, 2, 3 of 3.
              int completed = 0, stepCount = changeSets.Length + 1;

              foreach (ChangeSet cs in changeSets)
              {
                Status = String.Format(Text.EditableNewPersonIntegratorUploading, Name, ++completed, stepCount - 1);
                Progress = (double) completed / (double) stepCount;

                await teamAgent.SendChangeApplicationAsync(cs).ConfigureAwait(false);
              }
            }
            catch (Exception x)
            {
              x.ToString();

              // Only upload failures are wrapped in the upload-failed message. Errors raised while
              // preparing reach the caller unchanged.
              throw new FunctionalException(Text.EditableNewPersonIntegratorUploadFailedMessage, Text.EditableNewPersonIntegratorUploadFailedCaption, x);
            }
          }
          finally
          {
            // Status and progress are cleared whether the commit succeeded or threw.
            Status = null;
            Progress = null;
          }
        });
    }

    /// <summary>
    /// Called to notify to the user when property values change.
    /// </summary>
    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      PropertyChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Called to notify to the user when property values change.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
      OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Fetches the <see cref="Person"/> data from the source <see cref="IClientProxy"/>.
    /// </summary>
    /// <param name="source">A <see cref="IClientProxy"/> instance that presents access to all Allevik database objects to be used as the source for the data.</param>
    public Task ImportAsync(IClientProxy source)
    {
      // The source snapshot is taken outside the lock. The whole transform then runs under it so
      // CommitAsync never reads the match lists halfway through a rebuild.
      return Task.Run(async () =>
        {
          Frame frame = await source.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

          lock (Lock)
          {
            try
            {
              Status = Text.EditableNewPersonIntegratorTransforming;

              // Cleared first so that a failed transform leaves no half-built data for CommitAsync
              // to upload.
              Data = null;

              ObservedAttributeMatches.Clear();
              ObservedItemMatches.Clear();

              // Each import uses a new person id.
              PersonId = Guid.NewGuid();
              Guid sourcePersonId = source.PersonId;

              // Every source entity gets a new id, so imported objects never reuse ids from the
              // source database. A null collection in the frame is treated as empty.
              var attributeIds = frame.Attributes?.ToDictionary(kv => kv.Key, kv => Guid.NewGuid()) ?? new Dictionary<Guid, Guid>();
              var enumerationValueIds = frame.EnumerationValues?.ToDictionary(kv => kv.Key, kv => Guid.NewGuid()) ?? new Dictionary<Guid, Guid>();
              var interestIds = frame.Interests?.ToDictionary(kv => kv.Key, kv => Guid.NewGuid()) ?? new Dictionary<Guid, Guid>();
              var itemIds = frame.Items?.ToDictionary(kv => kv.Key, kv => Guid.NewGuid()) ?? new Dictionary<Guid, Guid>();
              var periodIds = frame.Periods?.ToDictionary(kv => kv.Key, kv => Guid.NewGuid()) ?? new Dictionary<Guid, Guid>();

              // Object ids of attribute values are mapped through the item ids, so every value
              // must belong to an item in the frame. A Guid value is taken as an enumeration value
              // id and remapped.
              Data = new Frame(
                frame.Attributes?.ToDictionary(kv => attributeIds[kv.Key], kv => kv.Value) ?? new Dictionary<Guid, Attribute>(),
                frame.AttributeValues?.ToDictionary(
                  kv => new AttributeObjectCompositeKey(attributeIds[kv.Key.AttributeId], itemIds[kv.Key.ObjectId]),
                  kv => kv.Value is Guid ? (object) enumerationValueIds[(Guid) kv.Value] : kv.Value
                  ) ?? new Dictionary<AttributeObjectCompositeKey, object>(),
                frame.EnumerationValues?.ToDictionary(kv => enumerationValueIds[kv.Key], kv => new AttributeCorrelation<EnumerationValue>(attributeIds[kv.Value.AttributeId], kv.Value.CorrelatedEntity)) ?? new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>(),
                frame.Interests?.Where(kv => kv.Value.PersonId == sourcePersonId).ToDictionary(kv => interestIds[kv.Key], kv => new ItemPersonCorrelation<Interest>(itemIds[kv.Value.ItemId], PersonId, kv.Value.CorrelatedEntity)) ?? new Dictionary<Guid, ItemPersonCorrelation<Interest>>(),
                frame.Items?.ToDictionary(kv => itemIds[kv.Key], kv => kv.Value) ?? new Dictionary<Guid, Item>(),
                new [] { new KeyValuePair<Guid, Person>(PersonId, frame.People[sourcePersonId]) }.ToDictionary(kv => kv.Key, kv => kv.Value),
                frame.Periods?.Where(kv => kv.Value.PersonId == sourcePersonId).ToDictionary(kv => periodIds[kv.Key], kv => new ItemPersonCorrelation<Period>(itemIds[kv.Value.ItemId], PersonId, kv.Value.CorrelatedEntity)) ?? new Dictionary<Guid, ItemPersonCorrelation<Period>>(),
                new Guid[0]
                );

              // Goes through the Name setter, so the name is not replaced while OwnData is set.
              Name = frame.People[sourcePersonId].Name;

              // user will correct pairings

              Status = Text.EditableNewPersonIntegratorSearchPropertiesPrep;

              // useful if there's more than one of the same name in the target database (e.g. Event, Entity, ...)

              var targetAttributes = ClientProxy.Attributes.ToLookup(a => a.Name, StringComparer.OrdinalIgnoreCase);
              // m is the attribute count plus the item count plus one, so Progress stays below 1
              // during this phase.
              int i = 0, m = Data.Attributes.Count + Data.Items.Count + 1;

              Status = Text.EditableNewPersonIntegratorSearchProperties;

              var attributeGuesses = new List<IEditableEntityMatch<IViewAttribute>>();

              foreach (KeyValuePair<Guid, Attribute> kv in Data.Attributes)
              {
                Progress = (double) ++i / m;

                attributeGuesses.Add(EditableEntityMatch<IViewAttribute>.Create(
                  this.ClientProxy,
                  kv.Key,
                  kv.Value.Name,
                  targetAttributes[kv.Value.Name].FirstOrDefault()
                  ));
              }

              foreach (IEditableEntityMatch<IViewAttribute> attributeGuess in attributeGuesses.OrderBy(g => g.Name))
              {
                ObservedAttributeMatches.Add(attributeGuess);
              }

              Status = Text.EditableNewPersonIntegratorSearchItemsPrep;

              // useful if there's more than one of the same name in the target database (e.g. Event, Entity, ...)

              var targetItems = ClientProxy.Items.ToLookup(item => item.Name, StringComparer.OrdinalIgnoreCase);
              var itemAttributeValues = Data.AttributeValues.ToLookup(av => av.Key.ObjectId);
              int j = 0, n = Data.Attributes.Count + Data.Items.Count + 1;

              Status = Text.EditableNewPersonIntegratorSearchItems;

              var itemGuesses = new List<IEditableEntityMatch<IViewItem>>();

              foreach (KeyValuePair<Guid, Item> kv in Data.Items)
              {
                Progress = (double) ++j / n;

                // Only the first value for each attribute name is kept, comparing names ignoring
                // case.
                var attributeTextValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<AttributeObjectCompositeKey, object> av in itemAttributeValues[kv.Key])
                {
                  string attributeName = Data.Attributes[av.Key.AttributeId].Name;

                  if (!attributeTextValues.ContainsKey(attributeName))
                  {
                    // A value that is not a string is read as an enumeration value id and shown by
                    // its name.
                    attributeTextValues.Add(attributeName, av.Value is string ? (string) av.Value : Data.EnumerationValues[(Guid) av.Value].CorrelatedEntity.Name);
                  }
                }

                // Builds the label shown to the user. For example, "Book" with Author: Ann and
                // Genre: Poetry becomes "Book (Author: Ann; Genre: Poetry)", with attributes
                // ordered by name. An item without values is just "Book".
                string s = String.Concat(kv.Value.Name, (attributeTextValues.Any() ? $" ({String.Join("; ", from av in attributeTextValues orderby av.Key select $"{av.Key}: {av.Value}")})" : String.Empty));

                itemGuesses.Add(EditableEntityMatch<IViewItem>.Create(
                  this.ClientProxy,
                  kv.Key,
                  s,
                  targetItems[kv.Value.Name].FirstOrDefault(target => target.ItemTextAttributeValues.ToDictionaryIgnoreDuplicateKeys(av => this.ClientProxy.AttributesById[av.Key].Name, av => av.Value, StringComparer.OrdinalIgnoreCase).EquivalentTo(attributeTextValues, StringComparer.OrdinalIgnoreCase))
                  ));
              }

              foreach (IEditableEntityMatch<IViewItem> itemGuess in itemGuesses.OrderBy(g => g.Name))
              {
                ObservedItemMatches.Add(itemGuess);
              }
            }
            finally
            {
              Status = null;
              Progress = null;
            }
          }
        });
    }

    protected Guid PersonId;

    protected object Lock = new object();

    protected ClientProxy ClientProxy;
    private ReadOnlyObservableCollection<IEditableEntityMatch<IViewAttribute>> _AttributeMatches;
    protected SynchronizedRangeObservableCollection<IEditableEntityMatch<IViewAttribute>> ObservedAttributeMatches;
    private ReadOnlyObservableCollection<IEditableEntityMatch<IViewItem>> _ItemMatches;
    protected SynchronizedRangeObservableCollection<IEditableEntityMatch<IViewItem>> ObservedItemMatches;
    protected Frame Data;

    private string _Name;
    private bool _OwnData;
    private double? _Progress;
    private string _Status;

    /// <summary>
    /// Retrieves the attribute matches. Matches all <see cref="Attribute"/> values in the source <see cref="IClientProxy"/>.
    /// </summary>
    public ReadOnlyObservableCollection<IEditableEntityMatch<IViewAttribute>> AttributeMatches { get { return _AttributeMatches; } }

    /// <summary>
    /// Retrieves the item matches. Matches all <see cref="Item"/> values in the source <see cref="IClientProxy"/>.
    /// </summary>
    public ReadOnlyObservableCollection<IEditableEntityMatch<IViewItem>> ItemMatches { get { return _ItemMatches; } }

    /// <summary>
    /// Retrieves or sets the name of the person to add.
    /// </summary>
    public string Name
    {
      get
      {
        return _Name;
      }
      set
      {
        // While OwnData is set the name stays the current user's, and assignments are ignored.
        if (!OwnData)
        {
          _Name = value;

          OnPropertyChanged(nameof(Name));
        }
      }
    }

    /// <summary>
    /// Retrieves or sets whether to use information about the current user, instead of information from the source data, for the person to add.
    /// </summary>
    public bool OwnData
    {
      get
      {
        return _OwnData;
      }
      set
      {
        _OwnData = value;

        OnPropertyChanged(nameof(OwnData));

        if (!_OwnData)
        {
          // Switching back restores the imported person's name. Without imported data the name is
          // left as it is.
          string name = Data?.People.FirstOrDefault().Value.Name;

          if (name != null)
          {
            _Name = name;

            OnPropertyChanged(nameof(Name));
          }
        }
        else
        {
          // Uses the name of the person the client is connected as.
          _Name = ClientProxy.PersonName;

          OnPropertyChanged(nameof(Name));
        }
      }
    }

    public double? Progress
    {
      get
      {
        return _Progress;
      }
      private set
      {
        _Progress = value;

        OnPropertyChanged(nameof(Progress));
      }
    }

    /// <summary>
    /// Gets a description of the final transformation operation currently running.
    /// </summary>
    public string Status
    {
      get
      {
        return _Status;
      }
      private set
      {
        _Status = value;

        OnPropertyChanged(nameof(Status));
      }
    }

    public EditableNewPersonIntegrator WrapTarget { get { return this; } }

    /// <summary>
    /// Fires whenever a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~EditableNewPersonIntegrator()
    {
      this.Dispose(false);
    }
  }
}
