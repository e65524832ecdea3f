using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	/// <summary>
	/// This version of boolean selector supports the most common use of boolean selectors:
	/// resolving a Multi-Value binding value into a Visibility.
	/// What the converter expects from the supplied array parameter:
	///		* a binding with multiple values of type Bool or Nullable<bool>
	///     * a dynamic linq expression that can be executed against a boolean array
	///     
	///	What the converter does if expectations aren't met:
	///		* returns Visibility.Collapsed
	/// </summary>
	public class DynamicLinqBooleansVisibilityMultiValueConverter : IMultiValueConverter
	{
		
		/// <summary>
		/// Hidden elements use Collapsed, so they also give up their layout space.
		/// </summary>
		public object Convert (object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// All the values must be a bool or a Nullable<bool> in order to generate
			// the boolean array. This poker function must return false if any other
			// type encountered so we don't want to use Linq Cast<bool> 'cause it throws
			//

			if (!values.All (
				v => {
						return v is bool || v is Nullable<bool>;
					} ))
			{
				// Collapsed is the fallback for non-bool inputs, so an element stays hidden until
				// every bound value is a boolean.
				return Visibility.Collapsed;
			}

			bool [] boolValues = values.Select ( v => {

													if (v is bool b)
													{
														return b;
													}

													return ((Nullable<bool>)v).GetValueOrDefault ();

												}).ToArray ();

			return System.Convert.ToBoolean (

						CompiledExpressions.GetOrAdd (

							System.Convert.ToString (parameter),

							newExpression =>
							{
								var p_0 = System.Linq.Expressions.Expression.Parameter ( typeof ( bool [] ), "v");

								// Compiled once per distinct parameter string and then reused by
								// every binding in the process.
								return (Func<bool [], bool>)DynamicExpressionParser.ParseLambda ( new[] { p_0 },typeof ( bool ),newExpression ).Compile ();

							}
						).Invoke (boolValues)
					) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object [] ConvertBack (object value, Type [] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			return new object [] { DependencyProperty.UnsetValue };
		}

		/// <summary>
		/// Mainly so we can separate the compiler hit needed to run Dynamic Linq
		/// from the rest of the application's code during start up
		/// </summary>
		static ConcurrentDictionary<string, Func<bool [], bool>> CompiledExpressions = new ConcurrentDictionary<string, Func<bool [], bool>> ();
	}
}
