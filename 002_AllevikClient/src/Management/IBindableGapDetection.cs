/*
 * Declares the bindable contracts for coming back from time away and for detecting gaps. A
 * return-from-away exposes when the user left and returned and how long they were gone, and offers
 * asynchronous actions to assign, discard, edit and save. A gap exposes a start, an end and a
 * duration. A detector publishes its gaps as a read-only observable collection and exposes
 * day-of-week and time-of-day settings. Each contract is an IWrapped of the concrete class it
 * names and raises property change notifications; the return-from-away and the detector are also
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Nito.AsyncEx;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Management
{
    public interface IActionableReturnFromAway :
                         IWrapped<ActionableReturnFromAway>,
                         IDisposable,
                         INotifyPropertyChanged
    {
        /// <summary>
        /// AssignToItemIdAsync and SaveAsSameItemTimedAsync both complete with a Guid, while
        /// DiscardAsync and EditCancelledAsync complete with no result.
        /// </summary>
        Task<Guid> AssignToItemIdAsync(Guid itemId);

        Task DiscardAsync();

        Task<IEditableTimeframe> EditAsync();

        Task EditCancelledAsync();

        Task<Guid> SaveAsSameItemTimedAsync();

        bool IsDisposed { get; }

        IViewPeriod PeriodLastTimed { get; }

        bool ResumeTiming { get; set; }

        TimeSpan TimeAway { get; }

        DateTime TimeLeft { get; }

        DateTime TimeReturned { get; }

        event EventHandler Corrected;

        event EventHandler Dismissed;
    }

    public interface IBindableGap : IWrapped<BindableGap>, INotifyPropertyChanged
    {
        DateTime Start { get; }
        DateTime End { get; }
        TimeSpan Duration { get; }
    }

    public interface IBindableGapDetector :
                         IWrapped<BindableGapDetector>,
                         IDisposable,
                         INotifyPropertyChanged
    {
        TimeSpan? FromTimeOfDay { get; set; }

        ReadOnlyObservableCollection<IBindableGap> Gaps { get; }

        IEnumerable<DayOfWeek> IncludeDaysOfWeek { get; set; }

        bool IncludeFriday { get; set; }

        bool IncludeMonday { get; set; }

        bool IncludeSaturday { get; set; }

        bool IncludeSunday { get; set; }

        bool IncludeThursday { get; set; }

        /// <summary>
        /// Each entry in IncludeTimesOfDay is a named pair of TimeSpan bounds, from and to, whereas
        /// FromTimeOfDay and ToTimeOfDay are single nullable bounds.
        /// </summary>
        IEnumerable<(TimeSpan from, TimeSpan to)> IncludeTimesOfDay { get; set; }

        bool IncludeTuesday { get; set; }

        bool IncludeWednesday { get; set; }

        bool IsReady { get; }

        /// <summary>
        /// TimesOfDayInclusionMode has only a getter, so callers can read the mode in effect but
        /// cannot set it through this interface.
        /// </summary>
        BindableGapDetectorTimeOfDayInclusionMode TimesOfDayInclusionMode { get; }

        TimeSpan? ToTimeOfDay { get; set; }
    }
}
