/*
 * Reschedules a timer by its first delay and repeat interval.
 */
using System;

namespace Allevik
{
  public interface ITimer : IDisposable
  {
    bool Change(int dueTime, int period);
    bool Change(TimeSpan dueTime, TimeSpan period);
  }
}
