/*
 * Holds the span between leaving and returning, and offers ways to settle it: record it as a
 * period of a chosen item or of the last timed item, discard it, or edit it as a timeframe.
 * Recording and discarding end in ResolveAsync, which dismisses the prompt and, if ResumeTiming is
 * still on and there is a period, restarts timing of PeriodLastTimed's item from TimeReturned.
 * Editing only hides the prompt on the proxy, and a cancelled edit puts it back unless it was
 * dismissed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Allevik.Client.Views.Entities;
using Allevik.Entities;

namespace Allevik.Client.Management
{
    /// <summary>
    /// The prompt shown as ClientProxy.CurrentActionableReturnFromAway when the user comes back.
    /// Every action dismisses it and, with ResumeTiming, times PeriodLastTimed's item again from
    /// TimeReturned.
    /// </summary>
    public class ActionableReturnFromAway : IActionableReturnFromAway, IWrapped<ActionableReturnFromAway>, IDisposable, INotifyPropertyChanged
    {
        private readonly ClientProxy ClientProxy;
        /// <summary>
        /// The proxy's current prompt at the moment EditAsync ran, which may be a wrapper around
        /// this one; EditCancelledAsync puts it back.
        /// </summary>
        private IActionableReturnFromAway HiddenWhileEditing;
        private bool _ResumeTiming;

        internal ActionableReturnFromAway(ClientProxy clientProxy, DateTime timeLeft, DateTime timeReturned, IViewPeriod periodLastTimed)
        {
            ClientProxy = clientProxy;
            TimeLeft = timeLeft;
            TimeReturned = timeReturned;
            PeriodLastTimed = periodLastTimed;
            // Resuming starts on only when there is a timed period to resume; if a caller turns it
            // on without one, ResolveAsync still skips the restart.
            _ResumeTiming = periodLastTimed != null;
        }

        public event EventHandler Corrected;
        public event EventHandler Dismissed;
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public bool IsDisposed { get; private set; }
        public IViewPeriod PeriodLastTimed { get; }
        public bool ResumeTiming
        {
            get => _ResumeTiming;
            set
            {
                _ResumeTiming = value;
                OnPropertyChanged(nameof(ResumeTiming));
            }
        }
        /// <summary>
        /// Example: left at 12:00 and returned at 12:45 gives 45 minutes.
        /// </summary>
        public TimeSpan TimeAway => TimeReturned - TimeLeft;
        public DateTime TimeLeft { get; }
        public DateTime TimeReturned { get; }
        public ActionableReturnFromAway WrapTarget => this;

        /// <summary>
        /// Records the away time as a period of the item for the proxy's person.
        /// </summary>
        public async Task<Guid> AssignToItemIdAsync(Guid itemId)
        {
            var periodId = Guid.NewGuid();
            // The period is the only non-null part of the change set and is keyed by a fresh id,
            // which is returned to the caller. Corrected fires only after the change has been
            // applied.
            await ClientProxy.ApplyChangeSetAsync(new ChangeSet(null, null, null, null, null, null, new Dictionary<Guid, ItemPersonCorrelation<Period>>
            {
                { periodId, new ItemPersonCorrelation<Period>(itemId, ClientProxy.PersonId, new Period(TimeReturned, TimeLeft, null)) }
            })).ConfigureAwait(false);
            Corrected?.Invoke(this, EventArgs.Empty);
            await ResolveAsync().ConfigureAwait(false);
            return periodId;
        }

        public Task DiscardAsync() => ResolveAsync();

        /// <summary>
        /// Hides the prompt while the away time is edited in a timeframe.
        /// </summary>
        public Task<IEditableTimeframe> EditAsync()
        {
            HiddenWhileEditing = ClientProxy.CurrentActionableReturnFromAway;
            ClientProxy.CurrentActionableReturnFromAway = null;
            return Task.FromResult(EditableTimeframe.Create(ClientProxy, TimeLeft, TimeReturned));
        }

        public Task EditCancelledAsync()
        {
            if (!IsDisposed)
                ClientProxy.CurrentActionableReturnFromAway = HiddenWhileEditing;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Needs PeriodLastTimed to be set; its item receives the away time.
        /// </summary>
        public Task<Guid> SaveAsSameItemTimedAsync() => AssignToItemIdAsync(PeriodLastTimed.ItemId);

        private async Task ResolveAsync()
        {
            Dismiss();
            if (ResumeTiming && PeriodLastTimed != null)
                await ClientProxy.StartTimingAsync(PeriodLastTimed.ItemId, TimeReturned).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the prompt away; a second call does nothing.
        /// </summary>
        internal void Dismiss()
        {
            if (IsDisposed)
                return;
            // Compared through WrapTarget because the proxy may hold a wrapper; a prompt that was
            // replaced, or hidden for editing, is left as it is on the proxy.
            if (ClientProxy.CurrentActionableReturnFromAway?.WrapTarget == this)
                ClientProxy.CurrentActionableReturnFromAway = null;
            // Marked disposed before Dismissed fires, so handlers and a later EditCancelledAsync
            // see it as gone.
            Dispose();
            Dismissed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            IsDisposed = true;
            OnPropertyChanged(nameof(IsDisposed));
        }
    }
}
