using System;
using Allevik.Client.Views.Entities;

namespace Allevik.Client
{
    /// <summary>
    /// The period whose timing started or stopped.
    /// </summary>
    public class TimingEventArgs : EventArgs
    {
        public TimingEventArgs(IViewPeriod period)
        {
            Period = period;
        }

        public IViewPeriod Period { get; }
    }
}
