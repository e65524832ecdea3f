/*
 * Writes a view's search text and filters as a compact JSON object under the property "p" through
 * a Newtonsoft JsonWriter. Nothing is written unless the view has a predicate definition with at
 * least one filter or non-whitespace search text. Each filter becomes an object with keys "p", "f"
 * and optionally "v". The shape of "v" is chosen from the operation's value: an array of attribute
 * filter objects, an array of values, or one value. Values pass through SerializeValue before
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
        #region Serialization extensions

        /// <summary>
        /// Set on an operation whose parameter is a sequence, so the list test is a nonzero AND
        /// with it.
        /// </summary>
        private const int ListOperationMask = (int)FilterOperation.IsElementIn;
        /// <summary>
        /// Either bit marks an attribute operation whose parameter is a sequence of
        /// AttributeValueFilter.
        /// </summary>
        private const int AttributeOperationMask = (int)FilterOperation.ApplyAttributeValueFilters;

        /// <summary>
        /// The caller must have the writer inside an open object, since this writes a property name
        /// first; when the condition fails it writes nothing, so the enclosing object simply lacks
        /// "p".
        /// </summary>
        public static async Task WritePredicateDefinitionAsync<TEntity>(this JsonWriter writer, IView<TEntity> view)
            where TEntity : class, IViewEntityBase
        {
            // Whitespace-only search text does not trigger output by itself, but if filters exist
            // it is still written below, because that check only tests for null.
            if (view.PredicateDefinition != null &&
                ((view.PredicateDefinition.Filters != null && view.PredicateDefinition.Filters.Any()) ||
                 !string.IsNullOrWhiteSpace(view.PredicateDefinition.SearchText)))
            {
                await writer.WritePropertyNameAsync("p").ConfigureAwait(false);
                await writer.WriteStartObjectAsync().ConfigureAwait(false);
                if (view.PredicateDefinition.SearchText != null)
                {
                    await writer.WritePropertyNameAsync("s").ConfigureAwait(false);
                    await writer.WriteValueAsync(view.PredicateDefinition.SearchText).ConfigureAwait(false);
                }
                // Same emptiness test as the Any call above; when only search text qualified, the
                // "f" array is left out entirely rather than written empty.
                if (view.PredicateDefinition.Filters != null && view.PredicateDefinition.Filters.Count() > 0)
                {
                    await writer.WritePropertyNameAsync("f").ConfigureAwait(false);
                    await writer.WriteStartArrayAsync().ConfigureAwait(false);
                    foreach (Filter<TEntity> filter in view.PredicateDefinition.Filters)
                    {
                        await writer.WriteStartObjectAsync().ConfigureAwait(false);
                        await writer.WritePropertyNameAsync("p").ConfigureAwait(false);
                        // The filter's property is written by name, so the reader must resolve it
                        // by that name on the entity type.
                        await writer.WriteValueAsync(filter.Property.Name).ConfigureAwait(false);
                        await writer.WritePropertyNameAsync("f").ConfigureAwait(false);
                        await writer.WriteValueAsync((int)filter.FilterOperation).ConfigureAwait(false);
                        // A null parameter drops the "v" key instead of writing a JSON null.
                        if (filter.FilterParameter != null)
                        {
                            await writer.WritePropertyNameAsync("v").ConfigureAwait(false);
                            // The attribute test is checked before the list test, so an operation
                            // that matches both masks is written as an attribute filter array.
                            if (((int)filter.FilterOperation & AttributeOperationMask) > 0)
                            {
                                await writer.WriteStartArrayAsync().ConfigureAwait(false);
                                // The parameter must be an IEnumerable<AttributeValueFilter> here,
                                // or this cast throws.
                                foreach (AttributeValueFilter attributeFilter in (IEnumerable<AttributeValueFilter>)filter.FilterParameter)
                                {
                                    await writer.WriteStartObjectAsync().ConfigureAwait(false);
                                    await writer.WritePropertyNameAsync("i").ConfigureAwait(false);
                                    // Each attribute filter mirrors the outer layout, but uses "i"
                                    // for the attribute id where the outer object has "p".
                                    await writer.WriteValueAsync(attributeFilter.AttributeId.SerializeValue()).ConfigureAwait(false);
                                    await writer.WritePropertyNameAsync("f").ConfigureAwait(false);
                                    await writer.WriteValueAsync((int)attributeFilter.FilterOperation).ConfigureAwait(false);
                                    if (attributeFilter.FilterParameter != null)
                                    {
                                        await writer.WritePropertyNameAsync("v").ConfigureAwait(false);
                                        // The list test is repeated on the attribute filter's own
                                        // operation, so sequence-valued attribute parameters
                                        // become arrays just like outer ones.
                                        if (((int)attributeFilter.FilterOperation & ListOperationMask) > 0)
                                        {
                                            await writer.WriteStartArrayAsync().ConfigureAwait(false);
                                            foreach (object item in (System.Collections.IEnumerable)attributeFilter.FilterParameter) await writer.WriteValueAsync(item.SerializeValue()).ConfigureAwait(false);
                                            await writer.WriteEndArrayAsync().ConfigureAwait(false);
                                        }
                                        else
                                            await writer.WriteValueAsync(attributeFilter.FilterParameter.SerializeValue()).ConfigureAwait(false);
                                    }
                                    await writer.WriteEndObjectAsync().ConfigureAwait(false);
                                }
                                await writer.WriteEndArrayAsync().ConfigureAwait(false);
                            }
                            else if (((int)filter.FilterOperation & ListOperationMask) > 0)
                            {
                                // For list operations the parameter is enumerated as a plain
                                // IEnumerable, and each element is serialized separately into a
                                // JSON array.
                                await writer.WriteStartArrayAsync().ConfigureAwait(false);
                                foreach (object item in (System.Collections.IEnumerable)filter.FilterParameter) await writer.WriteValueAsync(item.SerializeValue()).ConfigureAwait(false);
                                await writer.WriteEndArrayAsync().ConfigureAwait(false);
                            }
                            else
                                await writer.WriteValueAsync(filter.FilterParameter.SerializeValue()).ConfigureAwait(false);
                        }
                        await writer.WriteEndObjectAsync().ConfigureAwait(false);
                    }
                    await writer.WriteEndArrayAsync().ConfigureAwait(false);                        
                }
                // Closes the "p" object; the end calls mirror the start calls in reverse, and
                // reordering them would break the nesting p{ s, f[ {p, f, v} ] }.
                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }
        }

        #endregion
    }
}
