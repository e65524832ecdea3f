using Allevik.Entities;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Allevik.Client.Management
{
    /// <summary>
    /// Represents an editable <see cref="Person"/> entity. 
    /// </summary>
    public class EditablePerson : IEditablePerson, IWrapped<EditablePerson>, INotifyPropertyChanged
    {
        /// <summary>
        /// Hidden client proxy member.
        /// </summary>
        private ClientProxy ClientProxy;

        /// <summary>
        /// Hidden Person Id member, null if unknown (to be determined upon commit).
        /// </summary>
        private Guid? PersonId;

        /// <summary>
        /// Default constructor hidden; use static factory methods.
        /// </summary>
        private EditablePerson() { }

        /// <summary>
        /// Initializes an empty editable <see cref="Person"/> to the given starting values.
        /// </summary>
        private async Task InitializeAsync(IClientProxy clientProxy, Guid? personId = default(Guid?))
        {
            // Keeps the unwrapped proxy for later commits; the snapshot below is still read
            // through the passed interface.
            ClientProxy = clientProxy.WrapTarget;

            if (personId.HasValue)
            {
                Frame frame = await clientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(continueOnCapturedContext: false);

                // if the person exists, populate the starting values from the frame:
                if (frame.People.TryGetValue(personId.Value, out Person person))
                {
                    // PersonId is set only when the snapshot holds this person, so an id missing
                    // from the frame is treated as a new person and its given id is not used on
                    // commit.
                    PersonId = personId;

                    // Writes the backing field directly so loading the starting value raises no
                    // PropertyChanged, even if this runs off the caller's context after
                    // ConfigureAwait(false).
                    _Name = person.Name;
                }
            }
        }
     
        /// <summary>
        /// Member of <see cref="INotifyPropertyChanged"/> implementation.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Enables deriving classes to intercept all property changes.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Enables deriving classes to handle property changes the old-fashioned way.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        #region IEditablePerson Attributes

        /// <summary>
        /// Hidden member backing <see cref="Name"/> attribute property.
        /// </summary>
        private string _Name;

        /// <summary>
        /// A recognition mechanism for a person or group.
        /// </summary>
        /// <remarks>
        /// A name may be a proper name (i.e., a recognition mechanism for a single person or group) or a nickname (i.e., a nominal recognition mechanism for a single person or group).
        /// </remarks>
        public string Name
        {
            get { return _Name; }
            set
            {
                // The event is raised on every set, even when the value is unchanged.
                _Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        #endregion

        #region IWrapped<EditablePerson> Implementation

        /// <summary>
        /// Member of <see cref="Utility.IWrapped{T}"/> implementation.
        /// </summary>
        public EditablePerson WrapTarget { get { return this; } }

        #endregion

        #region IEditablePerson Implementation

        /// <summary>
        /// Applies changes made to the editable person object.
        /// </summary>
        public async Task CommitChangesAsync()
        {
            // The second argument of Person is its away time: an existing person keeps the one
            // stored now, a new person starts away from now, truncated to the second.
            var wentAway = !PersonId.HasValue ? DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second)
                : (await ClientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false)).People.TryGetValue(PersonId.Value, out Person person) ? person.WentAway : null;
            await ClientProxy.ChangeApplicationListener.ApplyChangesAsync(
                new ChangeSet(
                    createOrUpdatePeople: new[]
                    {
                        new
                        {
                            // A null PersonId marks a new person, so a fresh key is generated here.
                            Key = PersonId ?? Guid.NewGuid(),
                            Value = new Person
                            (
                                _Name,
                                wentAway
                            )
                        }
                    }
                    .ToDictionary(i => i.Key, i => i.Value)
                )
            ).ConfigureAwait(false);
        }
  
        #endregion

        /// <summary>
        /// Static factory method to create an editable <see cref="Person"/>.
        /// </summary>
        public static async Task<IEditablePerson> CreateAsync(IClientProxy clientProxy, Guid? personId = default(Guid?))
        {
            // Initialization finishes before the person is wrapped, so callers never get a
            // half-loaded object.
            var editablePerson = new EditablePerson();

            // initialize the person:
            await editablePerson.InitializeAsync(clientProxy, personId).ConfigureAwait(continueOnCapturedContext: false);
                
            // wrap and return the person:
            return clientProxy.WrapTarget.WrapEditablePerson(editablePerson);
        }
    }
}
