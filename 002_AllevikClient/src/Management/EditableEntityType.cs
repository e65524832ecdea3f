/*
 * Flags for editable entity kinds, one bit each, so Item and Period combined are 24 and None is 0.
 */
using System;

namespace Allevik.Client.Management
{
    [Flags()]
    public enum EditableEntityType
    {
        None = 0,
        Attribute = 1,
        EnumerationValue = 2,
        Interest = 4,
        Item = 8,
        Period = 16,
        Person = 32,
        Enumerated = 64
    }
}
