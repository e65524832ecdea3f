/*
 * Whether gap detection includes no, one, or several times of day.
 */
namespace Allevik.Client.Management
{
    public enum BindableGapDetectorTimeOfDayInclusionMode
    {
        None,
        SingleTimeOfDay,
        MultipleTimesOfDay
    }
}
