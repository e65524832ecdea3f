/*
 * Formats a bound chart value for display. A TimeSpan becomes hour-span text using the culture's
 * time separator; any other number is either rounded or read as a tick count.
 */
using Allevik.Client;
using System;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	public class EducatedGuessChartValueConverter: IValueConverter
	{
		/// <summary>
		/// One second in ticks (10,000,000). Numbers below it are shown as plain values, and
		/// numbers at or above it as durations.
		/// </summary>
		static long TickHighMark = TimeSpan.FromSeconds ( 1 ).Ticks;

		public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return Binding.DoNothing;
			}

			Type valueType = value.GetType ();

			if ( valueType == typeof ( TimeSpan ) &&  value is TimeSpan ts)
			{
				return ts.ToHourSpan (culture,culture.DateTimeFormat.TimeSeparator);
			}

			if ( valueType == typeof ( Nullable<TimeSpan>) )
			{
				return ((Nullable<TimeSpan>)value).ToHourSpan ( culture, culture.DateTimeFormat.TimeSeparator );
			}

			var doubleValue = System.Convert.ToDouble ( value );

			// For example, 2.345678 returns 2.3457, while 36,000,000,000 reaches the last line as
			// a one-hour TimeSpan.
			if (doubleValue < TickHighMark)
			{
				return Math.Round ( doubleValue, 4 );
			}

			return new TimeSpan ((long)doubleValue).ToHourSpan (culture,culture.DateTimeFormat.TimeSeparator);

		}

		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
