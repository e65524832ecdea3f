/*
 * Holds the editable state of one attribute-value filter and keeps its dependent parts consistent
 * as the user changes them. CreateAsync builds the object and awaits InitializeAsync, which loads
 * attributes from a ChangeApplicationListener snapshot and selects the first. Setting Attribute
 * rebuilds the operation list and option flags, then picks the first operation. Setting
 * FilterOperation then chooses a parameter type and creates a fresh parameter and scratch value.
 * Paired properties (FilterParameter with FilterParameterIdEntity, UIEditScratch with
 * UIEditScratchIdEntity) share one backing value and raise change notifications for both.
 */
using Allevik.Entities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;

namespace Allevik.Client.Views
{
	public class EditableAttributeValueFilter : IEditableAttributeValueFilter, INotifyPropertyChanged
	{
		#region Constants
		/// <summary>
		/// Operation masks tested with bitwise AND, so a mask counts as present when any of its
		/// bits is set in the tested value.
		/// </summary>
		private const FilterOperation EnumeratedFilterOperations = Views.FilterOperation.GuidOperations;
		private const FilterOperation TextFilterOperations = Views.FilterOperation.StringOperations;
		private const FilterOperation NegateOperation = Views.FilterOperation.Negate;
		private const FilterOperation CaseInsensitiveOperation = Views.FilterOperation.CaseInsensitive;
		private const FilterOperation AnyOperation = Views.FilterOperation.IsElementIn;
		#endregion

		#region Fields
		/// <summary>
		/// Set from clientProxy.WrapTarget during initialization. Its Owner is passed to every
		/// synchronized collection, and its wrap delegates convert each new bindable object before
		/// it is stored.
		/// </summary>
		private ClientProxy ClientProxy;

		private Boolean _Enumerated;

		private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableAttributes;
		private IBindableGuidEntity _Attribute;

		private SynchronizedObservableCollection<IBindableFilterOperation> _AvailableFilterOperations;
		private IBindableFilterOperation _FilterOperation;

		private Boolean _CanCaseInsensitive;
        private Boolean _CaseInsensitive;

        private Boolean _CanNegate;
		private Boolean _Negate;

		private EditableFilterParameterType _FilterParameterType;

		private SynchronizedObservableCollection<IBindableGuidEntity> _FilterParameterIdEntities;
		private IBindableGuidEntity _FilterParameterIdEntity;

		private Object _FilterParameter;

		/// <summary>
		/// Value the scratch input starts from; set together with _UIEditScratch whenever the
		/// operation changes.
		/// </summary>
		private Object _DefaultUIEditScratch;

		private IBindableGuidEntity _UIEditScratchIdEntity;

		private Object _UIEditScratch;
		#endregion

		#region Ctor
		private EditableAttributeValueFilter()
		{
		}

		/// <summary>
		/// Both collections must exist before the final Attribute assignment, because its setter
		/// fills them. After the ConfigureAwait(false) await the code may run off the owner's
		/// context, so each collection is given ClientProxy.Owner explicitly.
		/// </summary>
		private async Task InitializeAsync(IClientProxy clientProxy, Boolean enumerated)
		{
			ClientProxy = clientProxy.WrapTarget;

			_Enumerated = enumerated;

			var synchronizationContext = ClientProxy.Owner;
			var frame = await ClientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			// Attributes are sorted by name. When enumerated is true, attributes whose
			// IsEnumeration is false are dropped; otherwise all are kept.
			_AvailableAttributes =
				new SynchronizedObservableCollection<IBindableGuidEntity>(
					synchronizationContext,
					frame.Attributes.
						Where(a => !_Enumerated || a.Value.IsEnumeration).
						OrderBy(a => a.Value.Name).
						Select(a => ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(a.Key, a.Value.Name)))
				);
			synchronizationContext = null;

			_AvailableFilterOperations = new SynchronizedObservableCollection<IBindableFilterOperation>(ClientProxy.Owner);

			_FilterParameterIdEntities = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner);

			// With no attributes the value is null, equal to the current null, so the setter does
			// nothing and FilterOperation stays null.
			this.Attribute = _AvailableAttributes.FirstOrDefault();
		}
		#endregion

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{ 
			PropertyChanged?.Invoke(this, e);
		}

		protected void OnPropertyChanged(String propertyName) 
		{
			this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region IEditableAttributeValueFilter Members
		public Boolean Enumerated
		{
			get
			{
				return _Enumerated;
			}
		}

		public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableAttributes
		{
			get
			{
				// Each read returns a new read-only view over the same live collection, so bound
				// controls see later changes but cannot edit it.
				return new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableAttributes);
			}
		}

		public IBindableGuidEntity Attribute
		{
			get
			{
				return _Attribute;
			}

			set
			{
				// A change counts only when exactly one side is null, or when both are set with
				// different Ids; assigning another object with the same Id does nothing.
				if ((_Attribute == null) != (value == null) ||
					(_Attribute != null) && (value != null) && (_Attribute.Id != value.Id))
				{
					_Attribute = value;
					this.OnPropertyChanged("Attribute");

					_AvailableFilterOperations.Clear();
					if (value != null)
					{
						// Enumerated filters get the Guid operation set and others the string set.
						// The two flags below come from that set mask, not from the selected
						// operation.
						var filterOperation = _Enumerated ? EnumeratedFilterOperations : TextFilterOperations;

						foreach (var f in Filter.GetExplicitFilterOperations(filterOperation))
						{
							_AvailableFilterOperations.Add(ClientProxy.WrapBindableFilterOperation.Invoke(new BindableFilterOperation(f)));
						}

						this.CanCaseInsensitive = (filterOperation & CaseInsensitiveOperation) > 0;
						this.CanNegate = (filterOperation & NegateOperation) > 0;
					}

					var operation = _AvailableFilterOperations.FirstOrDefault();
					// If the first operation equals the current one, FilterOperation is first
					// reset to null so the next assignment counts as a change and rebuilds the
					// parameter for the new attribute; otherwise the previous attribute's
					// enumeration values would remain.
					if ((operation != null) && (_FilterOperation != null) && (operation.FilterOperation == _FilterOperation.FilterOperation))
					{
						this.FilterOperation = null;
					}
					this.FilterOperation = operation;
				}
			}
		}

		public ReadOnlyObservableCollection<IBindableFilterOperation> AvailableFilterOperations
		{
			get
			{
				return new ReadOnlyObservableCollection<IBindableFilterOperation>(_AvailableFilterOperations);
			}
		}

		public IBindableFilterOperation FilterOperation
		{
			get
			{
				return _FilterOperation;
			}

			set
			{
				// Same change test as Attribute, but comparing FilterOperation values instead of
				// Ids.
				if ((_FilterOperation == null) != (value == null) ||
					(_FilterOperation != null) && (value != null) && (_FilterOperation.FilterOperation != value.FilterOperation))
				{
					_FilterOperation = value;
					this.OnPropertyChanged("FilterOperation");

					var filterParameterType = EditableFilterParameterType.None;

					Object filterParameter = null;
					Object defaultUIEditScratch = null;
					if (value != null)
					{
						var filterOperation = value.FilterOperation;
						// Operations carrying the IsElementIn bit take a list parameter, others a
						// single value. Example: an enumerated filter with IsElementIn gets
						// ListOfEnumerationValueGuid, an empty entity list, and the first
						// enumeration value as the scratch default.
						if ((filterOperation & AnyOperation) > 0)
						{
							if (!_Enumerated)
							{
								filterParameterType = EditableFilterParameterType.ListOfString;

								// The string list starts empty, and the scratch default is an
								// empty string.
								filterParameter = new SynchronizedObservableCollection<String>(ClientProxy.Owner, SynchronizationMode.SynchronizeReadWrite);
								defaultUIEditScratch = String.Empty;
							}
							else
							{
								filterParameterType = EditableFilterParameterType.ListOfEnumerationValueGuid;

								// The choice list is refilled with the selected attribute's
								// enumeration values sorted by name; .Result blocks this setter
								// until the snapshot is ready. With no attribute the list stays
								// empty, and the parameter and scratch stay null.
								_FilterParameterIdEntities.Clear();
								if (_Attribute != null)
								{
									var frame = ClientProxy.ChangeApplicationListener.SnapshotAsync().Result;
									foreach (var ev in
										frame.EnumerationValues.
											Where(ev => ev.Value.AttributeId == _Attribute.Id).
											OrderBy(ev => ev.Value.CorrelatedEntity.Name))
									{
										_FilterParameterIdEntities.Add(ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(ev.Key, ev.Value.CorrelatedEntity.Name)));
									}

									filterParameter = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, SynchronizationMode.SynchronizeReadWrite);
									defaultUIEditScratch = _FilterParameterIdEntities.FirstOrDefault();
								}
							}
						}
						else
						{
							if (!_Enumerated)
							{
								filterParameterType = EditableFilterParameterType.String;

								filterParameter = String.Empty;
							}
							else
							{
								filterParameterType = EditableFilterParameterType.EnumerationValueSingleGuid;

								_FilterParameterIdEntities.Clear();
								if (_Attribute != null)
								{
									var frame = ClientProxy.ChangeApplicationListener.SnapshotAsync().Result;
									foreach (var ev in
										frame.EnumerationValues.
											Where(ev => ev.Value.AttributeId == _Attribute.Id).
											OrderBy(ev => ev.Value.CorrelatedEntity.Name))
									{
										_FilterParameterIdEntities.Add(ClientProxy.WrapBindableGuidEntity.Invoke(new BindableGuidEntity(ev.Key, ev.Value.CorrelatedEntity.Name)));
									}

									// Preselects the first enumeration value, or null when the
									// attribute has none.
									filterParameter = _FilterParameterIdEntities.FirstOrDefault();
								}
							}
						}
					}
					// Fields are written first so every notification raised by the setters below
					// already sees the complete new state. The FilterParameter and UIEditScratch
					// setters also refresh their paired entity fields.
					_FilterParameterType = filterParameterType;
					_FilterParameter = filterParameter;
					_DefaultUIEditScratch = defaultUIEditScratch;
					_UIEditScratch = defaultUIEditScratch;

					this.FilterParameterType = filterParameterType;
					this.FilterParameter = filterParameter;
					this.DefaultUIEditScratch = defaultUIEditScratch;
					this.UIEditScratch = defaultUIEditScratch;
				}
			}
		}

		public Boolean CanCaseInsensitive
		{
			get
			{
				return _CanCaseInsensitive;
			}

			private set
			{
				_CanCaseInsensitive = value;
				this.OnPropertyChanged("CanCaseInsensitive");
			}
		}

		/// <summary>
		/// Stored and announced on every set, even when the value is unchanged; CanCaseInsensitive
		/// is not consulted here.
		/// </summary>
		public Boolean CaseInsensitive
		{
			get
			{
				return _CaseInsensitive;
			}

			set
			{
				_CaseInsensitive = value;
				this.OnPropertyChanged("CaseInsensitive");
			}
		}

		public Boolean CanNegate
		{
			get
			{
				return _CanNegate;
			}

			private set
			{
				_CanNegate = value;
				this.OnPropertyChanged("CanNegate");
			}
		}

		public Boolean Negate
		{
			get
			{
				return _Negate;
			}

			set
			{
				_Negate = value;
				this.OnPropertyChanged("Negate");
			}
		}

		public EditableFilterParameterType FilterParameterType
		{
			get
			{
				return _FilterParameterType;
			}

			private set
			{
				_FilterParameterType = value;
				this.OnPropertyChanged("FilterParameterType");
			}
		}

		/// <summary>
		/// Options for the enumeration value pickers. The same instance is cleared and refilled
		/// rather than replaced, so existing bindings stay attached.
		/// </summary>
		public SynchronizedObservableCollection<IBindableGuidEntity> FilterParameterIdEntities
		{
			get
			{
				return _FilterParameterIdEntities;
			}
		}

		public IBindableGuidEntity FilterParameterIdEntity
		{
			get
			{
				return _FilterParameterIdEntity;
			}

			// Writes the same backing value as FilterParameter and raises both notifications, so
			// either binding updates.
			set
			{
				_FilterParameterIdEntity = value;

				_FilterParameter = value;

				this.OnPropertyChanged("FilterParameterIdEntity");
				this.OnPropertyChanged("FilterParameter");
			}
		}

		public Object FilterParameter
		{
			get
			{
				return _FilterParameter;
			}

			set
			{
				_FilterParameter = value;

				// A non-entity value, such as a string or a list, makes FilterParameterIdEntity
				// null.
				_FilterParameterIdEntity = value as IBindableGuidEntity;

				this.OnPropertyChanged("FilterParameter");
				this.OnPropertyChanged("FilterParameterIdEntity");
			}
		}

		public Object DefaultUIEditScratch
		{
			get
			{
				return _DefaultUIEditScratch;
			}

			set
			{
				_DefaultUIEditScratch = value; 

				this.OnPropertyChanged("DefaultUIEditScratch");
			}
		}

		public IBindableGuidEntity UIEditScratchIdEntity
		{
			get
			{
				return _UIEditScratchIdEntity;
			}

			set
			{
				_UIEditScratchIdEntity = value;

				_UIEditScratch = value;

				this.OnPropertyChanged("UIEditScratchIdEntity");
				this.OnPropertyChanged("UIEditScratch");
			}
		}

		public Object UIEditScratch
		{
			get
			{
				return _UIEditScratch;
			}

			set
			{
				_UIEditScratch = value;

				// Same pairing as FilterParameter: a string scratch value clears
				// UIEditScratchIdEntity.
				_UIEditScratchIdEntity = value as IBindableGuidEntity;

				this.OnPropertyChanged("UIEditScratch");
				this.OnPropertyChanged("UIEditScratchIdEntity");
			}
		}
		#endregion

		#region Static Factory
		/// <summary>
		/// The only way to build an instance, since the constructor is private. Callers receive the
		/// object after WrapEditableAttributeValueFilter has been applied, not the raw instance.
		/// </summary>
		public static async Task<IEditableAttributeValueFilter> CreateAsync(IClientProxy clientProxy, Boolean enumerated)
		{
			var result = new EditableAttributeValueFilter();
			await result.InitializeAsync(clientProxy, enumerated).ConfigureAwait(false);
			return clientProxy.WrapTarget.WrapEditableAttributeValueFilter.Invoke(result);
		}
		#endregion
	}
}
