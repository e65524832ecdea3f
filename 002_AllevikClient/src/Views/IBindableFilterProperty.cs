/*
 * Pairs a reflected PropertyInfo with a name; filters list these as their AvailableProperties.
 */
using System.Reflection;

namespace Allevik.Client.Views
{
    public interface IBindableFilterProperty
    {
        string Name { get; }
        PropertyInfo PropertyInfo { get; }
    }
}
