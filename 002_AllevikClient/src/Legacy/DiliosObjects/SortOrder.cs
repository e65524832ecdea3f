/*
 * Sort direction, with None meaning unsorted; XML carries the member names.
 */
namespace Allevik.Client.Legacy.DiliosObjects
{
    public enum SortOrder
    {
        None,
        Ascending,
        Descending
    }
}
