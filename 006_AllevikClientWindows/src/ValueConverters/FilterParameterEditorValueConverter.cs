using System;
using System.Windows.Data;

using Allevik.Client.Views;

namespace Allevik.Client.Windows.ValueConverters
{
	/// <summary>
	/// Names the editor a filter parameter type needs: Id, Boolean or Text for a single value,
	/// the same with List appended for a list, FilterList for attribute value filters, and null
	/// for None.
	/// </summary>
	public class FilterParameterEditorValueConverter : IValueConverter
	{
		public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			if ( !( value is EditableFilterParameterType filterParameterType ) || filterParameterType == EditableFilterParameterType.None )
			{
				return null;
			}

			// The names follow the pattern EditableFilter builds them by: ListOf for lists, Guid for ids.
			string name = filterParameterType.ToString ();

			if ( name.EndsWith ( "AttributeValueFilter" ) )
			{
				return "FilterList";
			}

			string editor = name.EndsWith ( "Guid" ) ? "Id" : name.EndsWith ( "Boolean" ) ? "Boolean" : "Text";

			return name.StartsWith ( "ListOf" ) ? editor + "List" : editor;
		}

		public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return Binding.DoNothing;
		}
	}
}
