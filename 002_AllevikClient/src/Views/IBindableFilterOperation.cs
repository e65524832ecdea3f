/*
 * Pairs one FilterOperation value with a display name; filters list these as their
 * AvailableFilterOperations.
 */
namespace Allevik.Client.Views
{
    public interface IBindableFilterOperation
    {
        FilterOperation FilterOperation { get; }
        string Name { get; }
    }
}
