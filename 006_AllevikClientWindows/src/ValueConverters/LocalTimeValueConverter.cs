using System;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	/// <summary>
	/// Shows the UTC times the views hold in local time.
	/// </summary>
	public class LocalTimeValueConverter : IValueConverter
	{
		public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return value is DateTime dt ? dt.ToLocalTime () : value;
		}

		public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return Binding.DoNothing;
		}
	}
}
