/*
 * Choices for what the timing display shows, ranging from nothing to the remaining estimate.
 */
namespace Allevik.Client
{
    public enum TimingDisplayMode
    {
        NoDisplay,
        CurrentPeriod,
        CurrentItemToday,
        CurrentItemTotal,
        AllItemsToday,
        CurrentItemEstimateRemaining
    }
}
