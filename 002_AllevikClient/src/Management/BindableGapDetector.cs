/*
 * Builds the untimed spans of one person by walking each included local day, from the day of their
 * earliest period up to today, and cutting each included time-of-day window against that person's
 * periods. A refresh runs at construction, after each change set that creates, updates or deletes
 * periods, and whenever the day or time-of-day choices are set. Refreshes are serialized by a
 * lock, and each one rebuilds the whole list. The per-day flags and the single from/to bounds are
 * views over the two lists kept on the proxy. IsReady is false while a refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Entities;

namespace Allevik.Client.Management
{
    /// <summary>
    /// Finds the untimed spans of the proxy's person on the included days and times of day, from
    /// the day of their first period until now, and refreshes them as periods change. The choices
    /// are kept on the proxy, so they are saved with the database.
    /// </summary>
    public class BindableGapDetector : IBindableGapDetector, IWrapped<BindableGapDetector>, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Used when no times of day are chosen: one window from midnight to the next midnight.
        /// </summary>
        private static readonly (TimeSpan from, TimeSpan to)[] WholeDay = { (TimeSpan.Zero, TimeSpan.FromDays(1)) };
        /// <summary>
        /// Keeps refreshes from interleaving; a refresh started while another runs waits, then
        /// starts over from a fresh snapshot.
        /// </summary>
        private readonly AsyncLock RefreshLock = new AsyncLock();
        private readonly SynchronizedObservableCollection<IBindableGap> _Gaps;
        private bool _IsReady;

        internal ClientProxy ClientProxy { get; }
        internal Guid PersonId { get; }

        private BindableGapDetector(ClientProxy clientProxy)
        {
            ClientProxy = clientProxy;
            PersonId = clientProxy.PersonId;
            _Gaps = new SynchronizedObservableCollection<IBindableGap>(clientProxy.Owner, SynchronizationMode.Send);
            ClientProxy.ChangeApplicationListener.ChangesAppliedAsync += ChangeApplicationListener_ChangesAppliedAsync;
            // Not awaited, because a constructor cannot await; Gaps starts empty and IsReady turns
            // true when the first refresh ends.
            _ = RefreshAsync();
        }

        public static IBindableGapDetector Create(IClientProxy clientProxy) =>
            clientProxy.WrapTarget.WrapBindableGapDetector(new BindableGapDetector(clientProxy.WrapTarget));

        public void Dispose() => ClientProxy.ChangeApplicationListener.ChangesAppliedAsync -= ChangeApplicationListener_ChangesAppliedAsync;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private Task ChangeApplicationListener_ChangesAppliedAsync(object sender, ChangesAppliedEventArgs e)
        {
            // Not awaited: the refresh reads a snapshot, which waits for this application to end.
            if (e.ChangeSet?.CreateOrUpdatePeriods != null || e.ChangeSet?.DeletePeriods != null)
                _ = RefreshAsync();
            return Task.CompletedTask;
        }

        private async Task RefreshAsync()
        {
            using (await RefreshLock.LockAsync().ConfigureAwait(false))
            {
                IsReady = false;
                var frame = await ClientProxy.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
                // A person with no periods gets an empty list, so the day loop below starts at
                // DateTime.MaxValue, runs no times and reports no gaps.
                var periods = (frame.PeriodIdsByPersonId.TryGetValue(PersonId, out var ids) ? ids : new List<Guid>())
                    .Select(id => frame.Periods[id].CorrelatedEntity).OrderBy(p => p.Start).ToList();
                var gaps = new List<IBindableGap>();
                // Cut to whole seconds; each window is clipped to this moment, so no gap reaches
                // past now.
                var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
                var days = IncludeDaysOfWeek;
                // Days and times of day are local; the gaps are in UTC like the periods.
                for (var day = periods.FirstOrDefault()?.Start.ToLocalTime().Date ?? DateTime.MaxValue; day <= now.ToLocalTime().Date; day = day.AddDays(1))
                {
                    if (days != null && !days.Contains(day.DayOfWeek))
                        continue;
                    foreach (var (from, to) in IncludeTimesOfDay ?? WholeDay)
                    {
                        // Example: on a day with a 09:00 to 17:00 local window, cursor and end are
                        // those moments in UTC; if it is 15:00 local that day, end is pulled back
                        // to 15:00.
                        var cursor = (day + from).ToUniversalTime();
                        var end = (day + to).ToUniversalTime();
                        if (end > now)
                            end = now;
                        // The filter is lazy and reads cursor as it moves, so periods ending
                        // inside the part already covered are skipped. Example: window 09:00–17:00
                        // with periods 10:00–11:00 and 10:30–12:00 yields the gaps 09:00–10:00 and
                        // 12:00–17:00.
                        foreach (var period in periods.Where(p => p.End > cursor && p.Start < end))
                        {
                            if (period.Start > cursor)
                                gaps.Add(ClientProxy.WrapBindableGap(new BindableGap(cursor, period.Start)));
                            if (period.End > cursor)
                                cursor = period.End;
                        }
                        // The tail after the last period, or the whole window if no period touches
                        // it; a window that begins after now has cursor past end and adds nothing.
                        if (cursor < end)
                            gaps.Add(ClientProxy.WrapBindableGap(new BindableGap(cursor, end)));
                    }
                }
                // Replaced only after the whole result is computed; between Clear and the last
                // Add, bindings see the list being refilled.
                _Gaps.Clear();
                foreach (var gap in gaps)
                    _Gaps.Add(gap);
                IsReady = true;
            }
        }

        /// <summary>
        /// A new read-only wrapper on each get, over the same live collection.
        /// </summary>
        public ReadOnlyObservableCollection<IBindableGap> Gaps => new ReadOnlyObservableCollection<IBindableGap>(_Gaps);

        public bool IsReady
        {
            get => _IsReady;
            private set
            {
                _IsReady = value;
                OnPropertyChanged(nameof(IsReady));
            }
        }

        /// <summary>
        /// Null includes every day.
        /// </summary>
        public IEnumerable<DayOfWeek> IncludeDaysOfWeek
        {
            get => ClientProxy.GapDetectorIncludeDaysOfWeek;
            set
            {
                // Stored without duplicates and in DayOfWeek order, Sunday first.
                ClientProxy.GapDetectorIncludeDaysOfWeek = value?.Distinct().OrderBy(d => d).ToList();
                OnPropertyChanged(nameof(IncludeDaysOfWeek), nameof(IncludeSunday), nameof(IncludeMonday), nameof(IncludeTuesday), nameof(IncludeWednesday), nameof(IncludeThursday), nameof(IncludeFriday), nameof(IncludeSaturday));
                _ = RefreshAsync();
            }
        }

        private bool Includes(DayOfWeek day) => IncludeDaysOfWeek?.Contains(day) ?? true;

        /// <summary>
        /// Adding appends and relies on the setter to drop duplicates; removing from null starts
        /// from all seven days. Example: with null, clearing Monday stores the other six days, and
        /// checking it again stores all seven rather than null, which filters the same.
        /// </summary>
        private void Include(DayOfWeek day, bool include) =>
            IncludeDaysOfWeek = include ? (IncludeDaysOfWeek ?? Enumerable.Empty<DayOfWeek>()).Append(day) : (IncludeDaysOfWeek ?? Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>()).Where(d => d != day);

        public bool IncludeSunday { get => Includes(DayOfWeek.Sunday); set => Include(DayOfWeek.Sunday, value); }
        public bool IncludeMonday { get => Includes(DayOfWeek.Monday); set => Include(DayOfWeek.Monday, value); }
        public bool IncludeTuesday { get => Includes(DayOfWeek.Tuesday); set => Include(DayOfWeek.Tuesday, value); }
        public bool IncludeWednesday { get => Includes(DayOfWeek.Wednesday); set => Include(DayOfWeek.Wednesday, value); }
        public bool IncludeThursday { get => Includes(DayOfWeek.Thursday); set => Include(DayOfWeek.Thursday, value); }
        public bool IncludeFriday { get => Includes(DayOfWeek.Friday); set => Include(DayOfWeek.Friday, value); }
        public bool IncludeSaturday { get => Includes(DayOfWeek.Saturday); set => Include(DayOfWeek.Saturday, value); }

        /// <summary>
        /// Null includes the whole day.
        /// </summary>
        public IEnumerable<(TimeSpan from, TimeSpan to)> IncludeTimesOfDay
        {
            get => ClientProxy.GapDetectorIncludeTimesOfDay;
            set
            {
                ClientProxy.GapDetectorIncludeTimesOfDay = value?.ToList();
                OnPropertyChanged(nameof(IncludeTimesOfDay), nameof(TimesOfDayInclusionMode), nameof(FromTimeOfDay), nameof(ToTimeOfDay));
                _ = RefreshAsync();
            }
        }

        /// <summary>
        /// Any count other than one, an empty list included, reads as multiple windows.
        /// </summary>
        public BindableGapDetectorTimeOfDayInclusionMode TimesOfDayInclusionMode =>
            IncludeTimesOfDay == null ? BindableGapDetectorTimeOfDayInclusionMode.None
            : IncludeTimesOfDay.Count() == 1 ? BindableGapDetectorTimeOfDayInclusionMode.SingleTimeOfDay
            : BindableGapDetectorTimeOfDayInclusionMode.MultipleTimesOfDay;

        /// <summary>
        /// The bounds of the single time of day; setting one keeps the other, and a missing bound
        /// falls back to the start or end of the day.
        /// </summary>
        public TimeSpan? FromTimeOfDay
        {
            get => TimesOfDayInclusionMode == BindableGapDetectorTimeOfDayInclusionMode.SingleTimeOfDay ? IncludeTimesOfDay.First().from : (TimeSpan?)null;
            set => SetTimeOfDay(value, ToTimeOfDay);
        }

        public TimeSpan? ToTimeOfDay
        {
            get => TimesOfDayInclusionMode == BindableGapDetectorTimeOfDayInclusionMode.SingleTimeOfDay ? IncludeTimesOfDay.First().to : (TimeSpan?)null;
            set => SetTimeOfDay(FromTimeOfDay, value);
        }

        /// <summary>
        /// Both null go back to the whole day, and one missing bound is filled in. Example: setting
        /// FromTimeOfDay to 09:00 with no single window stores one window from 09:00 to 24:00 and
        /// replaces any multiple windows.
        /// </summary>
        private void SetTimeOfDay(TimeSpan? from, TimeSpan? to) =>
            IncludeTimesOfDay = from == null && to == null ? null : new[] { (from ?? TimeSpan.Zero, to ?? TimeSpan.FromDays(1)) };

        public BindableGapDetector WrapTarget => this;
    }
}
