using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Allevik
{
	public static partial class Extensions
	{
		/// <summary>
		/// The runtime properties of the type together with those of its base types and, for an
		/// interface, of the interfaces it extends (which GetRuntimeProperties leaves out).
		/// </summary>
		public static IEnumerable<PropertyInfo> GetDeepRuntimeProperties(this Type type)
		{
			return type.GetRuntimeProperties()
				.Concat(type.GetTypeInfo().ImplementedInterfaces.SelectMany(i => i.GetRuntimeProperties()))
				.GroupBy(p => p.Name)
				.Select(g => g.First());
		}

		public static PropertyInfo GetDeepRuntimeProperty(this Type type, string name)
		{
			return type.GetDeepRuntimeProperties().FirstOrDefault(p => p.Name == name);
		}

		/// <summary>
		/// The index of the first element that matches, or -1.
		/// </summary>
		public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			var index = 0;
			foreach (var element in source)
			{
				if (predicate(element))
				{
					return index;
				}
				index++;
			}
			return -1;
		}
	}
}
