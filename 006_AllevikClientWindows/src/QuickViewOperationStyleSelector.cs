/*
 * Chooses a container style for a quick view operation by comparing its ViewEntityType with six
 * view entity interface types. Each match returns the style configured for that kind, typically
 * from XAML. The comparison is exact type equality, so a type that derives from or implements one
 * of these interfaces does not match.
 */
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
	public class QuickViewOperationStyleSelector : StyleSelector
	{
		public Style AttributeStyle { get; set; }

		public Style EnumerationValueStyle { get; set; }

		public Style InterestStyle { get; set; }

		public Style ItemStyle { get; set; }

		public Style PeriodStyle { get; set; }

		public Style PersonStyle { get; set; }

		public override Style SelectStyle(object item, DependencyObject container)
		{
			var quickViewOperation = item as IQuickViewOperation;
			// The item is read through IQuickViewOperation, and ViewEntityType is compared with
			// ==, not with IsAssignableFrom.
			if (quickViewOperation.ViewEntityType == typeof(IViewAttribute))
			{
				return AttributeStyle;
			}
			else if (quickViewOperation.ViewEntityType == typeof(IViewEnumerationValue))
			{
				return EnumerationValueStyle;
			}
			else if (quickViewOperation.ViewEntityType == typeof(IViewInterest))
			{
				return InterestStyle;
			}
			else if (quickViewOperation.ViewEntityType == typeof(IViewItem))
			{
				return ItemStyle;
			}
			else if (quickViewOperation.ViewEntityType == typeof(IViewPeriod))
			{
				return PeriodStyle;
			}
			else if (quickViewOperation.ViewEntityType == typeof(IViewPerson))
			{
				return PersonStyle;
			}

			// An unmatched entity type gets the base StyleSelector result, and a style property
			// left unset returns null.
			return base.SelectStyle(item, container);
		}
	}
}
