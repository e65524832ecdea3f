using System;

namespace Allevik
{
  // An enumeration nailed to the number of ticks in DateTime representing the various supported persistence granularities.
  public enum TemporalGranularity : long
  {
    /// <summary>
    /// Each value is a tick count, so casting to long gives ticks per unit, for example Second is
    /// 10,000,000.
    /// </summary>
    Millisecond = TimeSpan.TicksPerMillisecond,
    Second = TimeSpan.TicksPerSecond,
    Minute = TimeSpan.TicksPerMinute,
    Hour = TimeSpan.TicksPerHour,
    Day = TimeSpan.TicksPerDay,
    EachSecond = Second,
    SecondDividend = Second
  }
}
