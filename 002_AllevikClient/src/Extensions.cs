/*
 * Extension methods that summarise collections of item-person correlations. For interests they
 * give the earliest due date still open, the latest completion and the summed estimates. For
 * periods they give the earliest start, the latest end and the total duration. They also format
 * time spans as total hours. Each aggregate checks for an empty (filtered) set first and returns
 * null or zero instead.
 */
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Client
{
    public static class Extensions
    {
        public static DateTime? EarliestDue(this IEnumerable<ItemPersonCorrelation<Interest>> interests)
        {
            // Get interests that have yet to be completed and have a planned due date.
            var plannedInterests = from i in interests
                                   where i.CorrelatedEntity.Due.HasValue && !i.CorrelatedEntity.Complete.HasValue
                                   select i;

            // return null if no interests
            if (!plannedInterests.Any()) return null;

            // Min over non-nullable DateTime throws on an empty sequence, hence the Any check; the
            // deferred query is enumerated twice.
            return plannedInterests.Min(i => i.CorrelatedEntity.Due.Value);
        }

        public static DateTime? EarliestStart(this IEnumerable<ItemPersonCorrelation<Period>> periods)
        {
            // return null if no periods
            if (!periods.Any()) return null;

            // Every period counts here, without filtering, unlike the interest methods.
            return periods.Min(p => p.CorrelatedEntity.Start);
        }

        public static string ToHourSpan(this TimeSpan ts, System.Globalization.CultureInfo culture = null, string timeSeparator = ":")
        {
            if (culture == null)
                culture = System.Globalization.CultureInfo.CurrentCulture;

            System.Globalization.NumberFormatInfo nfi = culture.NumberFormat;

            // Hours come from TotalHours, so they are neither wrapped at 24 nor zero-padded: minus
            // 1 day 2 h 5 min 7 s gives TotalHours -26.085…, floored absolute 26, giving
            // "-26:05:07".
            return string.Format("{0}{1}{2}{3:00}{4}{5:00}", ts < TimeSpan.Zero ? nfi.NegativeSign : string.Empty, Math.Floor(Math.Abs(ts.TotalHours)), timeSeparator, Math.Abs(ts.Minutes),timeSeparator, Math.Abs(ts.Seconds));
        }

        public static string ToHourSpan(this TimeSpan? ts, System.Globalization.CultureInfo culture = null, string timeSeparator = ":")
        {
            // A missing span yields null rather than a formatted zero.
            if (!ts.HasValue) return null;

            return ts.Value.ToHourSpan(culture, timeSeparator);
        }

        public static DateTime? LatestComplete (this IEnumerable<ItemPersonCorrelation<Interest>> interests)
        {
            var completedInterests = from i in interests
                                     where i.CorrelatedEntity.Complete.HasValue
                                     select i;

            // return null if no interests
            if (!completedInterests.Any()) return null;

            // Only completed interests count, whether or not they had a due date.
            return completedInterests.Max(i => i.CorrelatedEntity.Complete.Value);
        }

        public static DateTime? LatestEnd(this IEnumerable<ItemPersonCorrelation<Period>> periods)
        {
            // return null if no periods
            if (!periods.Any()) return null;

            return periods.Max(p => p.CorrelatedEntity.End);
        }

        public static TimeSpan TotalDuration(this IEnumerable<ItemPersonCorrelation<Period>> periods)
        {
            // return time span of 0 if not periods
            if (!periods.Any()) return TimeSpan.Zero;

            // Per-period durations are summed as ticks, so a 1 h period and a 30 min period give
            // 90 minutes.
            return new TimeSpan(periods.Sum(p => (p.CorrelatedEntity.End - p.CorrelatedEntity.Start).Ticks));
        }

        public static TimeSpan TotalEstimate (this IEnumerable<ItemPersonCorrelation<Interest>> interests)
        {
            var estimatedInterests = from i in interests
                                     where i.CorrelatedEntity.Estimate.HasValue
                                     select i;

            // return time span of 0 if no estimates
            if (!estimatedInterests.Any()) return TimeSpan.Zero;

            // Interests without an estimate are skipped rather than failing on Value.
            return new TimeSpan(estimatedInterests.Sum(i => i.CorrelatedEntity.Estimate.Value.Ticks));
        }
    }
}
