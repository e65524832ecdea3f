/*
 * Names the kind of value a filter parameter holds. It can be None, one value of a numeric,
 * Boolean, DateTime, TimeSpan or String type, a single Guid of one entity kind, or a list of any
 * of those. Two further members are lists of attribute value filters. IEditableFilter and
 * IEditableAttributeValueFilter expose it as FilterParameterType.
 */
using System;

namespace Allevik.Client.Views
{
    public enum EditableFilterParameterType
    {
        None,
        Boolean,
        Int8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Single,
        Double,
        Decimal,
        DateTime,
        TimeSpan,
        String,
        AttributeSingleGuid,
        EnumerationValueSingleGuid,
        InterestSingleGuid,
        ItemSingleGuid,
        PeriodSingleGuid,
        PersonSingleGuid,
        ListOfBoolean,
        ListOfInt8,
        ListOfUInt8,
        ListOfInt16,
        ListOfUInt16,
        ListOfInt32,
        ListOfUInt32,
        ListOfInt64,
        ListOfUInt64,
        ListOfSingle,
        ListOfDouble,
        ListOfDecimal,
        ListOfDateTime,
        ListOfTimeSpan,
        ListOfString,
        ListOfAttributeGuid,
        ListOfEnumerationValueGuid,
        ListOfInterestGuid,
        ListOfItemGuid,
        ListOfPeriodGuid,
        ListOfPersonGuid,
        ListOfEnumeratedAttributeValueFilter,
        ListOfTextAttributeValueFilter
    }
}
