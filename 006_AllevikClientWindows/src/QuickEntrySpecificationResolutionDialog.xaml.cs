/*
 * Shows a modal dialog that edits a quick-entry specification resolution and commits it when the
 * user confirms. The resolution travels in an object-typed dependency property so the dialog's
 * bindings can edit it. After OK sets DialogResult to true, the value is matched against the
 * generic resolution interface for each of six view entity kinds, and CommitAsync for the matching
 * kind is awaited. Null or any other value reaches the default branch, which throws
 * NotSupportedException.
 */
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class QuickEntrySpecificationResolutionDialog : Window
	{
		/// <summary>
		/// It is typed as object because the six generic interfaces share no common closed type
		/// here.
		/// </summary>
		public static readonly DependencyProperty EditableQuickEntrySpecificationResolutionProperty = DependencyProperty.Register("EditableQuickEntrySpecificationResolution", typeof(object), typeof(QuickEntrySpecificationResolutionDialog), new PropertyMetadata(null));

		public QuickEntrySpecificationResolutionDialog()
		{
			InitializeComponent();
		}

		public object EditableQuickEntrySpecificationResolution
		{
			get { return GetValue(EditableQuickEntrySpecificationResolutionProperty); }
			set { SetValue(EditableQuickEntrySpecificationResolutionProperty, value); }
		}

		private void OK(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		/// <summary>
		/// Because this is async void, callers cannot await the commit. Control returns to them
		/// once the dialog has closed and the first CommitAsync is awaited.
		/// </summary>
		public static async void PresentSelectAttribute(Window owner, object editableQuickEntrySpecificationResolution)
		{
			var dialog = new QuickEntrySpecificationResolutionDialog()
			{
				Owner = owner,
				Title = "Select Property",
				EditableQuickEntrySpecificationResolution = editableQuickEntrySpecificationResolution,
			};

			if (dialog.ShowDialog() ?? false)
			{
				// The cases are tested in order, so an object implementing several of these
				// interfaces commits through the first one listed.
				switch (dialog.EditableQuickEntrySpecificationResolution)
				{
					case IEditableQuickEntrySpecificationResolution<IViewAttribute> attribute:
						await attribute.CommitAsync();
						break;
					case IEditableQuickEntrySpecificationResolution<IViewEnumerationValue> enumerationValue:
						await enumerationValue.CommitAsync();
						break;
					case IEditableQuickEntrySpecificationResolution<IViewInterest> interest:
						await interest.CommitAsync();
						break;
					case IEditableQuickEntrySpecificationResolution<IViewItem> item:
						await item.CommitAsync();
						break;
					case IEditableQuickEntrySpecificationResolution<IViewPeriod> period:
						await period.CommitAsync();
						break;
					case IEditableQuickEntrySpecificationResolution<IViewPerson> person:
						await person.CommitAsync();
						break;
					default:
						throw new NotSupportedException();
				}
			}
		}
	}
}
