/*
 * Edits one attribute's name, notes and enumeration flag, either starting blank or loaded from a
 * change-listener snapshot, and writes the result back as a change set. CreateAsync builds the
 * object, runs InitializeAsync to load the snapshot entry, then passes it through the proxy's
 * wrapping delegate. Callers then edit the properties, which raise change notifications, and
 * finish with CommitChangesAsync.
 */
namespace Allevik.Client.Management
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;

    public class EditableAttribute : IEditableAttribute, IWrapped<EditableAttribute>, INotifyPropertyChanged
    {
        private ClientProxy ClientProxy;
        /// <summary>
        /// Stays null for a new attribute, and also when the requested id is not in the snapshot,
        /// so that case is committed as a new attribute.
        /// </summary>
        private Guid? AttributeId;

        private string _Name;
        private string _Notes;
        private bool _IsEnumeration;
        private bool _IsEnumerationLocked;

        private EditableAttribute()
        {
        }

        private async Task InitializeAsync(IClientProxy clientProxy, Guid? attributeId = null)
        {
            ClientProxy = clientProxy.WrapTarget;
            if (attributeId.HasValue)
            {
                var snapshot = await
                    ClientProxy.ChangeApplicationListener.SnapshotAsync()
                    .ConfigureAwait(false);

                Allevik.Entities.Attribute attribute;
                if (snapshot.Attributes.TryGetValue(attributeId.Value, out attribute))
                {
                    AttributeId = attributeId;
                    _Name = attribute.Name;
                    _Notes = attribute.Notes;
                    _IsEnumeration = attribute.IsEnumeration;
                    // Once an attribute is loaded, its enumeration flag can no longer change, and
                    // the IsEnumeration setter enforces this.
                    _IsEnumerationLocked = true;
                }
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Notes
        {
            get { return _Notes; }
            set
            {
                _Notes = value;
                OnPropertyChanged("Notes");
            }
        }

        public bool IsEnumeration
        {
            get { return _IsEnumeration; }
            set
            {
                if (!_IsEnumerationLocked)
                {
                    _IsEnumeration = value;
                }
                // The notification is raised even when the lock discards the value, so a bound
                // view reads back the kept value.
                OnPropertyChanged("IsEnumeration");
            }
        }

        public bool IsEnumerationLocked { get { return _IsEnumerationLocked; } }

        public EditableAttribute WrapTarget { get { return this; } }

        public async Task CommitChangesAsync()
        {
            // A loaded attribute keeps its id, while a new one gets a fresh Guid generated at
            // commit time.
            var attributeId = AttributeId ?? Guid.NewGuid();
            // AddCreatedEnumeratedAttributeAsync is called only for a new attribute flagged as an
            // enumeration, and it runs before the change set is applied.
            if (!AttributeId.HasValue && _IsEnumeration)
            {
                await ClientProxy.AddCreatedEnumeratedAttributeAsync(attributeId)
                    .ConfigureAwait(false);
            }

            // New and loaded attributes alike go under createOrUpdateAttributes, keyed by their id.
            await ClientProxy.ChangeApplicationListener.ApplyChangesAsync(
                new Allevik.Entities.ChangeSet(
                    createOrUpdateAttributes: new System.Collections.Generic.Dictionary<Guid, Allevik.Entities.Attribute>
                {
                    {attributeId, new Allevik.Entities.Attribute(Name, Notes, IsEnumeration)}
                }), false)
                .ConfigureAwait(false);
        }

        public static async Task<IEditableAttribute> CreateAsync(IClientProxy clientProxy, Guid? attributeId = null)
        {
            // The constructor is private, so this is the only way to get an instance, and callers
            // receive whatever the proxy's WrapEditableAttribute delegate returns for it.
            var editableAttribute = new EditableAttribute();
            await editableAttribute.InitializeAsync(clientProxy, attributeId);
            return clientProxy.WrapTarget.WrapEditableAttribute.Invoke(editableAttribute);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) { PropertyChanged?.Invoke(this, e); }
        protected void OnPropertyChanged(string propertyName) { OnPropertyChanged(new PropertyChangedEventArgs(propertyName)); }
    }
}
