using System;
using System.Reflection;
using System.Windows.Data;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Windows.ValueConverters
{
	/// <summary>
	/// Shows the UTC times the views hold in local time. Bound to a value and a filter's property,
	/// it shows the value as text, in local time where the property holds UTC times.
	/// </summary>
	public class LocalTimeValueConverter : IValueConverter, IMultiValueConverter
	{
		public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return value is DateTime dt && dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime () : value;
		}

		public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return Binding.DoNothing;
		}

		public object Convert ( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// A filter parameter read back from a saved view is UTC whatever it was typed as, so the
			// property, not the value, tells whether it is a UTC time.
			var value = values[0] is DateTime dt && HoldsUtcTimes ( values[1] ) ? dt.ToLocalTime () : values[0];
			return System.Convert.ToString ( value, culture );
		}

		public object[] ConvertBack ( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
		{
			return null;
		}

		/// <summary>
		/// Whether a filter's property holds UTC times. The list shows local calendar fields (Date,
		/// Week, Month) in a date format; those are compared as they are typed.
		/// </summary>
		public static bool HoldsUtcTimes ( object filterProperty )
		{
			return !( filterProperty is IBindableFilterProperty property ) || property.PropertyInfo.GetCustomAttribute<ViewPropertyAttribute> ()?.Format == null;
		}
	}
}
