/*
 * Holds the display words for each kind of entity, each in singular, singular possessive, plural
 * and plural possessive form. The names in code map to the words shown to users: Attribute to
 * Property, Interest to Assignment, Item to Work Item and Period to Time Slice. Every value is a
 * compile-time constant, so assemblies that use one copy its text when they are built.
 */
namespace Allevik
{
  public static class EntityNames
  {
    /// <summary>
    /// Possessives add an apostrophe and s to a singular, and only an apostrophe to a plural ending
    /// in s. So Properties becomes Properties', while People, which has no final s, becomes
    /// People's.
    /// </summary>
    public const string AttributeSingular = "Property";
    public const string AttributeSingularPossessive = "Property's";
    public const string AttributePlural = "Properties";
    public const string AttributePluralPossessive = "Properties'";

    public const string AttributeValueSingular = "Property Value";
    public const string AttributeValueSingularPossessive = "Property Value's";
    public const string AttributeValuePlural = "Property Values";
    public const string AttributeValuePluralPossessive = "Property Values'";

    public const string EnumeratedAttributeSingular = "List Property";
    public const string EnumeratedAttributeSingularPossessive = "List Property's";
    public const string EnumeratedAttributePlural = "List Properties";
    public const string EnumeratedAttributePluralPossessive = "List Properties'";

    public const string EnumerationValueSingular = "List Value";
    public const string EnumerationValueSingularPossessive = "List Value's";
    public const string EnumerationValuePlural = "List Values";
    public const string EnumerationValuePluralPossessive = "List Values'";

    public const string InterestSingular = "Assignment";
    public const string InterestSingularPossessive = "Assignment's";
    public const string InterestPlural = "Assignments";
    public const string InterestPluralPossessive = "Assignments'";

    public const string ItemSingular = "Work Item";
    public const string ItemSingularPossessive = "Work Item's";
    public const string ItemPlural = "Work Items";
    public const string ItemPluralPossessive = "Work Items'";

    public const string PeriodSingular = "Time Slice";
    public const string PeriodSingularPossessive = "Time Slice's";
    public const string PeriodPlural = "Time Slices";
    /// <summary>
    /// Because this is a const, a changed value reaches other assemblies only after they are
    /// rebuilt.
    /// </summary>
    public const string PeriodPluralPossessive = " Time Slices'"; // the space is present at the start to support use of this property via String.Format with "Person" - ALTERING THIS WILL BREAK THINGS

    public const string PersonSingular = "Person";
    public const string PersonSingularPossessive = "Person's";
    public const string PersonPlural = "People";
    public const string PersonPluralPossessive = "People's";
  }
}
