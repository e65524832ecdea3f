/*
 * Backs an editor for one attribute value. The user picks an attribute from a list built from a
 * change-listener snapshot; for an enumeration attribute the value is chosen from that attribute's
 * enumeration values, and otherwise it is a free object. InititalizeAsync must run before the
 * Attribute setter is used, because the setter reads ClientProxy and the enumeration collection.
 * Value and EnumerationValue mirror each other, and SetInitials records the current state as a
 * baseline.
 */
namespace Allevik.Client.Management
{
    using Client;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using Views.Entities;
    using Allevik.Client.Localization;
    using System.Threading.Tasks;
    using System.Linq;

    public class EditableAttributeValue : IEditableAttributeValue, IWrapped<EditableAttributeValue>, INotifyPropertyChanged
    {
        internal ClientProxy ClientProxy;

        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableAttributes;
        private IBindableGuidEntity _Attribute;

        private bool _IsEnumeration;
        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableEnumerationValues;
        internal IBindableGuidEntity InitialEnumerationValue;
        private IBindableGuidEntity _EnumerationValue;

        internal object InitialValue;
        private object _Value;

        internal bool WasSet;
        private bool _IsSet;

        internal EditableAttributeValue() { }

        internal async Task InititalizeAsync(ClientProxy clientProxy)
        {
            ClientProxy = clientProxy;

            var snapshot = await ClientProxy.ChangeApplicationListener.SnapshotAsync()
                .ConfigureAwait(false);

            _AvailableAttributes = new SynchronizedObservableCollection<IBindableGuidEntity>(
                ClientProxy.Owner,
                snapshot.Attributes.Select(kv => ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(kv.Key, kv.Value.Name))));
            // This collection is created before Attribute is assigned below, because the Attribute
            // setter clears and refills it.
            _AvailableEnumerationValues = new SynchronizedObservableCollection<IBindableGuidEntity>(
                ClientProxy.Owner);
            // Selecting the first attribute fills the enumeration list and Value. With no
            // attributes this is null, which equals the current null, so nothing runs and
            // IsEnumeration stays false.
            Attribute = _AvailableAttributes.FirstOrDefault();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableAttributes
        {
            // A new read-only wrapper is made on each read over the same underlying collection, so
            // later changes still show through.
            get { return new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableAttributes); }
        }

        public IBindableGuidEntity Attribute
        {
            get { return _Attribute; }
            set
            {
                // Acts only when exactly one side is null, or when both are set with different
                // ids. Assigning another object with the same Id does nothing.
                if (_Attribute == null != (value == null) ||
                    (_Attribute != null && value != null && _Attribute.Id != value.Id)) // To change bindings...
                {
                    _Attribute = value;
                    OnPropertyChanged("Attribute");
                    _AvailableEnumerationValues.Clear();
                    var snapshot = ClientProxy.ChangeApplicationListener.SnapshotAsync().Result;
                    Allevik.Entities.Attribute attribute;
                    // An id missing from the snapshot, or a non-enumeration attribute, leaves the
                    // list empty and IsEnumeration false.
                    if (_Attribute != null &&
                        snapshot.Attributes.TryGetValue(_Attribute.Id, out attribute) &&
                        attribute.IsEnumeration)
                    {
                        _IsEnumeration = true;
                        // An entry with Guid.Empty and the no-selection text comes first, followed
                        // by the values sorted by correlated entity name. For example, Red and
                        // Blue give None, Blue, Red.
                        _AvailableEnumerationValues.Add(
                            ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(Guid.Empty, Text.SelectionNone)));
                        foreach (var ev in 
                            snapshot.EnumerationValues
                                .Where(ev => ev.Value.AttributeId == _Attribute.Id)
                                .OrderBy(ev => ev.Value.CorrelatedEntity.Name))
                        {
                            _AvailableEnumerationValues.Add(
                                ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(ev.Key, ev.Value.CorrelatedEntity.Name)));
                        }
                    }
                    else
                    {
                        _IsEnumeration = false;
                    }
                    OnPropertyChanged("IsEnumeration");
                    // An enumeration attribute starts on its no-selection entry and any other
                    // attribute starts with null. Either way, the Value setter also updates
                    // EnumerationValue.
                    if (_IsEnumeration)
                    {
                        Value = _AvailableEnumerationValues.FirstOrDefault();
                    }
                    else
                    {
                        Value = null;
                    }
                }
            }
        }

        public bool IsEnumeration { get { return _IsEnumeration; } }

        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableEnumerationValues
        {
            get { return new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableEnumerationValues); }
        }

        public IBindableGuidEntity EnumerationValue
        {
            get { return _EnumerationValue; }
            set
            {
                _EnumerationValue = value;
                OnPropertyChanged("EnumerationValue");
                // Setting the enumeration entry also makes it the Value, so both read the same
                // object.
                _Value = value;
                OnPropertyChanged("Value");
            }
        }

        public object Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                OnPropertyChanged("Value");
                // A Value that is not an IBindableGuidEntity leaves EnumerationValue null while
                // Value keeps the object.
                _EnumerationValue = value as IBindableGuidEntity;
                OnPropertyChanged("EnumerationValue");
            }
        }

        public bool IsSet
        {
            get { return _IsSet; }
            set
            {
                _IsSet = value;
                OnPropertyChanged("IsSet");
            }
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) { PropertyChanged?.Invoke(this, e); }
        protected void OnPropertyChanged(string propertyName) { OnPropertyChanged(new PropertyChangedEventArgs(propertyName)); }

        public EditableAttributeValue WrapTarget { get { return this; } }

        /// <summary>
        /// Copies the current enumeration value, Value and IsSet into the internal Initial fields
        /// and WasSet.
        /// </summary>
        internal void SetInitials()
        {
            InitialEnumerationValue = _EnumerationValue;
            InitialValue = _Value;
            WasSet = _IsSet;
        }
    }
}
