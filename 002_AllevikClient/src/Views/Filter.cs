/*
 * Builds and compiles expression-tree predicates that test view entities against typed property
 * filters and free-text search. The static constructor resolves the reflection handles once
 * (Enumerable.Contains and Any, string comparison methods, Nullable members, dictionary indexers),
 * and the builders later splice them into trees. CompilePredicate joins the filter predicate and
 * the search predicate with AndAlso and compiles the result. The filter predicate comes from
 * GetFilterExpression applied per filter, which recurses into itself for attribute-value
 * dictionaries. GetAllowedFilterOperations and GetDefaultAllowedFilterOperations derive which
 * operations a property supports from its attribute or its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Allevik.Client.Localization;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
	public static class Filter
	{
		static Filter()
		{
			// nameof(ToString) yields the text ToString, so this resolves
			// Convert.ToString(object), which the search predicate uses to turn any boxed property
			// value into text.
			ConvertToString = typeof(System.Convert).GetRuntimeMethod(nameof(ToString), new []{ typeof(object) });

			// Picks the two-parameter generic Enumerable.Contains (sequence, value) overload;
			// Single throws during type initialization if the lookup finds zero or several
			// matches.
			var enumerableContainsGenericDefinition = typeof(Enumerable)
				.GetRuntimeMethods()
				.Single(m => m.IsStatic && m.IsGenericMethodDefinition && m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2);
			// Maps an element type to the closed Contains<T>; GetFilterExpression picks an entry
			// by assignability from the property type, not by exact key lookup.
			var enumerableContains = new Dictionary<TypeInfo, MethodInfo>();

			var valueType = typeof(System.ValueType).GetTypeInfo();
			// Only these element types get a closed Contains, and value types also get their
			// Nullable form. A property of any other type fails at the First call in the
			// IsElementIn branch.
			foreach (var enumerableContainsType in new[]
			{
				typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
				typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(Guid),
				typeof(string), typeof(TimeSpan)
			})
			{
				var enumerableContainsTypeInfo = enumerableContainsType.GetTypeInfo();
				enumerableContains.Add(enumerableContainsTypeInfo, enumerableContainsGenericDefinition.MakeGenericMethod(enumerableContainsType));
				if (valueType.IsAssignableFrom(enumerableContainsTypeInfo))
				{
					var nullableType = typeof(Nullable<>).MakeGenericType(enumerableContainsType);
					enumerableContains.Add(nullableType.GetTypeInfo(), enumerableContainsGenericDefinition.MakeGenericMethod(nullableType));
				}
			}
			EnumerableContains = enumerableContains;

			// Closed Any<string>(IEnumerable<string>, Func<string, bool>), used by the search
			// predicate to test every text attribute value.
			EnumerableOfStringAny = typeof(Enumerable)
				.GetRuntimeMethods()
				.Single(m => m.IsStatic && m.IsGenericMethodDefinition && m.Name == nameof(Enumerable.Any) && m.GetParameters().Length == 2)
				.MakeGenericMethod(typeof(string));

			var guidType = typeof(Guid);

			var enumeratedAttributeValuesType = typeof(IReadOnlyDictionary<Guid, Guid>);
			// The attribute branch of GetFilterExpression guards every indexer read with this
			// ContainsKey, so a missing attribute yields false instead of a KeyNotFoundException.
			EnumeratedAttributeValuesContainsKey = enumeratedAttributeValuesType.GetRuntimeMethod(nameof(IReadOnlyDictionary<Guid, Guid>.ContainsKey), new[] { guidType });
			// The indexer is found as the property with a single Guid index parameter, which is
			// how a C# indexer appears to reflection.
			EnumeratedAttributeValuesIndexer = enumeratedAttributeValuesType
				.GetRuntimeProperties()
				.First(p =>
				{
					var parameters = p.GetIndexParameters();
					return parameters.Length == 1 && parameters[0].ParameterType == guidType;
				});

			var nullableGenericDefinition = typeof(Nullable<>);
			// Both tables are keyed by the underlying type, so typeof(int) maps to int?.HasValue
			// and int?.Value; string is absent because it is not a value type.
			var nullableHasValue = new Dictionary<Type, PropertyInfo>();
			var nullableValue = new Dictionary<Type, PropertyInfo>();
			foreach (var type in new[]
			{
				typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
				typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(Guid),
				typeof(TimeSpan)
			})
			{
				var nullableType = nullableGenericDefinition.MakeGenericType(type);
				nullableHasValue.Add(type, nullableType.GetRuntimeProperty(nameof(Nullable<int>.HasValue)));
				nullableValue.Add(type, nullableType.GetRuntimeProperty(nameof(Nullable<int>.Value)));
			}
			NullableHasValue = nullableHasValue;
			NullableValue = nullableValue;

			var stringType = typeof(string);
			// Static string.Compare(string, string, StringComparison); the string ordering
			// operations test the sign of its result against zero.
			StringCompare = stringType
				.GetRuntimeMethods()
				.Single(m =>
				{
					if (m.IsStatic && m.Name == nameof(string.Compare))
					{
						var parameters = m.GetParameters();
						if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(StringComparison))
						{
							return true;
						}
					}
					return false;
				});
			// Overloads taking a StringComparison, so the IgnoreCase bit can switch each filter
			// between Ordinal and OrdinalIgnoreCase.
			StringEndsWith = stringType.GetRuntimeMethod(nameof(string.EndsWith), new[] { typeof(string), typeof(StringComparison) });
			StringEquals = stringType.GetRuntimeMethod(nameof(string.Equals), new[] { typeof(string), typeof(StringComparison) });
			StringIndexOf = stringType.GetRuntimeMethod(nameof(string.IndexOf), new[] { typeof(string), typeof(StringComparison) });
			StringStartsWith = stringType.GetRuntimeMethod(nameof(string.StartsWith), new[] { typeof(string), typeof(StringComparison) });

			var textAttributeValuesType = typeof(IReadOnlyDictionary<Guid, string>);
			TextAttributeValuesContainsKey = textAttributeValuesType.GetRuntimeMethod(nameof(IReadOnlyDictionary<Guid, string>.ContainsKey), new[] { guidType });
			TextAttributeValuesIndexer = textAttributeValuesType
				.GetRuntimeProperties()
				.First(p =>
				{
					var parameters = p.GetIndexParameters();
					return parameters.Length == 1 && parameters[0].ParameterType == guidType;
				});
			// Values is read only by free-text search, to scan all text attributes of an entity at
			// once.
			TextAttributeValuesValues = textAttributeValuesType.GetRuntimeProperty(nameof(IReadOnlyDictionary<Guid, string>.Values));
		}

		/// <summary>
		/// Returns a compiled delegate that combines the filter predicate AND the search predicate,
		/// dropping either part when it is absent. A null definition, no filters and blank search
		/// text all yield a delegate that accepts every entity. Example: filters [Age GreaterThan
		/// 30] with search "ann" give e =&gt; e.Age &gt; 30 &amp;&amp; (any searchable property
		/// contains "ann").
		/// </summary>
		internal static Func<TEntity, bool> CompilePredicate<TEntity>(PredicateDefinition<TEntity> predicateDefinition) where TEntity : IViewEntityBase
		{
			Expression predicate = null;
			// One parameter expression is shared by both parts, because every property access in
			// the tree must refer to the same lambda parameter.
			var entityExpression = Expression.Parameter(typeof(TEntity));
			if (predicateDefinition != null)
			{
				// Count() enumerates the filters once here, and CreatePredicate enumerates them
				// again.
				if (predicateDefinition.Filters != null && predicateDefinition.Filters.Count() > 0)
				{
					if (predicate == null) predicate = CreatePredicate(entityExpression, predicateDefinition.Filters);
					else predicate = Expression.AndAlso(predicate, CreatePredicate(entityExpression, predicateDefinition.Filters));
				}
				if (!string.IsNullOrWhiteSpace(predicateDefinition.SearchText))
				{
					if (predicate == null) predicate = CreatePredicate<TEntity>(entityExpression, predicateDefinition.SearchText);
					else predicate = Expression.AndAlso(predicate, CreatePredicate<TEntity>(entityExpression, predicateDefinition.SearchText));
				}
			}
			if (predicate == null) return Expression.Lambda<Func<TEntity, bool>>(Expression.Constant(true), entityExpression).Compile();
			else return Expression.Lambda<Func<TEntity, bool>>(predicate, entityExpression).Compile();
		}

		/// <summary>
		/// ANDs the expression of each filter in sequence order. A filter whose expression comes
		/// back null is passed over, and with no usable filter the result is the constant true.
		/// Example: [Age GreaterThan 30, Name StartsWith "A"] becomes e.Age &gt; 30 &amp;&amp;
		/// (e.Name ?? "").StartsWith("A", Ordinal).
		/// </summary>
		internal static Expression CreatePredicate<TEntity>(ParameterExpression entityExpression, IEnumerable<Filter<TEntity>> filters) where TEntity : IViewEntityBase
		{
			Expression predicate = null;
			// The parameter must be typed exactly as TEntity, because Expression.Property binds
			// each filter's PropertyInfo against it.
			if (entityExpression.Type != typeof(TEntity))
			{
				throw new ArgumentException(string.Format(Text.FilterCreatePredicateException, nameof(entityExpression), typeof(TEntity).Name));
			}

			foreach (var filter in filters)
			{
				// The property's declared type, passed as the last argument, decides whether
				// string methods, Nullable unwrapping or plain operators are used.
				var filterExpression = GetFilterExpression(
					Expression.Property(entityExpression, filter.Property),
					filter.FilterOperation,
					filter.FilterParameter,
					filter.Property.PropertyType);
				if (predicate == null) predicate = filterExpression;
				else if (filterExpression != null) predicate = Expression.AndAlso(predicate, filterExpression);
			}

			if (predicate == null) predicate = Expression.Constant(true);
			return predicate;
		}

		/// <summary>
		/// Builds the test for one value. Operation bits are checked in a fixed order, and only the
		/// first matching comparison bit is used; Not, applied last, negates whatever was built.
		/// With an empty attribute-filter list and no Not bit the result is null, which
		/// CreatePredicate skips.
		/// </summary>
		private static Expression GetFilterExpression(Expression valueExpression, FilterOperation filterOperation, object filterParameter, Type filterParameterType)
		{
			Expression filterExpression = null;
			// Each nested filter becomes value != null && value.ContainsKey(id) &&
			// inner(value[id]), where the inner test compares Guids; the nested filters are ANDed
			// together.
			if ((filterOperation & FilterOperation.ApplyEnumeratedAttributeValueFilters) > 0)
			{
				foreach (AttributeValueFilter attributeValueFilter in (IEnumerable<AttributeValueFilter>)filterParameter)
				{
					var attributeId = Expression.Constant(attributeValueFilter.AttributeId);
					// Not is stripped from the inner operation and applied around the whole nested
					// conjunction, so a negated filter also accepts an entity whose dictionary is
					// null or lacks the attribute. Applied inside, the null and missing-key cases
					// would still short-circuit to false and be rejected.
					Expression nestedFilterExpression = Expression.AndAlso(
						Expression.ReferenceNotEqual(valueExpression, Expression.Constant(null)),
						Expression.AndAlso(
							Expression.Call(valueExpression, EnumeratedAttributeValuesContainsKey, attributeId),
							GetFilterExpression(Expression.Property(valueExpression, EnumeratedAttributeValuesIndexer, attributeId), attributeValueFilter.FilterOperation & ~FilterOperation.Not, attributeValueFilter.FilterParameter, typeof(Guid))));
					if ((attributeValueFilter.FilterOperation & FilterOperation.Not) > 0) nestedFilterExpression = Expression.Not(nestedFilterExpression);
					if (filterExpression == null) filterExpression = nestedFilterExpression;
					else filterExpression = Expression.AndAlso(filterExpression, nestedFilterExpression);
				}
			}
			else if ((filterOperation & FilterOperation.ApplyTextAttributeValueFilters) > 0)
			{
				// Same shape as the enumerated branch, but the inner test treats the attribute
				// value as a string, so it is null-coalesced and compared with the string methods.
				foreach (AttributeValueFilter attributeValueFilter in (IEnumerable<AttributeValueFilter>)filterParameter)
				{
					var attributeId = Expression.Constant(attributeValueFilter.AttributeId);
					Expression nestedFilterExpression = Expression.AndAlso(
						Expression.ReferenceNotEqual(valueExpression, Expression.Constant(null)),
						Expression.AndAlso(
							Expression.Call(valueExpression, TextAttributeValuesContainsKey, attributeId),
							GetFilterExpression(Expression.Property(valueExpression, TextAttributeValuesIndexer, attributeId), attributeValueFilter.FilterOperation & ~FilterOperation.Not, attributeValueFilter.FilterParameter, typeof(string))));
					if ((attributeValueFilter.FilterOperation & FilterOperation.Not) > 0) nestedFilterExpression = Expression.Not(nestedFilterExpression);
					if (filterExpression == null) filterExpression = nestedFilterExpression;
					else filterExpression = Expression.AndAlso(filterExpression, nestedFilterExpression);
				}
			}
			else
			{
				// The constant takes the runtime type of filterParameter, so for the tree to build
				// it must match the compared type, or be a sequence of it for IsElementIn.
				var rightSideExpression = Expression.Constant(filterParameter);
				var filterParameterValueExpression = default(Expression);
				// For nullable properties the comparisons run on .Value. The original expression
				// is kept for the HasValue guard added below and for IsElementIn, and the lookup
				// key is the underlying type, e.g. int for int?.
				if ((filterOperation & FilterOperation.CheckNullable) > 0)
				{
					filterParameterValueExpression = valueExpression;
					valueExpression = Expression.Property(
						valueExpression,
						NullableValue[filterParameterType.GetGenericTypeDefinition() == typeof(Nullable<>) ? filterParameterType.GenericTypeArguments[0] : filterParameterType]);
				}
				if (filterParameterType == typeof(string))
				{
					// Null strings compare as empty. With Name null, StartsWith "A" tests
					// "".StartsWith("A") and gives false instead of throwing, while IsContainedIn
					// gives true, since any string's IndexOf("") is 0.
					valueExpression = Expression.Coalesce(valueExpression, Expression.Constant(string.Empty, typeof(string)));
				}
				// IgnoreCase selects OrdinalIgnoreCase for every string operation below;
				// non-string comparisons never read it.
				var options = (filterOperation & FilterOperation.IgnoreCase) > 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
				var optionsExpression = Expression.Constant(options);
				if ((filterOperation & FilterOperation.EqualTo) > 0)
				{
					if (filterParameterType == typeof(string)) filterExpression = Expression.Call(valueExpression, StringEquals, rightSideExpression, optionsExpression);
					else filterExpression = Expression.Equal(valueExpression, rightSideExpression);
				}
				else if ((filterOperation & FilterOperation.LessThan) > 0)
				{
					// Strings have no < operator, so ordering goes through the sign of Compare:
					// Compare("apple", "banana", Ordinal) is negative, so "apple" LessThan
					// "banana" is true.
					if (filterParameterType == typeof(string)) filterExpression = Expression.LessThan(Expression.Call(StringCompare, valueExpression, rightSideExpression, optionsExpression), Expression.Constant(0));
					else filterExpression = Expression.LessThan(valueExpression, rightSideExpression);
				}
				else if ((filterOperation & FilterOperation.GreaterThan) > 0)
				{
					if (filterParameterType == typeof(string)) filterExpression = Expression.GreaterThan(Expression.Call(StringCompare, valueExpression, rightSideExpression, optionsExpression), Expression.Constant(0));
					else filterExpression = Expression.GreaterThan(valueExpression, rightSideExpression);
				}
				else if ((filterOperation & FilterOperation.LessThanOrEqualTo) > 0)
				{
					if (filterParameterType == typeof(string)) filterExpression = Expression.LessThanOrEqual(Expression.Call(StringCompare, valueExpression, rightSideExpression, optionsExpression), Expression.Constant(0));
					else filterExpression = Expression.LessThanOrEqual(valueExpression, rightSideExpression);
				}
				else if ((filterOperation & FilterOperation.GreaterThanOrEqualTo) > 0)
				{
					if (filterParameterType == typeof(string)) filterExpression = Expression.GreaterThanOrEqual(Expression.Call(StringCompare, valueExpression, rightSideExpression, optionsExpression), Expression.Constant(0));
					else filterExpression = Expression.GreaterThanOrEqual(valueExpression, rightSideExpression);
				}
				else if ((filterOperation & FilterOperation.StartsWith) > 0)
				{
					// StartsWith, EndsWith, Contains and IsContainedIn call string methods
					// directly, so they need a string value and a string parameter.
					filterExpression = Expression.Call(valueExpression, StringStartsWith, rightSideExpression, optionsExpression);
				}
				else if ((filterOperation & FilterOperation.EndsWith) > 0)
				{
					filterExpression = Expression.Call(valueExpression, StringEndsWith, rightSideExpression, optionsExpression);
				}
				else if ((filterOperation & FilterOperation.Contains) > 0)
				{
					filterExpression = Expression.GreaterThanOrEqual(Expression.Call(valueExpression, StringIndexOf, rightSideExpression, optionsExpression), Expression.Constant(0));
				}
				else if ((filterOperation & FilterOperation.IsContainedIn) > 0)
				{
					// Reversed Contains: the parameter text must contain the property value, e.g.
					// parameter "red,green" with value "green" gives IndexOf 4, which passes.
					filterExpression = Expression.GreaterThanOrEqual(Expression.Call(rightSideExpression, StringIndexOf, valueExpression, optionsExpression), Expression.Constant(0));
				}
				else if ((filterOperation & FilterOperation.IsElementIn) > 0)
				{
					if (filterParameterType == typeof(string))
					{
						// The lambda closes over options as chosen at build time and is invoked
						// with the parameter list and the coalesced value, comparing each element
						// with string.Equals.
						filterExpression = Expression.Invoke(
							(Expression<Func<IEnumerable<string>, string, bool>>)((list, match) => list.Any(element => element.Equals(match, options))),
							rightSideExpression,
							valueExpression);
					}
					else
					{
						// Contains<T> comes from the first table entry whose key accepts the
						// property type. For a nullable property the original Nullable expression
						// is passed, so the parameter must be a sequence of the Nullable type.
						filterExpression = Expression.Call(
							EnumerableContains
								.First(kv => kv.Key.IsAssignableFrom(filterParameterType.GetTypeInfo()))
								.Value,
							rightSideExpression,
							filterParameterValueExpression ?? valueExpression);
					}
				}
				// HasValue guards the comparison through AndAlso's short-circuit, so .Value is
				// never read on null, and a null nullable value fails every non-negated filter.
				if ((filterOperation & FilterOperation.CheckNullable) > 0)
				{
					filterExpression = Expression.AndAlso(
						Expression.Property(
							filterParameterValueExpression,
							NullableHasValue[filterParameterType.GetGenericTypeDefinition() == typeof(Nullable<>) ? filterParameterType.GenericTypeArguments[0] : filterParameterType]),
						filterExpression);
				}
			}
			// Not wraps everything above, including the HasValue guard, so a negated filter
			// accepts null nullable values.
			if ((filterOperation & FilterOperation.Not) > 0) filterExpression = Expression.Not(filterExpression);
			return filterExpression;
		}

		/// <summary>
		/// Example: if EqualTo and LessThan were both marked explicit and both set in operations,
		/// the count would be 2.
		/// </summary>
		internal static int CountExplicitOperationTypes(FilterOperation operations)
		{
			return GetExplicitFilterOperations(operations).Count;
		}

		/// <summary>
		/// Enum members are the enum's static fields, and IsStatic drops the instance value field.
		/// Each member marked with ExplicitFilterOperationAttribute is kept if it shares at least
		/// one bit with operations, so a composite member counts on partial overlap.
		/// </summary>
		internal static List<FilterOperation> GetExplicitFilterOperations(FilterOperation operations)
		{
			List<FilterOperation> operationTypes = new List<FilterOperation>();
			var filterOperationType = typeof(FilterOperation);
			foreach (var field in
				filterOperationType
					.GetRuntimeFields()
					.Where(f => f.IsStatic && f.FieldType == filterOperationType && f.GetCustomAttribute<ExplicitFilterOperationAttribute>() != null))
			{
				var value = (FilterOperation)field.GetValue(null);
				if ((operations & value) > 0) operationTypes.Add(value);
			}
			return operationTypes;
		}

		/// <summary>
		/// ORs one test per searchable property that has a ViewPropertyAttribute, so an entity
		/// matches if any such property contains the text case-insensitively; with no such property
		/// the result is true. Nullable properties, bool and Guid are never searched, because for
		/// example int is not assignable from int?.
		/// </summary>
		public static Expression CreatePredicate<TEntity>(ParameterExpression entityExpression, string searchText) where TEntity : IViewEntityBase
		{
			if (searchText == null) throw new ArgumentNullException(nameof(searchText));
			// Lowercasing does not change the OrdinalIgnoreCase comparisons below; the text
			// becomes a constant in the tree and is also captured by the dictionary lambda.
			searchText = searchText.ToLowerInvariant();

			Expression predicate = null;
			var searchableTypes = new[]
			{
				typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong),
				typeof(float), typeof(double), typeof(decimal), typeof(string), typeof(DateTime), typeof(TimeSpan), typeof(IReadOnlyDictionary<Guid, string>)
			}.Select(st => st.GetTypeInfo()).ToArray();
			foreach (var property in typeof(TEntity).GetDeepRuntimeProperties().Select(p => new { Property = p, FilterPropertyAttribute = p.GetCustomAttribute<ViewPropertyAttribute>() }).Where(p => p.FilterPropertyAttribute != null && searchableTypes.Any(st => st.IsAssignableFrom(p.Property.PropertyType.GetTypeInfo()))))
			{
				var propertyExpression = Expression.Property(entityExpression, property.Property);
				Expression testExpression = null;
				if (typeof(IReadOnlyDictionary<Guid, string>).GetTypeInfo().IsAssignableFrom(property.Property.PropertyType.GetTypeInfo()))
				{
					// Any non-null text attribute value that contains the text matches; a null
					// dictionary makes Values throw, which the catch turns into false.
					testExpression =
						Expression.TryCatch(
							Expression.Call(EnumerableOfStringAny, (Expression)Expression.Property(propertyExpression, TextAttributeValuesValues), (Expression<Func<string, bool>>)(str => (str != null) && (str.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0))),
							Expression.Catch(typeof(Exception), Expression.Constant(false)));
				}
				else
				{
					// Convert.ToString formats the boxed value with the current culture, so dates
					// and numbers match only as they are displayed in that culture. A null value
					// becomes an empty string, which contains no non-empty text, and a getter or
					// conversion that throws yields false instead of aborting the search.
					testExpression =
						Expression.TryCatch(
							Expression.GreaterThanOrEqual(Expression.Call(Expression.Call(ConvertToString, Expression.Convert(propertyExpression, typeof(object))), StringIndexOf, Expression.Constant(searchText), Expression.Constant(StringComparison.OrdinalIgnoreCase)), Expression.Constant(0)),
							Expression.Catch(typeof(Exception), Expression.Constant(false)));
				}
				if (predicate == null) predicate = testExpression;
				else predicate = Expression.OrElse(predicate, testExpression);
			}
			if (predicate == null) predicate = Expression.Constant(true);
			return predicate;
		}

		/// <summary>
		/// Example: int? unwraps to int and gives CheckNullable | NumberOperations, while a type
		/// not listed below, such as an enum, throws NotSupportedException.
		/// </summary>
		public static FilterOperation GetDefaultAllowedFilterOperations(PropertyInfo property)
		{
			var typeFilterOperations = FilterOperation.None;
			var type = property.PropertyType;
			var typeInfo = type.GetTypeInfo();

			if (typeInfo.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				type = type.GenericTypeArguments[0];
				typeFilterOperations |= FilterOperation.CheckNullable;
			}

			if (type == typeof(bool))
			{
				typeFilterOperations |= FilterOperation.EqualTo;
			}
			else if (type == typeof(DateTime))
			{
				typeFilterOperations |= FilterOperation.DateTimeOperations;
			}
			else if (type == typeof(IReadOnlyDictionary<Guid, Guid>))
			{
				typeFilterOperations |= FilterOperation.ApplyEnumeratedAttributeValueFilters;
			}
			else if (type == typeof(IReadOnlyDictionary<Guid, string>))
			{
				typeFilterOperations |= FilterOperation.ApplyTextAttributeValueFilters;
			}
			else if (type == typeof(Guid))
			{
				typeFilterOperations |= FilterOperation.GuidOperations;
			}
			else if (new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) }.Contains(type))
			{
				typeFilterOperations |= FilterOperation.NumberOperations;
			}
			else if (type == typeof(string))
			{
				typeFilterOperations |= FilterOperation.StringOperations;
			}
			else if (type == typeof(TimeSpan))
			{
				typeFilterOperations |= FilterOperation.TimeSpanOperations;
			}
			else
			{
				throw new NotSupportedException(string.Format(Text.FilterGetDefaultAllowedFilterOperationsException, property.PropertyType.Name));
			}

			return typeFilterOperations;
		}

		/// <summary>
		/// The property must carry ViewPropertyAttribute. An explicit set of operations on it wins,
		/// and None falls back to the type-derived defaults.
		/// </summary>
		public static FilterOperation GetAllowedFilterOperations(PropertyInfo property)
		{
			var allowedFilterOperations = property.GetCustomAttribute<ViewPropertyAttribute>().AllowedFilterOperations;
			if (allowedFilterOperations == FilterOperation.None) return GetDefaultAllowedFilterOperations(property);
			else return allowedFilterOperations;
		}

		/// <summary>
		/// Reflection handles resolved once in the static constructor and reused for every tree
		/// that is built.
		/// </summary>
		private static readonly MethodInfo ConvertToString;
		private static readonly Dictionary<TypeInfo, MethodInfo> EnumerableContains;
		private static readonly MethodInfo EnumerableOfStringAny;
		private static readonly MethodInfo EnumeratedAttributeValuesContainsKey;
		private static readonly PropertyInfo EnumeratedAttributeValuesIndexer;
		private static readonly IReadOnlyDictionary<Type, PropertyInfo> NullableHasValue;
		private static readonly IReadOnlyDictionary<Type, PropertyInfo> NullableValue;
		private static readonly MethodInfo StringCompare;
		private static readonly MethodInfo StringEndsWith;
		private static readonly MethodInfo StringEquals;
		private static readonly MethodInfo StringIndexOf;
		private static readonly MethodInfo StringStartsWith;
		private static readonly MethodInfo TextAttributeValuesContainsKey;
		private static readonly PropertyInfo TextAttributeValuesIndexer;
		private static readonly PropertyInfo TextAttributeValuesValues;
	}
}
