/*
 * A modal message box whose buttons and warning controls depend on the icon. Present builds and
 * shows the dialog, then maps how it closed to a MessageBoxResult. Each button handler records its
 * answer in Result and sets DialogResult, which closes the window. A warning can be marked with
 * the do-not-warn box. That stores its title and text in App.Configuration.SkipWarnings, and later
 * calls with the same pair answer OK without showing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class MessageDialog : Window
	{
		public static readonly DependencyProperty MessageBoxIconProperty = DependencyProperty.Register(
			"MessageBoxIcon",
			typeof(MessageBoxImage),
			typeof(MessageDialog),
			new PropertyMetadata(MessageBoxImage.None));

		public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register(
			nameof(MessageText),
			typeof(string),
			typeof(MessageDialog));

		public static readonly MessageBoxResult[] AffirmativeResults = { MessageBoxResult.OK, MessageBoxResult.Yes };

		/// <summary>
		/// Set by the button handlers just before DialogResult closes the window. Present reads it
		/// only when ShowDialog returns true.
		/// </summary>
		private MessageBoxResult Result;

		public MessageDialog()
		{
			InitializeComponent();
		}

		public MessageBoxImage MessageBoxImage
		{
			get => (MessageBoxImage)GetValue(MessageBoxIconProperty);
			set => SetValue(MessageBoxIconProperty, value);
		}

		public string MessageText
		{
			get => (string)GetValue(MessageTextProperty);
			set => SetValue(MessageTextProperty, value);
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.OK;
			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.Cancel;
			DialogResult = true;
		}

		private void Yes_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.Yes;
			DialogResult = true;
		}

		private void No_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.No;
			DialogResult = true;
		}

		public static MessageBoxResult Present(
			string text,
			string title = null,
			MessageBoxImage icon = MessageBoxImage.None,
			MessageBoxResult closed = default,
			bool disableSuppression = false,
			bool allowCancel = false)
			=> Present(null, text, title, icon, closed, disableSuppression, allowCancel);

		public static MessageBoxResult Present(
			Window owner,
			string text,
			string title = null,
			MessageBoxImage icon = MessageBoxImage.None,
			MessageBoxResult closed = default,
			bool disableSuppression = false,
			bool allowCancel = false)
		{
			// Skipping needs an exact match on both title and text, and a Configuration to look
			// in.
			if (icon == MessageBoxImage.Warning && App.Configuration != null && App.Configuration.SkipWarnings.Any(sw => sw.Caption == title && sw.Message == text))
			{
				return MessageBoxResult.OK;
			}

			// An owner that is null or not visible is dropped, so the dialog centres on screen and
			// shows in the taskbar instead.
			if (owner?.IsVisible != true)
			{
				owner = null;
			}

			var m = new MessageDialog
			{
				Owner = owner,
				ShowInTaskbar = owner == null,
				WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
				MessageText = text,
				Title = title,
				MessageBoxImage = icon,
			};

			// Questions answer Yes/No, warnings OK/Cancel, the rest OK; allowCancel adds Cancel.
			m.yes.Visibility = m.no.Visibility = icon == MessageBoxImage.Question ? Visibility.Visible : Visibility.Collapsed;
			m.ok.Visibility = icon == MessageBoxImage.Question ? Visibility.Collapsed : Visibility.Visible;
			m.cancel.Visibility = icon == MessageBoxImage.Warning || allowCancel ? Visibility.Visible : Visibility.Collapsed;

			if (icon != MessageBoxImage.Warning)
			{
				m.doNotWarn.Visibility = m.warnGuard.Visibility = Visibility.Collapsed;
			}
			else
			{
				// Hidden, unlike Collapsed, keeps the control's layout space.
				if (App.Configuration == null)
				{
					m.doNotWarn.Visibility = Visibility.Hidden; // invalid call to .Present before ready for warnings
				}
				else if (!App.Configuration.DelayOnWarnings)
				{
					m.warnGuard.Visibility = Visibility.Hidden;
				}
			}

			// Lets a caller make a warning that can never be suppressed.
			if (disableSuppression)
			{
				m.doNotWarn.Visibility = Visibility.Hidden;
			}

			if (m.ShowDialog() == true)
			{
				// Only a warning confirmed with OK while the box is checked is remembered; Cancel
				// never stores it.
				if (icon == MessageBoxImage.Warning &&
					m.Result == MessageBoxResult.OK &&
					m.doNotWarn.IsChecked == true &&
					App.Configuration != null)
				{
					App.Configuration.SkipWarnings.Add((title, text));
				}
				return m.Result;
			}

			// Closing through the window frame leaves ShowDialog not true. The caller's closed
			// value then wins unless it is None, its default.
			if (closed != MessageBoxResult.None)
			{
				return closed;
			}

			// Otherwise the fallback is the cautious answer for the icon. Closing a question gives
			// No and a warning gives Cancel.
			switch (icon)
			{
				case MessageBoxImage.Question: return MessageBoxResult.No;
				case MessageBoxImage.Warning: return MessageBoxResult.Cancel;
				default: return MessageBoxResult.OK;
			}
		}
	}
}
