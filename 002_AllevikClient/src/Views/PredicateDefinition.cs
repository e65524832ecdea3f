/*
 * Holds a view's filter list and its free search text, and converts them to and from an editable
 * form. Quick entry works in two stages. GetQuickEntryAvailability merges each filter's flags,
 * adding flags for duplicated properties and for search text. The Resolve methods then prune
 * Filters for the conditions those flags report. Clone and ReplaceId build new definitions instead
 * of changing this one, and each hands the new definition a lazily projected filter sequence.
 */
using Allevik.Client.Views.Entities;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Allevik.Client.Views
{
    public class PredicateDefinition<TEntity> where TEntity : IViewEntityBase
    {
        /// <summary>
        /// May be null, since Clone and ReplaceId pass null when there are no filters, and may be a
        /// deferred sequence rather than a list.
        /// </summary>
        public IEnumerable<Filter<TEntity>> Filters { get; private set; }
        public string SearchText { get; private set; }

        public PredicateDefinition(IEnumerable<Filter<TEntity>> filters = null, string searchText = null)
        {
            Filters = filters;
            SearchText = searchText;
        }

        /// <summary>
        /// Converts each editable filter and drops any that convert to null. ToList stores the
        /// result so the conversions run only once.
        /// </summary>
        public static PredicateDefinition<TEntity> FromEditable(IEditablePredicateDefinition<TEntity> editable)
        {
            return new PredicateDefinition<TEntity>(
                editable.Filters
                    .Select(f => Filter<TEntity>.FromEditable(f))
                    .Where(f => f != null)
                    .ToList(),
                editable.SearchText);
        }

        /// <summary>
        /// Any non-null search text, even an empty string, gives true. Otherwise the result is true
        /// only if a changed name matches a filtered property: filters on Name with changes [Name,
        /// Age] give true.
        /// </summary>
        public bool DoPropertiesChangedMatter(IEnumerable<string> propertyNames)
        {
            if (SearchText != null)
            {
                return true;
            }

            if (Filters != null && Filters.Any(filter => propertyNames.Contains(filter.Property.Name)))
            {
                return true;
            }

            return false;
        }

        public async Task<IEditablePredicateDefinition<TEntity>> ToEditableAsync(ClientProxy clientProxy)
        {
            IEditablePredicateDefinition<TEntity> editable = EditablePredicateDefinition<TEntity>.CreateAsync(clientProxy);
            editable.SearchText = SearchText;

            if (Filters != null)
            {
                // Null tasks are dropped before the remaining conversions are awaited together.
                // ConfigureAwait(false) lets the loop that appends the results run off the
                // caller's context.
                IEditableFilter<TEntity>[] editableFilters = await Utilities.WhenAll<IEditableFilter<TEntity>>(
                    Filters
                        .Select(f => f.ToEditableAsync(clientProxy))
                        .Where(t => t != null)).ConfigureAwait(false);

                foreach (IEditableFilter<TEntity> editableFilter in editableFilters)
                {
                    editable.Filters.Add(editableFilter);
                }
            }

            return editable;
        }

        public QuickEntryAvailability GetQuickEntryAvailability(IEnumerable<Guid> enumeratedAttributeIds)
        {
            QuickEntryAvailability availability = QuickEntryAvailability.Available;

            if (Filters != null)
            {
                // Starts from Available and ORs in each filter's flags, so a condition reported by
                // a single filter marks the whole definition.
                availability = Filters.Aggregate(availability, (a, f) => a | f.GetQuickEntryAvailability(enumeratedAttributeIds));

                // Two or more filters on the same PropertyInfo, such as two filters both on Name,
                // add AmbiguousFilter.
                if (Filters.GroupBy(f => f.Property).Any(g => g.Count() > 1))
                {
                    availability |= QuickEntryAvailability.AmbiguousFilter;
                }
            }

            // Unlike DoPropertiesChangedMatter, an empty search text sets no flag here.
            if (!string.IsNullOrEmpty(SearchText))
            {
                availability |= QuickEntryAvailability.SearchTextSpecified;
            }

            return availability;
        }

        public void ResolveQuickEntryQuickEntryFilter(IEnumerable<Guid> enumeratedAttributeIds)
        {
            // Keeps only filters whose own availability lacks the QuickEntryFilter flag. ToList
            // runs that test once and stores a concrete list.
            Filters = Filters
                .Where(f => (f.GetQuickEntryAvailability(enumeratedAttributeIds) & QuickEntryAvailability.QuickEntryFilter) == 0)
                .ToList();
        }

        public void ResolveQuickEntryUnenterableFilter(IEnumerable<Guid> enumeratedAttributeIds)
        {
            // Same pruning as above, but for the UnenterableFilter flag.
            Filters = Filters
                .Where(f => (f.GetQuickEntryAvailability(enumeratedAttributeIds) & QuickEntryAvailability.UnenterableFilter) == 0)
                .ToList();
        }

        public void ResolveQuickEntryAmbiguousFilter()
        {
            // Materialises Filters so that the grouping, the set and the final filter all see the
            // same instances. A lazy projection, like the one Clone passes in, would build new
            // Filter objects on each pass.
            Filters = Filters.ToList();
            HashSet<Filter<TEntity>> ambiguousFilters = new HashSet<Filter<TEntity>>();

            // Every member of a duplicated-property group is removed, not only the extras. Filters
            // A(Name), B(Name) and C(Age) leave only C.
            foreach (IGrouping<System.Reflection.PropertyInfo, Filter<TEntity>> group in Filters.GroupBy(f => f.Property).Where(g => g.Count() > 1))
            {
                ambiguousFilters.UnionWith(group);
            }

            Filter<TEntity>[] remainingFilters = Filters.Where(f => !ambiguousFilters.Contains(f)).ToArray();

            // Only survivors that apply attribute value filters are asked to resolve ambiguity
            // within themselves.
            foreach (Filter<TEntity> filter in remainingFilters.Where(nf => (nf.FilterOperation & FilterOperation.ApplyAttributeValueFilters) != 0))
            {
                filter.ResolveQuickEntryAmbiguousFilter();
            }

            Filters = remainingFilters;
        }

        public void ApplyQuickEntryInference(object quickEntryEntity)
        {
            if (Filters != null)
            {
                foreach (Filter<TEntity> filter in Filters)
                {
                    // Each filter receives the same entity in turn. Nothing happens when Filters
                    // is null.
                    filter.ApplyQuickEntryInference(quickEntryEntity);
                }
            }
        }

        public PredicateDefinition<TEntity> Clone()
        {
            // The Select is deferred, so each enumeration of the copy's Filters produces fresh
            // clones. An empty or null filter list becomes null.
            return new PredicateDefinition<TEntity>(
                Filters != null && Filters.Any() ? Filters.Select(f => f.Clone()) : null,
                SearchText);
        }

        public PredicateDefinition<TEntity> Clone(string newSearchText)
        {
            return new PredicateDefinition<TEntity>(
                Filters != null && Filters.Any() ? Filters.Select(f => f.Clone()) : null,
                newSearchText);
        }

        public PredicateDefinition<TEntity> ReplaceId(Guid find, Guid replace)
        {
            bool hasFilters = Filters != null && Filters.Any();

            // Swaps the id find for replace wherever a filter parameter holds it: a single Guid, a
            // Guid array such as [X, Z] becoming [Y, Z] when find is X and replace is Y, or an
            // AttributeValueFilter array. New arrays are built, so the original filters keep their
            // values.
            return new PredicateDefinition<TEntity>(hasFilters ? Filters.Select(filter =>
            {
                if (filter.FilterParameter is Guid && (Guid)filter.FilterParameter == find)
                {
                    return new Filter<TEntity>(filter.Property, filter.FilterOperation, (object)replace);
                }

                Guid[] ids = filter.FilterParameter as Guid[];
                if (ids != null)
                {
                    return new Filter<TEntity>(filter.Property, filter.FilterOperation,
                        (object)ids.Select(idElement => idElement == find ? replace : idElement).ToArray());
                }

                AttributeValueFilter[] attributeValueFilters = filter.FilterParameter as AttributeValueFilter[];
                if (attributeValueFilters != null)
                {
                    return new Filter<TEntity>(filter.Property, filter.FilterOperation, (object)attributeValueFilters.Select(avFilter =>
                    {
                        // An attribute filter's AttributeId is swapped on its own, whatever type
                        // its parameter has.
                        Guid attributeId = avFilter.AttributeId == find ? replace : avFilter.AttributeId;

                        if (avFilter.FilterParameter is Guid && (Guid)avFilter.FilterParameter == find)
                        {
                            return new AttributeValueFilter(attributeId, avFilter.FilterOperation, (object)replace);
                        }

                        Guid[] avIds = avFilter.FilterParameter as Guid[];
                        if (avIds != null)
                        {
                            return new AttributeValueFilter(attributeId, avFilter.FilterOperation,
                                avIds.Select(idavElement => idavElement == find ? replace : idavElement).ToArray());
                        }

                        return new AttributeValueFilter(attributeId, avFilter.FilterOperation, avFilter.FilterParameter);
                    }).ToArray());
                }

                // Parameters of any other type are copied through Clone without changes.
                return filter.Clone();
            }) : null, SearchText);
        }
    }
}
