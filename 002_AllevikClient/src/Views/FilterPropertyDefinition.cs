/*
 * Pairs a reflected property with its ViewPropertyAttribute. Both are given to the constructor and
 * can be read, but not set, by code outside the class.
 */
namespace Allevik.Client.Views
{
    public class FilterPropertyDefinition
    {
        public System.Reflection.PropertyInfo PropertyInfo { get; private set; }
        public Allevik.Client.Views.Entities.ViewPropertyAttribute FilterPropertyAttribute { get; private set; }
        public FilterPropertyDefinition(System.Reflection.PropertyInfo propertyInfo, Allevik.Client.Views.Entities.ViewPropertyAttribute filterPropertyAttribute)
        {
            PropertyInfo = propertyInfo;
            FilterPropertyAttribute = filterPropertyAttribute;
        }
    }
}
