/*
 * Holds one filter condition on a single attribute: the attribute's id, one operation with
 * optional CaseInsensitive and Negate flags, and a parameter that is a Guid, a string or an array
 * of one of them. The constructor is the only place values are set, and it rejects any operation
 * that does not match the parameter type. FromEditable and Clone both pass through it, so every
 * instance has been validated. ToEditableAsync maps the filter back to the editable model. The
 * quick-entry methods report whether the filter pins its attribute to a single value and record
 * that value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Allevik.Client.Localization;

namespace Allevik.Client.Views
{
    public class AttributeValueFilter
    {
        public Guid AttributeId
        {
            get;
            private set;
        }

        public FilterOperation FilterOperation
        {
            get; private set;
        }

        public object FilterParameter
        {
            get; private set;
        }

        public AttributeValueFilter(Guid attributeId, FilterOperation filterOperation, object filterParameter)
        {
            // Exactly one explicit operation is allowed, as counted by
            // Filter.CountExplicitOperationTypes. A null parameter fails at the GetType call just
            // below with a NullReferenceException.
            if (Filter.CountExplicitOperationTypes(filterOperation) != 1)
            {
                throw new InvalidOperationException(Text.FilterCannotPerformMoreThanOneOperationException);
            }
            FilterOperation supportedFilterOperations = FilterOperation.None;
            Type attributeType = filterParameter.GetType();
            TypeInfo attributeTypeInfo = attributeType.GetTypeInfo();
            // Arrays are reduced to their element type so the allowed operations follow what is
            // inside the collection. For example, Guid[] is checked as Guid.
            if (attributeType.IsArray)
            {
                attributeType = attributeType.GetElementType();
            }
            else if (attributeTypeInfo.IsGenericType && attributeType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                attributeType = attributeTypeInfo.GenericTypeArguments[0];
            }
            if (attributeType == typeof(Guid))
            {
                supportedFilterOperations = FilterOperation.GuidOperations;
            }
            else if (attributeType == typeof(string))
            {
                supportedFilterOperations = FilterOperation.StringOperations;
            }
            else
            {
                throw new NotSupportedException(string.Format(Text.FilterCannotDetermineAllowedOperationsException, attributeType));
            }
            // Any operation bit outside the type's supported set is rejected. For example, a
            // string-only operation with a Guid parameter throws here.
            if ((filterOperation & ~supportedFilterOperations) != 0)
            {
                throw new InvalidOperationException(string.Format(Text.FilterCannotPerformOperationException, filterOperation, attributeType.Name));
            }
            // IsElementIn and collection parameters must go together. The first check rejects
            // IsElementIn with a single value, and the second rejects any other operation given a
            // collection, such as AreEqual with a Guid[].
            if ((filterOperation & FilterOperation.IsElementIn) != 0 && !attributeTypeInfo.IsArray && (!attributeTypeInfo.IsGenericType || attributeTypeInfo.GetGenericTypeDefinition() != typeof(IEnumerable<>)))
            {
                throw new InvalidOperationException(string.Format(Text.FilterCannotPerformOperationException, FilterOperation.IsElementIn, attributeTypeInfo.Name));
            }
            if ((filterOperation & FilterOperation.IsElementIn) == 0 && (attributeTypeInfo.IsArray || (attributeTypeInfo.IsGenericType && attributeTypeInfo.GetGenericTypeDefinition() == typeof(IEnumerable<>))))
            {
                throw new InvalidOperationException(string.Format(Text.FilterCannotPerformOperationException, filterOperation, attributeTypeInfo.Name));
            }
            AttributeId = attributeId;
            FilterOperation = filterOperation;
            FilterParameter = filterParameter;
        }

        public static AttributeValueFilter FromEditable(IEditableAttributeValueFilter editable)
        {
            // A null parameter means the user has entered no value, so no filter is produced and
            // callers must handle null.
            if (editable.FilterParameter == null)
            {
                return null;
            }
            FilterOperation filterOperation = editable.FilterOperation.FilterOperation;
            // A modifier is added only when the operation supports it and the user selected it. A
            // checked box on an operation that cannot use it is ignored.
            if (editable.CanCaseInsensitive && editable.CaseInsensitive)
            {
                filterOperation |= FilterOperation.CaseInsensitive;
            }
            if (editable.CanNegate && editable.Negate)
            {
                filterOperation |= FilterOperation.Negate;
            }
            object filterParameter = editable.FilterParameter;
            // Enumerated attributes hold bound entities in the editor, and these are reduced to
            // their Guid ids. A list gives a Guid[] for IsElementIn, and a single entity gives one
            // Guid. The constructor may still throw if the result does not fit the operation.
            if (editable.Enumerated)
            {
                if ((filterOperation & FilterOperation.IsElementIn) > 0)
                {
                    filterParameter = ((IEnumerable<IBindableGuidEntity>)filterParameter).Select(e => e.Id).ToArray();
                }
                else
                {
                    filterParameter = ((IBindableGuidEntity)filterParameter).Id;
                }
            }
            else if ((filterOperation & FilterOperation.IsElementIn) > 0)
            {
                filterParameter = ((IEnumerable<string>)filterParameter).ToArray();
            }
            return new AttributeValueFilter(editable.Attribute.Id, filterOperation, filterParameter);
        }

        public AttributeValueFilter Clone()
        {
            // Revalidates through the constructor. The parameter object itself is passed along, so
            // an array parameter is shared by the original and the clone.
            return new AttributeValueFilter(AttributeId, FilterOperation, FilterParameter);
        }

        public async Task<IEditableAttributeValueFilter> ToEditableAsync(ClientProxy clientProxy, bool enumerated)
        {
            IEditableAttributeValueFilter editable = await EditableAttributeValueFilter.CreateAsync(clientProxy, enumerated).ConfigureAwait(false);
            // First throws if the attribute id is no longer among the available attributes. Single
            // throws unless the stored operation has exactly one explicit part.
            editable.Attribute = editable.AvailableAttributes.First(aa => aa.Id == AttributeId);
            FilterOperation explicitFilterOperation = Filter.GetExplicitFilterOperations(FilterOperation).Single();
            editable.FilterOperation = editable.AvailableFilterOperations.First(afo => afo.FilterOperation == explicitFilterOperation);
            if ((FilterOperation & FilterOperation.IsElementIn) > 0)
            {
                // For IsElementIn, the editor's parameter is expected to be a list already, and
                // elements are added to it rather than replacing it.
                IList editableParameter = (IList)editable.FilterParameter;
                if (enumerated)
                {
                    foreach (object element in (IEnumerable)FilterParameter)
                    {
                        // Ids with no matching entity are skipped without error, so the editor may
                        // show fewer elements than the filter holds.
                        IBindableGuidEntity entity = editable.FilterParameterIdEntities.FirstOrDefault(e => e.Id == (Guid)element);
                        if (entity != null)
                        {
                            editableParameter.Add(entity);
                        }
                    }
                }
                else
                {
                    foreach (object element in (IEnumerable)FilterParameter)
                    {
                        editableParameter.Add(element);
                    }
                }
            }
            else if (enumerated)
            {
                IBindableGuidEntity entity = editable.FilterParameterIdEntities.FirstOrDefault(e => e.Id == (Guid)FilterParameter);
                if (entity == null)
                {
                    // A single enumerated id that no longer matches any entity yields null instead
                    // of an editor with a missing value.
                    return null;
                }
                editable.FilterParameter = entity;
            }
            else
            {
                editable.FilterParameter = FilterParameter;
            }
            editable.CaseInsensitive = (FilterOperation & FilterOperation.CaseInsensitive) > 0;
            editable.Negate = (FilterOperation & FilterOperation.Negate) > 0;
            return editable;
        }

        /// <summary>
        /// The result starts as Available, and AmbiguousFilter is OR-ed in when the filter does not
        /// fix one value. That happens with negation, or with an operation that is neither AreEqual
        /// nor an IsElementIn with exactly one element. For example, IsElementIn over two Guids
        /// gives Available | AmbiguousFilter.
        /// </summary>
        public QuickEntryAvailability GetQuickEntryAvailability()
        {
            QuickEntryAvailability result = QuickEntryAvailability.Available;
            if ((FilterOperation & FilterOperation.Negate) > 0)
            {
                result |= QuickEntryAvailability.AmbiguousFilter;
            }
            if ((FilterOperation & FilterOperation.AreEqual) > 0)
            {
                result |= QuickEntryAvailability.Available;
            }
            else if ((FilterOperation & FilterOperation.IsElementIn) > 0 && ((IEnumerable)FilterParameter).Cast<object>().Count() == 1)
            {
                result |= QuickEntryAvailability.Available;
            }
            else
            {
                result |= QuickEntryAvailability.AmbiguousFilter;
            }
            return result;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so two filters on the same attribute cannot
        /// both contribute. For IsElementIn, the first element is taken. An empty collection gives
        /// null, and unboxing that to Guid throws. Other operations add nothing.
        /// </summary>
        public void ApplyQuickEntryEnumerationInference(Dictionary<Guid, Guid> attributeEnumerationValues)
        {
            if ((FilterOperation & FilterOperation.AreEqual) > 0)
            {
                attributeEnumerationValues.Add(AttributeId, (Guid)FilterParameter);
            }
            else if ((FilterOperation & FilterOperation.IsElementIn) > 0)
            {
                attributeEnumerationValues.Add(AttributeId, (Guid)((IEnumerable)FilterParameter).Cast<object>().FirstOrDefault());
            }
        }

        /// <summary>
        /// The text counterpart of the enumeration inference. Here an empty IsElementIn collection
        /// stores a null string instead of throwing, and a duplicate attribute id still throws.
        /// </summary>
        public void ApplyQuickEntryTextInference(Dictionary<Guid, string> attributeTextValues)
        {
            if ((FilterOperation & FilterOperation.AreEqual) > 0)
            {
                attributeTextValues.Add(AttributeId, (string)FilterParameter);
            }
            else if ((FilterOperation & FilterOperation.IsElementIn) > 0)
            {
                attributeTextValues.Add(AttributeId, (string)((IEnumerable)FilterParameter).Cast<object>().FirstOrDefault());
            }
        }
    }
}
