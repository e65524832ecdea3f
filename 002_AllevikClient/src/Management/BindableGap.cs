/*
 * Holds a fixed span between two instants and derives its length as End minus Start; nothing
 * changes after construction.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Management
{
    /// <summary>
    /// An untimed span, in UTC like the periods around it.
    /// </summary>
    public class BindableGap : IBindableGap, IWrapped<BindableGap>, INotifyPropertyChanged
    {
        internal BindableGap(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Handlers are dropped because Start and End are get-only, so no change is ever raised.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public DateTime Start { get; }
        public DateTime End { get; }
        /// <summary>
        /// The constructor does not check order, so an End before Start gives a negative duration,
        /// e.g. 10:00 to 09:30 gives minus 30 minutes.
        /// </summary>
        public TimeSpan Duration => End - Start;
        public BindableGap WrapTarget => this;
    }
}
