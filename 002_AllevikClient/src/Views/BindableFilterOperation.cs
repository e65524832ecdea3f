/*
 * Pairs a single explicit filter operation with a localized display name for selection lists. The
 * constructor rejects combined operations, reflects over the FilterOperation enum's public static
 * fields to find the member's name, and loads the matching resource string. ToString returns that
 * name for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Allevik.Client.Localization;

namespace Allevik.Client.Views
{
    public class BindableFilterOperation : IBindableFilterOperation
    {
        public FilterOperation FilterOperation
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        internal BindableFilterOperation(FilterOperation filterOperation)
        {
            List<FilterOperation> explicitFilterOperations = Filter.GetExplicitFilterOperations(filterOperation);
            if (explicitFilterOperations.Count != 1)
            {
                throw new InvalidOperationException(Text.FilterCannotPerformMoreThanOneOperationException);
            }
            FilterOperation explicitFilterOperation = explicitFilterOperations.First();
            FilterOperation = explicitFilterOperation;
            Type filterOperationType = typeof(FilterOperation);
            // The resource key is "FilterOperation" followed by the enum member name; for example,
            // a member named AreEqual reads "FilterOperationAreEqual". First throws if no enum
            // field has exactly this value.
            Name = Text.ResourceManager.GetString(string.Format("FilterOperation{0}", filterOperationType.GetRuntimeFields().First(f => f.IsPublic && f.IsStatic && f.FieldType == filterOperationType && (FilterOperation)f.GetValue(null) == explicitFilterOperation).Name));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
