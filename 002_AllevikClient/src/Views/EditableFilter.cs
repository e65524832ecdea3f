/*
 * Backs a UI editor for one filter condition on a view entity type, using reflection over its view
 * properties. Selecting a property rebuilds the list of allowed operations and selects the first.
 * Selecting an operation works out the parameter's kind, fills the id-entity choice list, and
 * creates a fresh parameter and edit scratch. The parameter and its id-entity view share one
 * value, as do the scratch and its id-entity view. Instances come only from CreateAsync, which
 * initializes and then wraps them through the client proxy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Allevik.Client.Views.Entities;
using Operation = Allevik.Client.Views.FilterOperation;

namespace Allevik.Client.Views
{
	/// <summary>
	/// Editable state of one filter on a view property. Changing the property refills the
	/// operations, and changing the operation resets the parameter type, parameter and edit
	/// scratch; every change raises PropertyChanged.
	/// </summary>
	public class EditableFilter<TEntity> : IEditableFilter<TEntity>, INotifyPropertyChanged where TEntity : IViewEntityBase
	{
		#region Fields
		/// <summary>
		/// The unwrapped proxy, which supplies the collection owner, the wrap delegates and the
		/// entity dictionaries that GetIdEntities reads.
		/// </summary>
		private ClientProxy ClientProxy;

		private SynchronizedObservableCollection<IBindableFilterProperty> _AvailableProperties;
		private IBindableFilterProperty _Property;

		private SynchronizedObservableCollection<IBindableFilterOperation> _AvailableFilterOperations;
		private IBindableFilterOperation _FilterOperation;

		private Boolean _CanCaseInsensitive;
		private Boolean _CaseInsensitive;

		private Boolean _CanNegate;
		private Boolean _Negate;

		private EditableFilterParameterType _FilterParameterType;

		private SynchronizedObservableCollection<IBindableGuidEntity> _FilterParameterIdEntities;
		/// <summary>
		/// Always set together with _FilterParameter: the entity is the parameter if it is an
		/// IBindableGuidEntity, otherwise null.
		/// </summary>
		private IBindableGuidEntity _FilterParameterIdEntity;

		private Object _FilterParameter;

		private Object _DefaultUIEditScratch;

		/// <summary>
		/// Mirrors _UIEditScratch in the same way the id entity mirrors the parameter.
		/// </summary>
		private IBindableGuidEntity _UIEditScratchIdEntity;

		private Object _UIEditScratch;
		#endregion

		#region Ctor
		/// <summary>
		/// Construction goes through CreateAsync so Initialize always runs before the instance is
		/// wrapped and used.
		/// </summary>
		private EditableFilter()
		{
		}

		private void Initialize(IClientProxy clientProxy)
		{
			ClientProxy = clientProxy.WrapTarget;

			// Every property marked as a view property is offered, sorted by its shown name, and
			// the first one is selected by default.
			_AvailableProperties =
				new SynchronizedObservableCollection<IBindableFilterProperty>(
					ClientProxy.Owner,
					typeof(TEntity).GetDeepRuntimeProperties().
						Where(p => p.GetCustomAttribute<ViewPropertyAttribute>() != null).
						Select(p => ClientProxy.WrapBindableFilterProperty.Invoke(new BindableFilterProperty(p))).
						OrderBy(p => p.Name)
				);

			// Starts empty; the Property setter fills it.
			_AvailableFilterOperations = new SynchronizedObservableCollection<IBindableFilterOperation>(ClientProxy.Owner);

			_FilterParameterIdEntities = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner);

			// This goes through the setter so the operations and parameter are built at once. With
			// no view properties it stays null, and the setter then does nothing because null
			// equals null.
			this.Property = _AvailableProperties.FirstOrDefault();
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

		#region IEditableFilter Members
		public ReadOnlyObservableCollection<IBindableFilterProperty> AvailableProperties
		{
			get
			{
				// A new read-only wrapper on each get over the same live collection.
				return new ReadOnlyObservableCollection<IBindableFilterProperty>(_AvailableProperties);
			}
		}

		public IBindableFilterProperty Property
		{
			get
			{
				return _Property;
			}

			set
			{
				// Change is judged by PropertyInfo, not by the wrapper instance, so picking
				// another wrapper of the same property does not reset anything.
				if ((_Property == null) != (value == null) ||
					(_Property != null) && (value != null) && (_Property.PropertyInfo != value.PropertyInfo))
				{
					_Property = value;
					this.OnPropertyChanged("Property");

					_AvailableFilterOperations.Clear();
					if (value != null)
					{
						// The allowed set is a flags value. The explicit operations listed come
						// from it, and the CaseInsensitive and Negate bits only switch the
						// matching options on or off.
						var filterOperation = Filter.GetAllowedFilterOperations(value.PropertyInfo);

						foreach (var f in Filter.GetExplicitFilterOperations(filterOperation))
						{
							_AvailableFilterOperations.Add(ClientProxy.WrapBindableFilterOperation.Invoke(new BindableFilterOperation(f)));
						}

						// Only availability is updated here; the current CaseInsensitive and
						// Negate choices keep their values.
						this.CanCaseInsensitive = (filterOperation & Operation.CaseInsensitive) > 0;
						this.CanNegate = (filterOperation & Operation.Negate) > 0;
					}

					// As for attribute value filters, the operation is cleared first when the new
					// first one equals it, so the parameter is rebuilt for the new property.
					var operation = _AvailableFilterOperations.FirstOrDefault();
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
				// The same null-or-different test as Property, here on the flag value of the
				// operation.
				if ((_FilterOperation == null) != (value == null) ||
					(_FilterOperation != null) && (value != null) && (_FilterOperation.FilterOperation != value.FilterOperation))
				{
					_FilterOperation = value;
					this.OnPropertyChanged("FilterOperation");

					// With no operation or no property, the parameter type ends as None and the
					// parameter and scratch as null.
					var filterParameterType = EditableFilterParameterType.None;

					Object filterParameter = null;
					Object defaultUIEditScratch = null;
					if (value != null && _Property != null)
					{
						var filterOperation = value.FilterOperation;
						var property = _Property.PropertyInfo;
						// Nullable properties use their underlying type, so an int? property is
						// handled as Int32.
						var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
						// Every offered property carries this attribute, because Initialize
						// filtered on it.
						var filterIdType = property.GetCustomAttribute<ViewPropertyAttribute>().FilterIdType;

						// The id-entity list is rebuilt on every operation change and left empty
						// when the property has no id type.
						_FilterParameterIdEntities.Clear();
						if (filterIdType != FilterIdType.None)
						{
							foreach (var e in GetIdEntities(filterIdType).OrderBy(e => e.Name))
							{
								_FilterParameterIdEntities.Add(ClientProxy.WrapBindableGuidEntity.Invoke(e));
							}
						}

						// Attribute value filters take a list of value filters, IsElementIn a list
						// of values or entities, and any other operation a single one.
						if ((filterOperation & Operation.ApplyAttributeValueFilters) > 0)
						{
							// The enumerated operation flag picks the enumerated list; every other
							// attribute value operation gets the text list.
							filterParameterType = (filterOperation & Operation.ApplyEnumeratedAttributeValueFilters) > 0 ? EditableFilterParameterType.ListOfEnumeratedAttributeValueFilter : EditableFilterParameterType.ListOfTextAttributeValueFilter;

							filterParameter = new SynchronizedObservableCollection<IEditableAttributeValueFilter>(ClientProxy.Owner, SynchronizationMode.SynchronizeReadWrite);
						}
						else if ((filterOperation & Operation.IsElementIn) > 0)
						{
							if (filterIdType != FilterIdType.None)
							{
								// The enum name is composed, so the member must exist: for
								// example, filter id type Item gives "ListOfItemGuid". An unknown
								// name makes Enum.Parse throw ArgumentException.
								filterParameterType = (EditableFilterParameterType)Enum.Parse(typeof(EditableFilterParameterType), "ListOf" + filterIdType + "Guid");

								filterParameter = new SynchronizedObservableCollection<IBindableGuidEntity>(ClientProxy.Owner, SynchronizationMode.SynchronizeReadWrite);
								// The scratch starts on the first entity, or null when there are
								// none.
								defaultUIEditScratch = _FilterParameterIdEntities.FirstOrDefault();
							}
							else
							{
								// For example, a byte? property becomes Byte, then "UInt8", then
								// "ListOfUInt8".
								filterParameterType = (EditableFilterParameterType)Enum.Parse(typeof(EditableFilterParameterType), "ListOf" + GetTypeName(type));

								// A collection typed to the property's element type is made by
								// reflection, using the same owner and read-write mode as the
								// other lists.
								filterParameter = Activator.CreateInstance(typeof(SynchronizedObservableCollection<>).MakeGenericType(type), ClientProxy.Owner, SynchronizationMode.SynchronizeReadWrite);
								defaultUIEditScratch = GetDefaultValue(type);
							}
						}
						else if (filterIdType != FilterIdType.None)
						{
							// For example, Person gives "PersonSingleGuid", and the parameter
							// starts on the first entity or null.
							filterParameterType = (EditableFilterParameterType)Enum.Parse(typeof(EditableFilterParameterType), filterIdType + "SingleGuid");

							filterParameter = _FilterParameterIdEntities.FirstOrDefault();
						}
						else
						{
							// For example, a string property gives "String" with String.Empty, and
							// an int property gives "Int32" with 0.
							filterParameterType = (EditableFilterParameterType)Enum.Parse(typeof(EditableFilterParameterType), GetTypeName(type));

							filterParameter = GetDefaultValue(type);
						}
					}
					// All fields are assigned before any event is raised, so handlers of the first
					// notification already read the new values of the rest.
					_FilterParameterType = filterParameterType;
					_FilterParameter = filterParameter;
					_DefaultUIEditScratch = defaultUIEditScratch;
					_UIEditScratch = defaultUIEditScratch;

					// The setters then raise PropertyChanged for each value, and also for the
					// paired id-entity properties.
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
				// Raises the event even when the value is unchanged; the same holds for the other
				// flag setters below.
				_CanCaseInsensitive = value;
				this.OnPropertyChanged("CanCaseInsensitive");
			}
		}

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

		public SynchronizedObservableCollection<IBindableGuidEntity> FilterParameterIdEntities
		{
			get
			{
				// The same instance is kept for the object's lifetime and only cleared and
				// refilled, so bindings to it stay attached.
				return _FilterParameterIdEntities;
			}
		}

		public IBindableGuidEntity FilterParameterIdEntity
		{
			get
			{
				return _FilterParameterIdEntity;
			}

			set
			{
				// Choosing an entity also replaces the parameter, and both changes are announced.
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

				// A parameter that is not an entity, such as a list or a number, sets the entity
				// view to null.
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

				// Choosing an entity also replaces the scratch value.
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

				// A scratch value that is not an entity sets the entity view to null.
				_UIEditScratchIdEntity = value as IBindableGuidEntity;

				this.OnPropertyChanged("UIEditScratch");
				this.OnPropertyChanged("UIEditScratchIdEntity");
			}
		}
		#endregion

		#region Helpers
		/// <summary>
		/// The parameter type names use Int8 and UInt8 for sbyte and byte.
		/// </summary>
		private static String GetTypeName(Type type)
		{
			// This keeps the composed enum names above: sbyte gives "Int8", byte gives "UInt8",
			// and any other type gives its CLR short name, such as "Decimal".
			return type == typeof(SByte) ? "Int8" : type == typeof(Byte) ? "UInt8" : type.Name;
		}

		private static Object GetDefaultValue(Type type)
		{
			// String has no parameterless constructor, so it gets String.Empty; value types get
			// their zero default, such as 0 or false.
			return type == typeof(String) ? String.Empty : Activator.CreateInstance(type);
		}

		private IEnumerable<BindableGuidEntity> GetIdEntities(FilterIdType filterIdType)
		{
			// Display names are built per kind, and periods show their start in local time. Any id
			// type other than the five named falls through to people, and ToList takes a snapshot.
			switch (filterIdType)
			{
				case FilterIdType.Attribute: return ClientProxy.AttributesById.Values.Select(e => new BindableGuidEntity(e.Id, e.Name)).ToList();
				case FilterIdType.EnumerationValue: return ClientProxy.EnumerationValuesById.Values.Select(e => new BindableGuidEntity(e.Id, e.AttributeName + ": " + e.Name)).ToList();
				case FilterIdType.Interest: return ClientProxy.InterestsById.Values.Select(e => new BindableGuidEntity(e.Id, e.ItemName + " (" + e.PersonName + ")")).ToList();
				case FilterIdType.Item: return ClientProxy.ItemsById.Values.Select(e => new BindableGuidEntity(e.Id, e.Name)).ToList();
				case FilterIdType.Period: return ClientProxy.PeriodsById.Values.Select(e => new BindableGuidEntity(e.Id, e.ItemName + " " + e.Start.ToLocalTime())).ToList();
				default: return ClientProxy.PeopleById.Values.Select(e => new BindableGuidEntity(e.Id, e.Name)).ToList();
			}
		}
		#endregion

		#region Static Factory
		public static Task<IEditableFilter<TEntity>> CreateAsync(IClientProxy clientProxy)
		{
			// Initialize runs before the type switch, so an unsupported TEntity throws
			// NotSupportedException only after the instance is built.
			var result = new EditableFilter<TEntity>();
			result.Initialize(clientProxy);
			var proxy = clientProxy.WrapTarget;
			switch (result)
			{
				case EditableFilter<IViewAttribute> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewAttribute(f));
				case EditableFilter<IViewEnumerationValue> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewEnumerationValue(f));
				case EditableFilter<IViewInterest> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewInterest(f));
				case EditableFilter<IViewItem> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewItem(f));
				case EditableFilter<IViewPeriod> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewPeriod(f));
				case EditableFilter<IViewPerson> f: return Task.FromResult((IEditableFilter<TEntity>)proxy.WrapEditableFilterOfViewPerson(f));
				default: throw new NotSupportedException();
			}
		}
		#endregion
	}
}
