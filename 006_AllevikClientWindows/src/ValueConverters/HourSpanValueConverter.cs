/*
 * Turns a TimeSpan, a long tick count, or a string holding either into hour-span text via
 * ToHourSpan, using the culture's time separator. Null input yields null.
 */
using System;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	public class HourSpanValueConverter : IValueConverter
	{
		public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			if ( value == null )
			{
				return null;
			}

			Type valueType = value.GetType ();

			if ( valueType == typeof ( TimeSpan ) && value is TimeSpan ts )
			{
				return ts.ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
			}

			if ( valueType == typeof ( Nullable<TimeSpan> ) )
			{
				return ((Nullable<TimeSpan>)value).ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
			}

			if ( valueType == typeof ( long ) )
			{
				return new TimeSpan ( (long)value ).ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
			}

			if ( valueType == typeof ( Nullable<long> ) )
			{
				return new TimeSpan ( ((Nullable<long>)value).GetValueOrDefault () ).ToHourSpan( culture, culture.DateTimeFormat.TimeSeparator );
			}

			if ( valueType == typeof ( string ) )
			{
				string text = (string)value;

				// Time-span syntax is tried first, so "90" is read as 90 days. A number too large
				// for days, such as "36000000000", fails here and is read as ticks (one hour).
				if ( TimeSpan.TryParse ( text, out TimeSpan ts1 ) )
				{
					return ts1.ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
				}

				if ( long.TryParse ( text, out long nl ) )
				{
					return new TimeSpan ( nl ).ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
				}
			}

			// Reached for unsupported types and for strings that neither parse accepts. DoNothing
			// leaves the target's current value in place.
			return Binding.DoNothing;

		}

		public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// Display only: edits are never converted back.
			return Binding.DoNothing;
		}
	}
}
