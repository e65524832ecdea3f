using System;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	public class YesNoValueConverter : IValueConverter
	{
		public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// Anything that is not a bool, including null, shows as nothing.
			return value is bool b ? ( b ? "Yes" : "No" ) : null;
		}

		public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// DoNothing leaves the source unchanged, so this converter only works one way.
			return Binding.DoNothing;
		}
	}
}
