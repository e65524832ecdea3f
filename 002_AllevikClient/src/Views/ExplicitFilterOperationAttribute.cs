/*
 * Marks FilterOperation members that Filter's reflection counts as explicit filter operations.
 */
using System;

namespace Allevik.Client.Views
{
	[AttributeUsage(AttributeTargets.Field)]
	public class ExplicitFilterOperationAttribute : Attribute
	{
		public ExplicitFilterOperationAttribute()
		{
		}
	}
}
