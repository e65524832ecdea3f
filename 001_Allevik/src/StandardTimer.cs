/*
 * Wraps a System.Threading.Timer behind the ITimer interface, passing construction, rescheduling
 * through Change and disposal straight to one inner timer and returning its results unchanged.
 */
using System;
using System.Threading;

namespace Allevik
{
    public class StandardTimer : ITimer, IDisposable
    {
        public StandardTimer(TimerCallback callback, object state, int dueTime, int period) {
            timer = new Timer(callback, state, dueTime, period);            
        }

        public StandardTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period) {
            timer = new Timer(callback, state, dueTime, period);
        }

        public bool Change(int dueTime, int period) {
            return timer.Change(dueTime, period);
        }

        public bool Change(TimeSpan dueTime, TimeSpan period) {
            return timer.Change(dueTime, period);
        }

        public void Dispose() {
            timer.Dispose();
        }

        /// <summary>
        /// The only state; every member forwards to it.
        /// </summary>
        private readonly Timer timer;
    }
 }
