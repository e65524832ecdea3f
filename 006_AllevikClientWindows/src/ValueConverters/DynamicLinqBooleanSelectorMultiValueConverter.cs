using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Windows.Data;

namespace Allevik.Client.Windows.ValueConverters
{
	/// <summary>
	/// Converter that evaluates an array of bools and returns the element of the
	/// array that is passed in thru the 3rd or paramater argument. The 3rd element of this three element array
	/// is returned if the expression evaluates to False or if the conditions for running don't match
	/// What the converter expects from the supplied array parameter:
	///		* array.Length == 3
	///		* array[1] != null
	///		* array[2] != null
	/// What the conversion doesn't expect but might not like:
	///		* array[0] is one of well, true or not true ( false )
	///		* array[1] == array[2] 
	///	What is does expect:
	///		* a binding with multiple values of type Bool or Nullable<bool>
	///		* array[0] is a valid dynamic linq boolean expression
	///	What it'll do if expectations aren't met:
	///		* depends on what you segwayed into DynamicLinqBooleanSelectorMultiValueConverter after a valid 'Get'
	/// </summary>
	public class DynamicLinqBooleanSelectorMultiValueConverter : IMultiValueConverter
	{
		public object Convert (object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The parameter must be an array: element 0 is the expression, 1 is returned on true,
			// 2 on false.
			if (!( parameter is Array choices ))
			{
				// DoNothing keeps the target's current value instead of switching to either
				// choice.
				return Binding.DoNothing;
			}

			// All the values must be a bool or a Nullable<bool> in order to generate
			// the boolean array. This poker function must return false if any other
			// type encountered so we don't want to use Linq Cast<bool> 'cause it throws
			//

			if (!values.All (
				v => {
						return v is bool || v is Nullable<bool>;
					}))
			{
				// Unlike the boolean converter, a non-bool input leaves the target unchanged
				// rather than picking element 2.
				return Binding.DoNothing;
			}

			bool [] boolValues = values.Select (v => {

				if (v is bool b)
				{
					return b;
				}

				return ((Nullable<bool>)v).GetValueOrDefault ();

			}).ToArray ();

			bool result = System.Convert.ToBoolean (

							CompiledExpressions.GetOrAdd (

								System.Convert.ToString (choices.GetValue ( 0)),

								newExpression =>
								{
									var p_0 = Expression.Parameter ( typeof ( bool [] ), "v" );

									return (Func<bool [], bool>)DynamicExpressionParser.ParseLambda ( new[] { p_0 }, typeof(bool), newExpression).Compile ();

								}
							).Invoke ( boolValues )
						);

			// Element 2 is returned whenever the expression is false; an array shorter than three
			// elements throws here.
			return result ? choices.GetValue (1) : choices.GetValue (2);
		}

		public object [] ConvertBack (object value, Type [] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			return new object [] { System.Windows.DependencyProperty.UnsetValue };
		}

		/// <summary>
		/// Separate from the other converters' caches, so the same expression text is compiled once
		/// per converter class.
		/// </summary>
		static ConcurrentDictionary<string, Func<bool [], bool>> CompiledExpressions = new ConcurrentDictionary<string, Func<bool [], bool>> ();

	}
}
