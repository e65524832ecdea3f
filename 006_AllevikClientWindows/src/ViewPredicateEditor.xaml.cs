namespace Allevik.Client.Windows
{
	using System;
	using System.ComponentModel;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;

	using Allevik;
	using Allevik.Client;
	using Allevik.Client.Views;
	using Allevik.Client.Views.Entities;
	using Allevik.Client.Windows.ValueConverters;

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
		/// Adds a blank attribute value filter to the list a filter's parameter holds. The add
		/// element command does not serve here, as such a filter has no edit scratch to add.
		/// </summary>
		private async void AddAttributeValueFilter(Object sender, RoutedEventArgs e)
		{
			// The Add button's DataContext is the filter (an IEditableFilter of the view's entity
			// type) whose parameter list it sits under.
			dynamic filter = ((Button)sender).DataContext;
			var enumerated = (EditableFilterParameterType)filter.FilterParameterType == EditableFilterParameterType.ListOfEnumeratedAttributeValueFilter;
			var attributeValueFilter = await EditableAttributeValueFilter.CreateAsync(Client.Windows.App.ClientProxy, enumerated).ConfigureAwait(true);
			((System.Collections.IList)filter.FilterParameter).Add(attributeValueFilter);
		}

		/// <summary>
		/// Writes a value text box's text back to its filter's FilterParameter, converted to the
		/// type FilterParameterType names.
		/// </summary>
		private void SetFilterParameter(Object sender, RoutedEventArgs e)
		{
			var textBox = (TextBox)sender;
			// A filter or an attribute value filter: both have these members, but share no interface.
			dynamic filter = textBox.DataContext;
			if(TryParseParameterText(textBox, (EditableFilterParameterType)filter.FilterParameterType, out var value))
				filter.FilterParameter = value;
		}

		/// <summary>
		/// Writes a list element text box's text back to its filter's UIEditScratch, converted to
		/// the element type FilterParameterType names.
		/// </summary>
		private void SetUIEditScratch(Object sender, RoutedEventArgs e)
		{
			var textBox = (TextBox)sender;
			dynamic filter = textBox.DataContext;
			if(TryParseParameterText(textBox, (EditableFilterParameterType)filter.FilterParameterType, out var value))
				filter.UIEditScratch = value;
		}

		/// <summary>
		/// Converts the text box's text in the culture its one-way binding shows values in. Text
		/// that does not convert is replaced by the bound value again, and false is returned.
		/// </summary>
		private static Boolean TryParseParameterText(TextBox textBox, EditableFilterParameterType filterParameterType, out Object value)
		{
			// The parameter types are named after their System types, less ListOf for lists, except
			// that Int8 and UInt8 stand for SByte and Byte.
			var typeName = filterParameterType.ToString().Replace("ListOf", String.Empty).Replace("UInt8", "Byte").Replace("Int8", "SByte");
			try
			{
				value = TypeDescriptor.GetConverter(Type.GetType("System." + typeName)).ConvertFromString(null, textBox.Language.GetSpecificCulture(), textBox.Text);
				// A time is typed in local time, as the list shows it, and kept in UTC where the
				// filter's property holds UTC times. Only a filter's DateTime types get here.
				if(value is DateTime dateTime && LocalTimeValueConverter.HoldsUtcTimes((Object)((dynamic)textBox.DataContext).Property))
					value = dateTime.ToUniversalTime();
				return true;
			}
			catch(Exception exception) when (exception is FormatException || exception is ArgumentException)
			{
				BindingOperations.GetBindingExpressionBase(textBox, TextBox.TextProperty).UpdateTarget();
				value = null;
				return false;
			}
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
