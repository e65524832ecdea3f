/*
 * Serializes a view's predicate (search text plus filters) into one XML "predicate" element, with
 * a nested "f" element per filter and, for attribute-value filters, a further nested "f" per
 * attribute filter. Parameters go through SerializeValue, either as a single "v" attribute or as
 * repeated "v" child elements when the operation has the List flag. Nothing is written when the
 * view has no predicate definition, or when it has neither filters nor non-whitespace search text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using System.Xml;
using Newtonsoft.Json;

namespace Allevik.Client
{
	public static partial class FlatFile
	{
        #region XML

        private async static Task WritePredicateDefinitionAsync<TEntity>(XmlWriter writer, IView<TEntity> view) where TEntity : class, IViewEntityBase
        {
            if (view.PredicateDefinition != null && ( ( view.PredicateDefinition.Filters != null && view.PredicateDefinition.Filters.Any() ) || !String.IsNullOrWhiteSpace(view.PredicateDefinition.SearchText)))
            {
                await writer.WriteStartElementAsync(null, "predicate", null).ConfigureAwait(false);
                // Whitespace-only search text is still written when filters caused the element to
                // open, because this check is for null only.
                if (view.PredicateDefinition.SearchText != null)
                    await writer.WriteAttributeStringAsync(null, "s", null, view.PredicateDefinition.SearchText).ConfigureAwait(false);
                if (view.PredicateDefinition.Filters != null)
                {
                    foreach (var filter in view.PredicateDefinition.Filters)
                    {
                        await writer.WriteStartElementAsync(null, "f", null).ConfigureAwait(false);
                        await writer.WriteAttributeStringAsync(null, "p", null, filter.Property.Name).ConfigureAwait(false);
                        // The operation is stored as its integer value, so combined flags
                        // round-trip as one number.
                        await writer.WriteAttributeStringAsync(null, "f", null, ((int)filter.FilterOperation).ToString()).ConfigureAwait(false);
                        // The AttributeValue flag is checked before List, so when both are set the
                        // parameter is handled as a sequence of attribute filters.
                        if ((filter.FilterOperation & FilterOperation.AttributeValue) > 0)
                        {
                            foreach (var attributeValueFilter in (IEnumerable<AttributeValueFilter>)filter.FilterParameter)
                            {
                                await writer.WriteStartElementAsync(null, "f", null).ConfigureAwait(false);
                                await writer.WriteAttributeStringAsync(null, "i", null, attributeValueFilter.AttributeId.SerializeValue()).ConfigureAwait(false);
                                await writer.WriteAttributeStringAsync(null, "f", null, ((int)attributeValueFilter.FilterOperation).ToString()).ConfigureAwait(false);
                                // Same rule as for the outer filter: the List flag yields one "v"
                                // element per item, otherwise a non-null parameter becomes a "v"
                                // attribute.
                                if ((attributeValueFilter.FilterOperation & FilterOperation.List) > 0)
                                {
                                    foreach (var parameter in (IEnumerable)attributeValueFilter.FilterParameter)
                                        await writer.WriteElementStringAsync(null, "v", null, parameter.SerializeValue()).ConfigureAwait(false);
                                }
                                else if (attributeValueFilter.FilterParameter != null)
                                    await writer.WriteAttributeStringAsync(null, "v", null, attributeValueFilter.FilterParameter.SerializeValue()).ConfigureAwait(false);
                                // Closes the nested attribute "f" element.
                                await writer.WriteEndElementAsync().ConfigureAwait(false);
                            }
                        }
                        else if ((filter.FilterOperation & FilterOperation.List) > 0)
                        {
                            // Each list item becomes its own "v" element, in enumeration order.
                            foreach (var parameter in (IEnumerable)filter.FilterParameter)
                                await writer.WriteElementStringAsync(null, "v", null, parameter.SerializeValue()).ConfigureAwait(false);
                        }
                        else if (filter.FilterParameter != null)
                            await writer.WriteAttributeStringAsync(null, "v", null, filter.FilterParameter.SerializeValue()).ConfigureAwait(false);
                        // Closes this filter's "f" element.
                        await writer.WriteEndElementAsync().ConfigureAwait(false);
                    }
                }
                // Closes the "predicate" element opened above.
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
        }

        #endregion
    }
}
