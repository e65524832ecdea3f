/*
 * Shows a status text while a database loads. After the first render it polls the working area
 * every 100 ms until its bottom is a real number, then, if still loaded, sits above that edge at
 * full opacity.
 */
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class LoadDatabaseSplashWindow : Window
	{
		public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(LoadDatabaseSplashWindow));

		public LoadDatabaseSplashWindow() => InitializeComponent();

		public string StatusText
		{
			get => (string)GetValue(StatusTextProperty);
			set => SetValue(StatusTextProperty, value);
		}

		private void WindowLoaded(object sender, RoutedEventArgs e) => StatusText = "Loading Database";

		private async void WindowContentRendered(object sender, EventArgs e)
		{
			var bottom = Screen.GetWorkingArea(this).Bottom;
			while (IsLoaded && (double.IsInfinity(bottom) || double.IsNaN(bottom)))
			{
				await System.Threading.Tasks.Task.Delay(100);
				bottom = Screen.GetWorkingArea(this).Bottom;
			}
			if (IsLoaded)
			{
				// A bottom of 1040 and a Height of 200 give a Top of 820.
				Top = bottom - Height - 20;
				Opacity = 1;
			}
		}
	}
}
