namespace Allevik.Client.Windows
{
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;

	using Allevik;
	using Allevik.Client;
	using Allevik.Client.Views;
	using Allevik.Client.Views.Entities;

	using Extensions = Allevik.Client.Extensions;

	public partial class ViewPredicateEditor : UserControl
	{
		public static readonly DependencyProperty EditablePredicateDefinitionProperty =
			DependencyProperty.Register("EditablePredicateDefinition", typeof (Object), typeof (ViewPredicateEditor), new PropertyMetadata(null));

		public static readonly DependencyProperty ViewEntityTypeProperty =
			DependencyProperty.Register("ViewEntityType", typeof (Type), typeof (ViewPredicateEditor), new PropertyMetadata(null));

		public ViewPredicateEditor()
		{
			InitializeComponent();
		}

		public Object EditablePredicateDefinition
		{
			get { return this.GetValue(EditablePredicateDefinitionProperty); }
			set { this.SetValue(EditablePredicateDefinitionProperty, value); }
		}

		public Type ViewEntityType
		{
			get { return (Type)this.GetValue(ViewEntityTypeProperty); }
			set { this.SetValue(ViewEntityTypeProperty, value); }
		}

		/// <summary>
		/// Adds a blank filter matching the view's entity type. The view's type must be one of the
		/// six supported ones, or this throws.
		/// </summary>
		private async void AddFilter(Object sender, RoutedEventArgs e)
		{
			// Each branch awaits filter creation on the UI thread, so the Filters list is changed
			// on the thread that owns its binding.
			if(this.ViewEntityType == typeof(IViewAttribute))
				this.Filters.Add(await EditableFilter<IViewAttribute>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else if(this.ViewEntityType == typeof(IViewEnumerationValue))
				this.Filters.Add(await EditableFilter<IViewEnumerationValue>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else if(this.ViewEntityType == typeof(IViewInterest))
				this.Filters.Add(await EditableFilter<IViewInterest>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else if(this.ViewEntityType == typeof(IViewItem))
				this.Filters.Add(await EditableFilter<IViewItem>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else if(this.ViewEntityType == typeof(IViewPeriod))
				this.Filters.Add(await EditableFilter<IViewPeriod>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else if(this.ViewEntityType == typeof(IViewPerson))
				this.Filters.Add(await EditableFilter<IViewPerson>.CreateAsync(Client.Windows.App.ClientProxy).ConfigureAwait(true));
			else
				throw new NotSupportedException("Cannot add a filter for a view of " + this.ViewEntityType.FullName);

			// Brings the newly added filter into view inside the scrolling list.
			this.filtersItemsControl.ScrollIntoView();
		}

		private void DeleteFilter(Object sender, RoutedEventArgs e)
		{
			// The Delete button's DataContext is the filter row it sits in, so this removes
			// exactly that filter.
			this.Filters.Remove(((Button)sender).DataContext);
		}

		/// <summary>
		/// Casts the definition to the interface for the current entity type and exposes its filter
		/// list without generics. The cast throws if EditablePredicateDefinition does not match
		/// ViewEntityType.
		/// </summary>
		private System.Collections.IList Filters
		{
			get
			{
				if(this.ViewEntityType == typeof(IViewAttribute))
					return ((IEditablePredicateDefinition<IViewAttribute>)this.EditablePredicateDefinition).Filters;
				if(this.ViewEntityType == typeof(IViewEnumerationValue))
					return ((IEditablePredicateDefinition<IViewEnumerationValue>)this.EditablePredicateDefinition).Filters;
				if(this.ViewEntityType == typeof(IViewInterest))
					return ((IEditablePredicateDefinition<IViewInterest>)this.EditablePredicateDefinition).Filters;
				if(this.ViewEntityType == typeof(IViewItem))
					return ((IEditablePredicateDefinition<IViewItem>)this.EditablePredicateDefinition).Filters;
				if(this.ViewEntityType == typeof(IViewPeriod))
					return ((IEditablePredicateDefinition<IViewPeriod>)this.EditablePredicateDefinition).Filters;
				if(this.ViewEntityType == typeof(IViewPerson))
					return ((IEditablePredicateDefinition<IViewPerson>)this.EditablePredicateDefinition).Filters;

				throw new NotSupportedException("Cannot get a filter list for a view of " + this.ViewEntityType.FullName);
			}
		}
	}
}
