using System;
using System.Collections;
using System.Globalization;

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

namespace Allevik.Entities
{
	/// <summary>
	/// Values as saved files hold them: invariant text, DateTime in the round-trip "o" format.
	/// </summary>
	public static class Extensions
	{
		public static string SerializeValue(this object value)
		{
			return value is DateTime dateTime ? dateTime.ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static T DeserializeValue<T>(this string value)
		{
			return (T)DeserializeValue(value, typeof(T));
		}

		/// <summary>
		/// Reads a value written by SerializeValue as the type, or its underlying type if nullable;
		/// without a type the text is returned as it is.
		/// </summary>
		public static object DeserializeValue(this string value, Type type)
		{
			type = type == null ? typeof(string) : Nullable.GetUnderlyingType(type) ?? type;

			if (type == typeof(Guid))
				return Guid.Parse(value);
			if (type == typeof(DateTime))
				return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type == typeof(TimeSpan))
				return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
			if (type.IsEnum)
				return Enum.Parse(type, value);
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Whether a database field is null or DBNull.
		/// </summary>
		public static bool IsNullDb(this object value)
		{
			return value == null || value is DBNull;
		}

		public static string ConvertToStringDb(this object value)
		{
			return value.IsNullDb() ? null : value.ToString();
		}
	}
}
