using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// A <see cref="Filter{TEntity}"/> is the AST node that represents a QEL statement that cannot be broken down
    /// into further logical statements.  For instance, the statement `last_name = 'x'` is a `Filter`, and the statement
    /// `first_name = 'y' and last_name = 'x'` is a `Filter` combined with the `and` `FilterOperator`.
    /// 
    /// Beyond serving as a node in the QEL AST, a <see cref="Filter{TEntity}"/> by itself implements an invertible level of QEL metadata.
    /// Essentially any given <see cref="Filter{TEntity}"/> can 'invert' itself to become a filter UI.
    /// </summary>
    public class Filter<TEntity> where TEntity : IViewEntityBase
    {
        /// <summary>
        /// Lookup used by SmartProperty, keyed by the exact declaring interface, not by its base
        /// interfaces.
        /// </summary>
        private Dictionary<Type, Type> SmartPropertyTable = new Dictionary<Type, Type>()
        {
            {typeof(IViewAttribute), typeof(ViewAttribute)},
            {typeof(IViewEnumerationValue), typeof(ViewEnumerationValue)},
            {typeof(IViewInterest), typeof(ViewInterest)},
            {typeof(IViewItem), typeof(ViewItem)},
            {typeof(IViewPeriod), typeof(ViewPeriod)},
            {typeof(IViewPerson), typeof(ViewPerson)},
        };

        /// <summary>
        /// The property for which a filter is defined.
        /// 
        /// For instance, a filter for `last_name = 'x'` would have the <see cref="Property"/> `IViewPerson::LastName`.
        /// </summary>
        public PropertyInfo Property { get; private set; }

        /// <summary>
        /// The operation to perform on the <see cref="Property"/>.
        /// 
        /// For instance, a filter for `last_name = 'x'` would have the <see cref="FilterOperation"/> `Equals`.
        /// </summary>
        public FilterOperation FilterOperation { get; private set; }

        /// <summary>
        /// The parameter for the <see cref="FilterOperation"/>.
        /// 
        /// For instance, a filter for `last_name = 'x'` would have the <see cref="FilterParameter"/> `"x"`.
        /// </summary>
        public object FilterParameter { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Filter{TEntity}"/> class.
        /// </summary>
        public Filter(string propertyName, FilterOperation filterOperation, object filterParameter)
            : this(typeof(TEntity).GetDeepRuntimeProperty(propertyName), filterOperation, filterParameter)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Filter{TEntity}"/> class.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The <paramref name="FilterOperation"/> is not any of the valid <see cref="FilterOperation"/>s.
        /// The <paramref name="Property"/> does not belong to the <see cref="View"/> on which the filter is defined.
        /// The <paramref name="Property"/> does not appear in the <see cref="ViewPropertyAttribute"/>s of the <see cref="View"/> on which the filter is defined.
        /// The <paramref name="Property"/> does not allow a filter of the provided <see cref="FilterOperation"/>.
        /// The <paramref name="FilterOperator"/> suggests an equality test with a <paramref name="FilterParameter"/> that is not of the same type as the <paramref name="Property"/>.
        /// The <paramref name="FilterOperator"/> suggests an enumerated equality test with a <paramref name="FilterParameter"/> that does not implement <see cref="IEnumerable"/> or <see cref="IEnumerable{TObj}"/> for the type of the <paramref name="Property"/>.
        /// The <paramref name="FilterOperator"/> suggests a comparison within <see cref="ViewEnumerationValue"/>s of the same <see cref="ViewAttribute"/>, indicating as such with a <paramref name="FilterParameter"/> that does not implement <see cref="IEnumerable{TObj}"/> for <see cref="AttributeValueFilter"/>.
        /// A <see cref="AttributeValueFilter.FilterParameter"/> of an <see cref="AttributeValueFilter"/> in an <see cref="IEnumerable{TObj}"/> <paramref name="FilterParameter"/> is non-null and is not of type <see cref="Guid"/>.
        /// A <see cref="AttributeValueFilter.FilterParameter"/> of an <see cref="AttributeValueFilter"/> in an <see cref="IEnumerable{TObj}"/> <paramref name="FilterParameter"/> is non-null and not assignable to <see cref="IEnumerable{Guid}"/>.
        /// The <see cref="AttributeValueFilter.FilterParameter"/> is non-null and is not assignable to <see cref="string"/>.
        /// The <see cref="AttributeValueFilter.FilterParameter"/> of an <see cref="AttributeValueFilter"/> in an <see cref="IEnumerable{TObj}"/> <paramref name="FilterParameter"/> is non-null and not assignable to <see cref="IEnumerable{string}"/>.
        /// The <paramref name="Property"/> is marked as nullable (<see cref="Nullable{T}"> or the object type) and <paramref name="FilterOperation"/> does not include <see cref="FilterOperation.CheckNullable"/>
        /// The <paramref name="Property"/> is not marked as nullable (<see cref="Nullable{T}"> or the object type) and <paramref name="FilterOperation"/> includes <see cref="FilterOperation.CheckNullable"/>
        /// </exception>
        public Filter(PropertyInfo property, FilterOperation filterOperation, object filterParameter = null)
        {
            // Exactly one explicit operation must be set. Modifier flags such as Negate or
            // CaseInsensitive may be combined with it, but zero operations or two operations are
            // both rejected.
            if (Filter.CountExplicitOperationTypes(filterOperation) != 1)
                throw new InvalidOperationException(Text.FilterCannotPerformMoreThanOneOperationException);

            var implementedInterfaces = new List<Type>();

            // Get all the interfaces implemented by this TEntity
            void scan(Type scanType)
            {
                implementedInterfaces.Add(scanType);
                var ti = scanType.GetTypeInfo();
                if (ti.BaseType != null) scan(ti.BaseType);
                foreach (var iff in ti.ImplementedInterfaces)
                    scan(iff);
            };
            // Walks the declaring type's base classes and interfaces depth-first. The list keeps
            // duplicates, which only costs repeated work; it is used only for the Contains test
            // below.
            scan(property.DeclaringType);

            // The only way I know to do a runtime check on the declaring type as an interface
            if (!implementedInterfaces.Contains(property.DeclaringType))
                throw new InvalidOperationException(string.Format(Text.TypeDoesNotImplementPropertyException, typeof(TEntity).Name, property.Name));

            // Ensure the property is exposed as a view property
            var viewPropertyAttribute = (ViewPropertyAttribute)property.GetCustomAttribute(typeof(ViewPropertyAttribute));
            // A property without ViewPropertyAttribute can never be filtered, and every later
            // method reads this attribute without a null check. This guard is what makes those
            // reads valid.
            if (viewPropertyAttribute == null)
                throw new InvalidOperationException(string.Format(Text.FilterPropertyIsNotMarkedAsAFilterPropertyException, typeof(TEntity).Name, property.Name));

            // Retrieve the filter operations allowed by the property.
            var allowedFilterOperations = viewPropertyAttribute.AllowedFilterOperations;

            // Get the type of the property
            var type = property.PropertyType;

            // Get the type info of the property type
            var propertyTypeInfo = type.GetTypeInfo();

            // Check to see if DefaultAttributeFilterOperations
            if (allowedFilterOperations == FilterOperation.None)
                allowedFilterOperations = Filter.GetDefaultAllowedFilterOperations(property);

            // Make sure the provide operator does not require operations out of bounds for the property        
            if ((filterOperation & ~allowedFilterOperations) > 0)
                throw new InvalidOperationException(string.Format(Text.FilterOperationCannotBePerformedOnPropertyException, filterOperation & ~allowedFilterOperations, typeof(TEntity).Name, property.Name, property.PropertyType.Name));

            // Check that Scalar operations are using scalar parameters
            if ((filterOperation & FilterOperation.ScalarFilterOperations) > 0)
            {
                // Scalar operations need a non-null parameter whose runtime type can be assigned
                // to the property type. A boxed int for a long property fails, because
                // IsAssignableFrom does not apply numeric widening.
                if (filterParameter == null || !type.GetTypeInfo().IsAssignableFrom(filterParameter.GetType().GetTypeInfo()))
                    throw new InvalidOperationException(string.Format(Text.FilterScalarParameterTypeMismatchException, filterOperation, typeof(TEntity).Name, property.Name, filterParameter == null ? "null" : filterParameter.GetType().Name, property.PropertyType.Name));
            }

            // Check that Enumerable operations are using enumerable parameters
            if ((filterOperation & FilterOperation.EnumerableFilterOperations) > 0)
            {
                // Enumerable operations need the parameter to implement IEnumerable<PropertyType>
                // exactly. For a Guid? property, a Guid[] fails, which is why FromEditable casts
                // the ids to Guid? first.
                if (filterParameter == null || !typeof(IEnumerable<>).MakeGenericType(property.PropertyType).GetTypeInfo().IsAssignableFrom(filterParameter.GetType().GetTypeInfo()))
                    throw new InvalidOperationException(string.Format(Text.FilterEnumerableParameterTypeMismatchException, filterOperation, typeof(TEntity).Name, property.Name, filterParameter == null ? "null" : filterParameter.GetType().Name, property.PropertyType.Name));
            }

            // Check to make sure attribute value filters are provided with the correct filter parameter
            if ((filterOperation & FilterOperation.ApplyEnumeratedAttributeValueFilters) > 0)
            {
                if (filterParameter == null || typeof(IEnumerable<AttributeValueFilter>).GetTypeInfo().IsAssignableFrom(property.PropertyType.GetTypeInfo()))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsParameterThatImplementsException, filterOperation, typeof(IEnumerable<AttributeValueFilter>).Name));
                // Value filters that are not IsElementIn must carry a non-null boxed Guid. The
                // type is compared exactly, so a Guid? holding a value still passes, since it
                // boxes as Guid.
                if (((IEnumerable<AttributeValueFilter>)filterParameter).Where(avf => (avf.FilterOperation & FilterOperation.IsElementIn) == 0).Any(avf => avf.FilterParameter == null || avf.FilterParameter.GetType() != typeof(Guid)))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsAllNonElementInAttributeValueFiltersToBeOfTypeException, "ApplyEnumeratedAttributeValueFilters", typeof(Guid).Name));
                // Value filters with an enumerable operation must carry a non-null collection that
                // can be assigned to IEnumerable<Guid>.
                if (((IEnumerable<AttributeValueFilter>)filterParameter).Where(avf => (avf.FilterOperation & FilterOperation.EnumerableFilterOperations) > 0).Any(avf => avf.FilterParameter == null || !typeof(IEnumerable<Guid>).GetTypeInfo().IsAssignableFrom(avf.FilterParameter.GetType().GetTypeInfo())))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsAllElementInAttributeValueFiltersToBeAssignableToTypeException, "ApplyEnumeratedAttributeValueFilters", typeof(IEnumerable<Guid>).Name));
            }

            // Check to make sure attribute value filters are provided with the correct filter parameter
            if ((filterOperation & FilterOperation.ApplyTextAttributeValueFilters) > 0)
            {
                if (filterParameter == null || typeof(IEnumerable<AttributeValueFilter>).GetTypeInfo().IsAssignableFrom(property.PropertyType.GetTypeInfo()))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsParameterThatImplementsException, filterOperation, typeof(IEnumerable<AttributeValueFilter>).Name));
                // Same rule as the enumerated case, but each non-IsElementIn value filter must
                // hold a string.
                if (((IEnumerable<AttributeValueFilter>)filterParameter).Where(avf => (avf.FilterOperation & FilterOperation.IsElementIn) == 0).Any(avf => avf.FilterParameter == null || avf.FilterParameter.GetType() != typeof(string)))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsAllNonElementInAttributeValueFiltersToBeOfTypeException, "ApplyTextAttributeValueFilters", typeof(string).Name));
                // Enumerable value filters must hold a collection that can be assigned to
                // IEnumerable<string>.
                if (((IEnumerable<AttributeValueFilter>)filterParameter).Where(avf => (avf.FilterOperation & FilterOperation.EnumerableFilterOperations) > 0).Any(avf => avf.FilterParameter == null || !typeof(IEnumerable<string>).GetTypeInfo().IsAssignableFrom(avf.FilterParameter.GetType().GetTypeInfo())))
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExpectsAllElementInAttributeValueFiltersToBeAssignableToTypeException, "ApplyTextAttributeValueFilters", typeof(IEnumerable<string>).Name));
            }

            // Check to make sure the nullable operation is correctly applied
            if ((allowedFilterOperations & FilterOperation.CheckNullable) > 0)
                filterOperation |= FilterOperation.CheckNullable;
            // Runs after the CheckNullable flag may have been added from the allowed operations. A
            // Nullable<T> property therefore passes when its ViewPropertyAttribute allows
            // CheckNullable, even if the caller left the flag off.
            if (propertyTypeInfo.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) && (filterOperation & FilterOperation.CheckNullable) == 0)
                throw new InvalidOperationException(string.Format(Text.FilterOperationExcludesCheckNullableException, typeof(TEntity).Name, property.Name, property.PropertyType.Name));
            // The converse rule: only Nullable<T> property types may carry CheckNullable. A
            // reference-typed property whose allowed operations include CheckNullable throws here,
            // because the flag was forced on just above.
            if (!propertyTypeInfo.IsGenericType || property.PropertyType.GetGenericTypeDefinition() != typeof(Nullable<>))
                if ((filterOperation & FilterOperation.CheckNullable) > 0)
                    throw new InvalidOperationException(string.Format(Text.FilterOperationExcludesCheckNullableException, typeof(TEntity).Name, property.Name, property.PropertyType.Name));

            // bind the filter properties
            this.Property = property;
            // Stores the operation with any added CheckNullable flag, so it can differ from the
            // value the caller passed.
            this.FilterOperation = filterOperation;
            this.FilterParameter = filterParameter;
        }

        /// <summary>
        /// Produces a new instance of <see cref="Filter{TEntity}"/> bound to the <see cref="IEditableFilter{TEntity}"/> specified.
        /// </summary>
        public static Filter<TEntity> FromEditable(IEditableFilter<TEntity> editable)
        {
            // A null parameter means the editor has nothing to filter on yet, so no filter is
            // produced rather than letting the constructor throw on a scalar or enumerable check.
            if (editable.FilterParameter == null)
                return null;
            var filterOperation = editable.FilterOperation.FilterOperation;
            // Modifier flags are added only when the editor both offers them and has them switched
            // on. A stale Negate value left on an editor that cannot negate is ignored.
            if (editable.CanCaseInsensitive && editable.CaseInsensitive)
                filterOperation |= FilterOperation.CaseInsensitive;
            if (editable.CanNegate && editable.Negate)
                filterOperation |= FilterOperation.Negate;

            // The editor holds entity objects for Guid-typed properties. They are reduced to their
            // Id values so the constructor's type checks against Guid or Guid? succeed.
            object filterParameter = editable.FilterParameter;
            var propertyType = editable.Property.PropertyInfo.PropertyType;

            // if we are trying to use an IFilterable<TEntity> as a parameter, what we actually need is the ID of the thing
            // that we are supposed to be filtering
            if (propertyType == typeof(Guid)) // If we are being asked to turn an IFilterable into a guid
                if ((filterOperation & FilterOperation.EnumerableFilterOperations) > 0)
                    filterParameter = ((IEnumerable<IBindableGuidEntity>)filterParameter).Select(e => e.Id).ToArray(); // Assume that we will build the array from the IFilterables provided
                else
                    filterParameter = ((IBindableGuidEntity)filterParameter).Id; // And get its ID
            else if (propertyType == typeof(Guid?)) // if we are being asked to turn an IFilterable into a nullabled-guid
                if ((filterOperation & FilterOperation.EnumerableFilterOperations) > 0)
                    filterParameter = ((IEnumerable<IBindableGuidEntity>)filterParameter).Select(e => e.Id).Cast<Guid?>().ToArray(); // Assume that we will build the array from the IFilterables provided
                else
                    filterParameter = ((IBindableGuidEntity)filterParameter).Id; // And get its ID

            // if we are trying to use an array of IEditableAttributeValueFilters as a parameter, what we need to do is build an array of the ImplementFilterOperations
            if ((filterOperation & FilterOperation.ApplyAttributeValueFilters) > 0)
                filterParameter = ((IEnumerable<IEditableAttributeValueFilter>)filterParameter).Select(bavf => AttributeValueFilter.FromEditable(bavf)).Where(avf => avf != null).ToArray();

            // May throw InvalidOperationException from the constructor when the edited values
            // break any of its rules.
            return new Filter<TEntity>(editable.Property.PropertyInfo, filterOperation, filterParameter);
        }

        /// <summary>
        /// Produces a new <see cref="IEditableFilter{TEntity}"/> bound to this <see cref="Filter{TEntity}"/>.
        /// </summary>
        public async Task<IEditableFilter<TEntity>> ToEditableAsync(ClientProxy clientProxy)
        {
            // make sure we have an available property so that we can bind to something
            var editableFilter = await EditableFilter<TEntity>.CreateAsync(clientProxy).ConfigureAwait(false);
            // Returns null when the editor does not offer this property, for example when the
            // property is not available to the given client proxy.
            editableFilter.Property = editableFilter.AvailableProperties.FirstOrDefault(ap => ap.PropertyInfo == Property);
            if (editableFilter.Property == null)
                return null;

            // Evaluate this filter operation by checking the explicit filter operations
            var explicitFilterOperation = Filter.GetExplicitFilterOperations(FilterOperation).Single();
            // Single is safe here because the constructor guarantees exactly one explicit
            // operation. First throws if the editor does not offer that operation.
            editableFilter.FilterOperation = editableFilter.AvailableFilterOperations.First(afo => afo.FilterOperation == explicitFilterOperation);

            // Get the attribute to check if we have filter properties
            var viewPropertyAttribute = Property.GetCustomAttribute<ViewPropertyAttribute>();

            // Bind the filter parameter.   If it is an enumeration filter...
            if ((FilterOperation & FilterOperation.ApplyAttributeValueFilters) > 0)
            {
                // Assumes the editor has already created an empty collection for value filters.
                // Elements are added to it rather than replacing it, so bindings to that
                // collection stay valid.
                var editableAttributeValueFilterCollection = (SynchronizedObservableCollection<IEditableAttributeValueFilter>)editableFilter.FilterParameter;
                try
                {
                    // If any value filter cannot be made editable with an
                    // InvalidOperationException, the whole filter becomes null. Because additions
                    // run only after every conversion finishes, no partial collection is left
                    // behind.
                    var filterParameter = await Utilities.WhenAll(((IEnumerable<AttributeValueFilter>)FilterParameter).Select(avf => avf.ToEditableAsync(clientProxy, (FilterOperation & FilterOperation.ApplyEnumeratedAttributeValueFilters) > 0))).ConfigureAwait(false);
                    foreach (var eavf in filterParameter)
                        editableAttributeValueFilterCollection.Add(eavf);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }

            // if the property type is a collection of filterables, clear the filterable collection and load new filterables scoped to said parameter array
            else if ((FilterOperation & FilterOperation.EnumerableFilterOperations) > 0)
            {
                // Appends to the editor's existing list. The ids are mapped back to the loaded
                // entities.
                var editableEntityCollection = (IList)editableFilter.FilterParameter;
                if (viewPropertyAttribute.FilterIdType != FilterIdType.None)
                {
                    foreach (var element in (IEnumerable)FilterParameter)
                    {
                        // Ids with no matching loaded entity are skipped, so the editable form can
                        // hold fewer elements than this filter. The unboxing cast requires each
                        // element to be a Guid, not a Guid?.
                        var entity = editableFilter.FilterParameterIdEntities.FirstOrDefault(e => e.Id == (Guid)element);
                        if (entity != null)
                            editableEntityCollection.Add(entity);
                    }
                }
                else
                {
                    foreach (var element in (IEnumerable)FilterParameter)
                        editableEntityCollection.Add(element);
                }
            }

            //if the property is a filterable, scope the filterable to said bindable filter parameter
            else if (viewPropertyAttribute.FilterIdType != FilterIdType.None)
            {
                // For a single id-backed parameter, a missing entity aborts the whole conversion.
                // This differs from the enumerable case, which skips missing ids.
                var filterParameter = editableFilter.FilterParameterIdEntities.FirstOrDefault(e => e.Id == (Guid)FilterParameter);
                if (filterParameter == null)
                    return null; // We were unable to retrieve the filterParameter entity, so we cannot construct the filter.
                editableFilter.FilterParameter = filterParameter;
            }
            else
                editableFilter.FilterParameter = FilterParameter;

            // Modifier flags are restored last, after the parameter is bound.
            editableFilter.CaseInsensitive = (FilterOperation & FilterOperation.CaseInsensitive) > 0;
            editableFilter.Negate = (FilterOperation & FilterOperation.Negate) > 0;

            return editableFilter;
        }
        /// <summary>
        /// Retrieves the <see cref="QuickEntryAvailability"/> of this <see cref="Filter{TEntity}"/>.
        /// </summary>
        /// <param name="enumeratedAttributeIds">The ids of the enumerated attributes for the item type of the filter.  This argument is necessary in order to check if the filter conflicts with any enumerated attributes on the item being created by quick entry via inference.</param>
        public QuickEntryAvailability GetQuickEntryAvailability(IEnumerable<Guid> enumeratedAttributeIds)
        {
            // Starts from Available and only adds flags. Each later branch says why quick entry
            // might be limited.
            var availability = QuickEntryAvailability.Available;
            var viewPropertyAttribute = Property.GetCustomAttribute<ViewPropertyAttribute>();

            // A negated filter cannot be inferred unambiguously
            if ((FilterOperation & FilterOperation.Negate) > 0)
                availability |= QuickEntryAvailability.AmbiguousFilter;
            // Both QuickEntry and QuickEntryFromFilters are read from the property's attribute.
            // The flags combine, so one filter can report several reasons at once.
            if (viewPropertyAttribute.QuickEntry)
                availability |= QuickEntryAvailability.QuickEntryFilter;
            if (!viewPropertyAttribute.QuickEntryFromFilters)
                availability |= QuickEntryAvailability.UnenterableFilter;

            //0x0008
            if ((FilterOperation & FilterOperation.EqualTo) > 0)
                availability |= QuickEntryAvailability.Available;

            //0x1000
            else if ((FilterOperation & FilterOperation.IsElementIn) > 0 && ((IEnumerable)FilterParameter).Cast<object>().Count() == 1)
                availability |= QuickEntryAvailability.Available;

            //0x2000
            else if ((FilterOperation & FilterOperation.ApplyEnumeratedAttributeValueFilters) > 0)
            {
                // collect the availabilities 
                var avfs = (IEnumerable<AttributeValueFilter>)FilterParameter;
                // ORs together each value filter's own availability. The seed of 0 means an empty
                // list adds nothing.
                availability |= (QuickEntryAvailability)avfs.Aggregate(0, (a, avf) => a | (int)avf.GetQuickEntryAvailability());

                // and then collect the ambigous filter whether or not we are the 'closest' attribute.
                if (avfs.GroupBy(f => f.AttributeId).Any(g => g.Count() > 1))
                    availability |= QuickEntryAvailability.AmbiguousFilter;
            }

            //0x4000
            else if ((FilterOperation & FilterOperation.ApplyTextAttributeValueFilters) > 0)
            {
                // collect the availabilities 
                var avfs = (IEnumerable<AttributeValueFilter>)FilterParameter;
                // Besides each filter's own flags, this sets UnenterableFilter for any text attribute
                // filter whose AttributeId is among enumeratedAttributeIds. An empty
                // enumeratedAttributeIds never sets it, and a null one throws here.
                availability |= (QuickEntryAvailability)avfs.Aggregate(0, (a, avf) => a | (int)avf.GetQuickEntryAvailability() | (enumeratedAttributeIds.Contains(avf.AttributeId) ? (int)QuickEntryAvailability.UnenterableFilter : 0));

                // and then collect the ambigous filter whether or not we are the 'closest' attribute.  (Or we have conflicting text resets)
                if (avfs.GroupBy(f => f.AttributeId).Any(g => g.Count() > 1))
                    availability |= QuickEntryAvailability.AmbiguousFilter;
            }

            // if we are checking a filter operation that we don't know how to support, display ambiguous filter reason.
            else
                availability |= QuickEntryAvailability.AmbiguousFilter;

            // No matter what, if ambiguous, clear UnenterableFilter, this will allow us to enter quick entry
            // with ambiguous filters noted in the source and automatically resolved.
            if ((availability & QuickEntryAvailability.AmbiguousFilter) > 0)
                availability &= ~QuickEntryAvailability.UnenterableFilter;

            return availability;
        }

        /// <summary>
        /// Assumes FilterParameter is an IEnumerable&lt;AttributeValueFilter&gt;; a filter built
        /// with any other operation throws InvalidCastException here.
        /// </summary>
        public void ResolveQuickEntryAmbiguousFilter()
        {
            var avfs = (IEnumerable<AttributeValueFilter>)FilterParameter;
            var ambiguousAttributeValueFilters = new HashSet<AttributeValueFilter>();

            // collect all ambigous attribute filters
            foreach (var g in avfs.GroupBy(avf => avf.AttributeId).Where(g => g.Count() > 1))
                ambiguousAttributeValueFilters.UnionWith(g);

            // Keeps a value filter only if its AttributeId occurs once, and if it is either not
            // IsElementIn or lists exactly one element. Every filter in a group sharing an
            // AttributeId is dropped, not just the extras. For example, filters on attributes A, A
            // and B leave only B. This replaces FilterParameter, so Property and FilterOperation
            // stay as they were while the parameter shrinks.
            FilterParameter = avfs.Where(avf => !ambiguousAttributeValueFilters.Contains(avf) && ((avf.FilterOperation & FilterOperation.IsElementIn) == 0 || ((IEnumerable)avf.FilterParameter).Cast<object>().Count() == 1)).ToArray();
        }

        /// <summary>
        /// Maps a property declared on a view interface to the same-named property of the concrete
        /// type listed in SmartPropertyTable, so SetValue targets the concrete property. Properties
        /// declared elsewhere are used as they are. GetRuntimeProperty returns null if the concrete
        /// type has no property with that name.
        /// </summary>
        private PropertyInfo SmartProperty
        {
            get
            {
                Type transformTargetType;
                return SmartPropertyTable.TryGetValue(Property.DeclaringType, out transformTargetType) ? transformTargetType.GetRuntimeProperty(Property.Name) : Property;
            }
        }

        /// <summary>
        /// Writes the filter's value into a new record. The branch order matches
        /// GetQuickEntryAvailability: Equals first, then Enumerable, then the value-filter kinds.
        /// Other operations leave the record untouched.
        /// </summary>
        public void ApplyQuickEntryInference(object quickEntryEntity)
        {
            // Enumerable filters set the first element, or null when the list is empty. The
            // availability check marks them usable only when there is exactly one element.
            if ((FilterOperation & FilterOperation.EqualTo) > 0)
                SmartProperty.SetValue(quickEntryEntity, FilterParameter);
            else if ((FilterOperation & FilterOperation.IsElementIn) > 0)
                SmartProperty.SetValue(quickEntryEntity, ((IEnumerable)FilterParameter).Cast<object>().FirstOrDefault());
            else if ((FilterOperation & FilterOperation.ApplyEnumeratedAttributeValueFilters) > 0)
            {
                // The entity must be an IViewItem for value-filter inference; any other type gives
                // null and fails at WrapTarget.
                var item = quickEntryEntity as IViewItem;
                // Each value filter records its inference into this dictionary, keyed by Guid. The
                // item's enumerated values are then reset from it in one call.
                var enumeratedAttributeValueFilterGroups = new Dictionary<Guid, Guid>();
                foreach (var avf in (IEnumerable<AttributeValueFilter>)FilterParameter)
                    avf.ApplyQuickEntryEnumerationInference(enumeratedAttributeValueFilterGroups);
                item.WrapTarget.ResetItemEnumeratedAttributeValues(enumeratedAttributeValueFilterGroups);
            }
            else if ((FilterOperation & FilterOperation.ApplyTextAttributeValueFilters) > 0)
            {
                var item = quickEntryEntity as IViewItem;
                // Each text value filter records its inference into this dictionary, keyed by
                // Guid, before the item's text values are reset from it.
                var attributeValueFilters = new Dictionary<Guid, string>();
                foreach (var avf in (IEnumerable<AttributeValueFilter>)FilterParameter)
                    avf.ApplyQuickEntryTextInference(attributeValueFilters);
                item.WrapTarget.ResetItemTextAttributeValues(attributeValueFilters);
            }
        }

        /// <summary>
        /// Value filters are cloned one by one, so changes to a clone's list or its elements do not
        /// affect this filter. Other parameters are shared by reference. The clone goes through the
        /// constructor again, so every validation rule runs a second time.
        /// </summary>
        public Filter<TEntity> Clone() => new Filter<TEntity>(Property, FilterOperation,
            (FilterOperation & FilterOperation.ApplyAttributeValueFilters) > 0
                ? ((IEnumerable<AttributeValueFilter>)FilterParameter).Select(avf => avf.Clone()).ToArray()
                : FilterParameter);
    }
}
