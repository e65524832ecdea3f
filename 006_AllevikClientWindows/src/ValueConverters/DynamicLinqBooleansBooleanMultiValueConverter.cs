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
	/// Converts a list of 1 or more booleans to 1 boolean according to a supplied
	/// expression.
	/// For example, 2 booleans: A and B
	///		<Example> ( v => v[0] == false && v[1] == false ) </Example>
	///		<Example> ( v => (v[0] != true) && (v[1] != true) </Example>
	///	
	/// </summary>
	public class DynamicLinqBooleansBooleanMultiValueConverter : IMultiValueConverter
	{
		/// <summary>
		/// The parameter text is the cache key; equal strings share one compiled delegate for the
		/// whole process, so the first conversion of each distinct expression pays the parse and
		/// compile cost.
		/// </summary>
		public object Convert (object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// All the values must be a bool or a Nullable<bool> in order to generate
			// the boolean array. This poker function must return false if any other
			// type encountered so we don't want to use Linq Cast<bool> 'cause it throws

			if (!values.All (
				v => {
						return v is bool || v is Nullable<bool>;
					} ))
			{
				// Any value that is not a bool, including null or DependencyProperty.UnsetValue
				// while a binding is still resolving, yields false without evaluating the
				// expression.
				return false;
			}

			bool [] boolValues = values.Select ( v => {

													if (v is bool b)
													{
														return b;
													}

													// A boxed Nullable<bool> with a value boxes as a
													// plain bool, so this branch is reached only in
													// theory and maps null to false.
													return ((Nullable<bool>)v).GetValueOrDefault ();

												}).ToArray ();

			return System.Convert.ToBoolean (

						CompiledExpressions.GetOrAdd (

							System.Convert.ToString (parameter),

							newExpression =>
							{
								// The parameter must be named "v" so the layout expression can
								// index it as v[0], v[1] and so on.
								var p_0 = System.Linq.Expressions.Expression.Parameter ( typeof ( bool [] ), "v");

								return (Func<bool [], bool>)DynamicExpressionParser.ParseLambda ( new[] { p_0 },typeof ( bool ),newExpression ).Compile ();

							}
						).Invoke(boolValues)
					);
		}

		/// <summary>
		/// One-way only; the combined value cannot be split back into its source booleans.
		/// </summary>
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
