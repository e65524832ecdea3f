/*
 * Builds a bindable, editable model of one enumeration value. Instances come only from the static
 * CreateAsync factories, which construct the object, run one of two InitializeAsync overloads and
 * then wrap the result through the client proxy. Both initializers take a snapshot from the change
 * application listener, keep the enumeration attributes sorted by name, and throw
 * FunctionalException if there are none. One overload picks the initial attribute from a view's
 * filters. The other loads an existing value and locks its attribute. CommitChangesAsync then
 * sends a single create-or-update entry in a ChangeSet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;

namespace Allevik.Client.Management
{
	public class EditableEnumerationValue : IEditableEnumerationValue
	{
		/// <summary>
		/// Assigned during initialization and used by CommitChangesAsync, so committing relies on
		/// the factories having finished initialization first.
		/// </summary>
		private ClientProxy ClientProxy;

		/// <summary>
		/// Null for a new value, so each commit of a new value generates a fresh Guid key; set only
		/// when the id-based initializer finds the value in the snapshot.
		/// </summary>
		private Guid? EnumerationValueId;

		#region IEditableEnumerationValue

		private SynchronizedObservableCollection<IBindableGuidEntity> _EnumeratedAttributes;
		public ReadOnlyObservableCollection<IBindableGuidEntity> EnumeratedAttributes
		{
			// Each read builds a new read-only wrapper over the same underlying synchronized
			// collection.
			get { return new ReadOnlyObservableCollection<IBindableGuidEntity>(_EnumeratedAttributes); }
		}

		private IBindableGuidEntity _Attribute;
		public IBindableGuidEntity Attribute
		{
			get { return _Attribute; }
			set
			{
				_Attribute = value;
				OnPropertyChanged("Attribute");
			}
		}

		/// <summary>
		/// There is no setter; only the id-based initializer sets it, when the value exists in the
		/// snapshot.
		/// </summary>
		private bool _AttributeLocked;
		public bool AttributeLocked
		{
			get { return _AttributeLocked; }
		}

		private string _Name;
		public string Name
		{
			get { return _Name; }
			set
			{
				_Name = value;
				OnPropertyChanged("Name");
			}
		}

		/// <summary>
		/// Returns the instance itself, so callers holding the proxy-wrapped interface can reach
		/// the concrete object.
		/// </summary>
		public EditableEnumerationValue WrapTarget { get { return this; } }

		public async Task CommitChangesAsync()
		{
			// With no attribute selected, the commit sends nothing.
			if (_Attribute != null)
				await ClientProxy.ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(
					createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>
					{
						{
							EnumerationValueId ?? Guid.NewGuid(),
							new AttributeCorrelation<EnumerationValue>(_Attribute.Id, new EnumerationValue(_Name))
						}
					})).ConfigureAwait(false);
		}

		#endregion

		private EditableEnumerationValue()
		{ }

		private async Task InitializeAsync(
			IClientProxy clientProxy,
			IView<IViewEnumerationValue> enumerationValueView)
		{
			ClientProxy = clientProxy.WrapTarget;

			var snapshot = await ClientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

			var allEnumeratedAttributesCollection = snapshot.Attributes
				.Where(a => a.Value.IsEnumeration)
				.OrderBy(a => a.Value.Name)
				.Select(a => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(a.Key, a.Value.Name)))
				.ToList();
			if (allEnumeratedAttributesCollection.Count == 0)
				throw new FunctionalException(Localization.Text.EditableEnumerationValueNoEnumeratedAttributesMessage, Localization.Text.EditableEnumerationValueNoEnumeratedAttributesCaption);

			// Currently not using the ReadOnlyCollection<IBindableGuidEntity> because it can cause issues with the data
			// grid columns object if there are multiple editable attribute instances.
			_EnumeratedAttributes = new SynchronizedObservableCollection<IBindableGuidEntity>(
				ClientProxy.Owner,
				allEnumeratedAttributesCollection);

			{ // get most relevant initial value from the passed enumeration value view
				// Uses the first filter on AttributeId whose operation includes Equals or
				// ContainedIn and does not include Negate.
				const string attributeIdPropertyName = "AttributeId";
				var f = enumerationValueView?.PredicateDefinition
					?.Filters
					?.FirstOrDefault(f =>
						f.Property.Name == attributeIdPropertyName &&
						(f.FilterOperation & (FilterOperation.Equals | FilterOperation.ContainedIn)) > 0 &&
						((f.FilterOperation & FilterOperation.Negate) == 0));

				if (f != null)
				{
					Guid? attributeId = default(Guid?);
					// Equals is checked first, so if both flags are set the parameter is cast to a
					// single Guid. For ContainedIn the first listed id is taken, and an empty list
					// yields null.
					if ((f.FilterOperation & FilterOperation.Equals) > 0)
						attributeId = (Guid)f.FilterParameter;
					else if ((f.FilterOperation & FilterOperation.ContainedIn) > 0)
						attributeId = ((IEnumerable<Guid>)f.FilterParameter).Cast<Guid?>().FirstOrDefault();
					// An id that is not among the enumeration attributes leaves _Attribute null,
					// which the fallback below then handles.
					if (attributeId.HasValue)
						_Attribute = _EnumeratedAttributes.FirstOrDefault(a => a.Id == attributeId);
				}
			}

			// Backing fields are set directly here, so no PropertyChanged is raised. The list is
			// non-empty, so this always picks the first attribute by name.
			if (_Attribute == null)
				_Attribute = _EnumeratedAttributes.FirstOrDefault();
		}

		private async Task InitializeAsync(
			IClientProxy clientProxy,
			Guid enumerationValueId)
		{
			ClientProxy = clientProxy.WrapTarget;

			var snapshot = await ClientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

			var allEnumeratedAttributesCollection = snapshot.Attributes
				.Where(a => a.Value.IsEnumeration)
				.OrderBy(a => a.Value.Name)
				.Select(a => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(a.Key, a.Value.Name)))
				.ToList();
			if (allEnumeratedAttributesCollection.Count == 0)
				throw new FunctionalException(Localization.Text.EditableEnumerationValueNoEnumeratedAttributesMessage, Localization.Text.EditableEnumerationValueNoEnumeratedAttributesCaption);

			// Currently not using the ReadOnlyCollection<IBindableGuidEntity> because it can cause issues with the data
			// grid columns object if there are multiple editable attribute instances.
			_EnumeratedAttributes = new SynchronizedObservableCollection<IBindableGuidEntity>(
				ClientProxy.Owner,
				allEnumeratedAttributesCollection);

			AttributeCorrelation<EnumerationValue> enumerationValue;
			// An unknown id leaves EnumerationValueId null and the attribute unlocked, so a later
			// commit creates a new value under a new Guid.
			if (snapshot.EnumerationValues.TryGetValue(enumerationValueId, out enumerationValue))
			{
				EnumerationValueId = enumerationValueId;
				// First throws if the stored value's attribute is not an enumeration attribute in
				// the snapshot.
				_Attribute = _EnumeratedAttributes.First(a => a.Id == enumerationValue.AttributeId);
				_AttributeLocked = true;
				_Name = enumerationValue.CorrelatedEntity.Name;
			}

			// Reached with a null attribute only when the id was not found.
			if (_Attribute == null)
				_Attribute = _EnumeratedAttributes.FirstOrDefault();
		}

		public static async Task<IEditableEnumerationValue> CreateAsync(
			IClientProxy clientProxy,
			IView<IViewEnumerationValue>enumerationValueView = null)
		{
			// The parameterless constructor is private, so the only path to an instance is
			// construction followed by awaited initialization.
			var editableEnumerationValue = new EditableEnumerationValue();
			await editableEnumerationValue.InitializeAsync(clientProxy, enumerationValueView).ConfigureAwait(false);

			// Returns the proxy's wrapper rather than the raw instance.
			return clientProxy.WrapTarget.WrapEditableEnumerationValue(editableEnumerationValue);
		}

		public static async Task<IEditableEnumerationValue> CreateAsync(
			IClientProxy clientProxy,
			Guid enumerationValueId)
		{
			var editableEnumerationValue = new EditableEnumerationValue();
			await editableEnumerationValue.InitializeAsync(clientProxy, enumerationValueId).ConfigureAwait(false);

			return clientProxy.WrapTarget.WrapEditableEnumerationValue(editableEnumerationValue);
		}

		#region INotifyPropertyChanged

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Does nothing when no handler is subscribed.
			PropertyChanged?.Invoke(this, e);
		}
		protected void OnPropertyChanged(string propertyName)
		{
			OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
