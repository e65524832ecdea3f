using System;
using System.Threading;

namespace Allevik
{
    /// <summary>
    /// Replaceable factories and values the client and the desktop program share: the timers they
    /// make (tests may swap in their own), and the value standing for a database null.
    /// </summary>
    public static class Entanglement
    {
        public static Func<TimerCallback, object, int, int, ITimer> TimerIntConstructor = (callback, state, dueTime, period) => new StandardTimer(callback, state, dueTime, period);

        public static Func<TimerCallback, object, TimeSpan, TimeSpan, ITimer> TimerTimeSpanConstructor = (callback, state, dueTime, period) => new StandardTimer(callback, state, dueTime, period);

        public static object DbNullValue;
    }
}
