using System;
using System.Collections;

namespace Allevik
{
	public static partial class Extensions
	{
		/// <summary>
		/// Truncates the value to a whole number of granularity units, for example 12:00:05.250 at
		/// Second gives 12:00:05. The Kind is kept.
		/// </summary>
		public static DateTime ApplyGranularity(this DateTime value, TemporalGranularity granularity)
		{
			return new DateTime(value.Ticks - value.Ticks % (long)granularity, value.Kind);
		}

		public static DateTime? ApplyGranularity(this DateTime? value, TemporalGranularity granularity)
		{
			return value?.ApplyGranularity(granularity);
		}

		public static TimeSpan ApplyGranularity(this TimeSpan value, TemporalGranularity granularity)
		{
			return new TimeSpan(value.Ticks - value.Ticks % (long)granularity);
		}

		public static TimeSpan? ApplyGranularity(this TimeSpan? value, TemporalGranularity granularity)
		{
			return value?.ApplyGranularity(granularity);
		}

		/// <summary>
		/// Returns null for an empty collection, which change sets take as "no changes of this kind".
		/// </summary>
		public static T NullIfZeroCount<T>(this T collection) where T : class, ICollection
		{
			return collection.Count == 0 ? null : collection;
		}
	}
}
