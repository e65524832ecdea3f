/*
 * Lists the entity kinds a filtered Guid can refer to; None marks properties, such as an
 * attribute's name, that hold no entity id.
 */
using System;

namespace Allevik.Client.Views
{
    public enum FilterIdType
    {
        None,
        Attribute,
        EnumerationValue,
        Interest,
        Item,
        Period,
        Person
    }
}
