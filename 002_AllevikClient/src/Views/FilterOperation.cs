/*
 * Defines bit flags for filter operations. The low bits are three modifiers: Negate,
 * CaseInsensitive and CheckNullable. Above them sit twelve comparison or matching bits, each
 * tagged ExplicitFilterOperation. After those come combined masks that list the operations each
 * value type allows, then a block of alias names. Because this is a Flags enum, one value can
 * carry a comparison together with modifiers; for example, EqualTo | Negate is 8 | 1 = 9.
 */
using System;

namespace Allevik.Client.Views
{
    [Flags]
    public enum FilterOperation
    {
        None = 0,
        Negate = 1 << 0,
        CaseInsensitive = 1 << 1,
        CheckNullable = 1 << 2,
        [ExplicitFilterOperation]
        EqualTo = 1 << 3,
        [ExplicitFilterOperation]
        LessThan = 1 << 4,
        [ExplicitFilterOperation]
        GreaterThan = 1 << 5,
        [ExplicitFilterOperation]
        LessThanOrEqualTo = 1 << 6,
        [ExplicitFilterOperation]
        GreaterThanOrEqualTo = 1 << 7,
        [ExplicitFilterOperation]
        StartsWith = 1 << 8,
        [ExplicitFilterOperation]
        EndsWith = 1 << 9,
        [ExplicitFilterOperation]
        Contains = 1 << 10,
        [ExplicitFilterOperation]
        IsContainedIn = 1 << 11,
        [ExplicitFilterOperation]
        IsElementIn = 1 << 12,
        [ExplicitFilterOperation]
        ApplyEnumeratedAttributeValueFilters = 1 << 13,
        [ExplicitFilterOperation]
        ApplyTextAttributeValueFilters = 1 << 14,

        /// <summary>
        /// BooleanOperations allows only EqualTo, without Negate, whereas the DateTime, Guid,
        /// number and string masks all include Negate.
        /// </summary>
        BooleanOperations = EqualTo,
        DateTimeOperations = Negate | EqualTo | LessThan | GreaterThan | LessThanOrEqualTo | GreaterThanOrEqualTo | IsElementIn,
        EnumeratedAttributeValueDictionaryOperations = Negate | ApplyEnumeratedAttributeValueFilters,
        GuidOperations = Negate | EqualTo | IsElementIn,
        NumberOperations = Negate | EqualTo | LessThan | GreaterThan | LessThanOrEqualTo | GreaterThanOrEqualTo | IsElementIn,
        /// <summary>
        /// Among the per-type masks, StringOperations alone includes CaseInsensitive and the text
        /// matches StartsWith, EndsWith, Contains and IsContainedIn.
        /// </summary>
        StringOperations = Negate | CaseInsensitive | EqualTo | LessThan | GreaterThan | LessThanOrEqualTo | GreaterThanOrEqualTo | StartsWith | EndsWith | Contains | IsContainedIn | IsElementIn,
        TextAttributeValueDictionaryOperations = Negate | ApplyTextAttributeValueFilters,
        /// <summary>
        /// TimeSpanOperations equals NumberOperations, so time spans get exactly the comparisons
        /// numbers get.
        /// </summary>
        TimeSpanOperations = NumberOperations,

        /// <summary>
        /// Other names the code uses; declared after the names above, so reflection finds those
        /// first.
        /// </summary>
        Not = Negate,
        IgnoreCase = CaseInsensitive,
        AreEqual = EqualTo,
        Equals = EqualTo,
        /// <summary>
        /// In and ContainedIn map to different bits: In is IsContainedIn, 1 &lt;&lt; 11, while
        /// ContainedIn and the list aliases below it are IsElementIn, 1 &lt;&lt; 12.
        /// </summary>
        In = IsContainedIn,
        ContainedIn = IsElementIn,
        ContainedInEnumerable = IsElementIn,
        Enumerable = IsElementIn,
        List = IsElementIn,
        Values = IsElementIn,
        EnumerableFilterOperations = IsElementIn,
        /// <summary>
        /// ScalarFilterOperations covers the nine bits from EqualTo through IsContainedIn, leaving
        /// out IsElementIn and both attribute value filter bits.
        /// </summary>
        ScalarFilterOperations = EqualTo | LessThan | GreaterThan | LessThanOrEqualTo | GreaterThanOrEqualTo | StartsWith | EndsWith | Contains | IsContainedIn,
        Indexers = ApplyEnumeratedAttributeValueFilters,
        Indices = ApplyTextAttributeValueFilters,
        /// <summary>
        /// ApplyAttributeValueFilters is 1 &lt;&lt; 13 | 1 &lt;&lt; 14, that is 8192 + 16384 =
        /// 24576.
        /// </summary>
        ApplyAttributeValueFilters = ApplyEnumeratedAttributeValueFilters | ApplyTextAttributeValueFilters,
        AttributeValue = ApplyAttributeValueFilters
    }
}
