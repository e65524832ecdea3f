/*
 * Code-behind for a splash window whose StatusText is a dependency property that markup can bind
 * to.
 */
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class TeamSplashWindow : Window
	{
		/// <summary>
		/// Registered with no default metadata, so StatusText starts as null.
		/// </summary>
		public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(TeamSplashWindow));

		public TeamSplashWindow() => InitializeComponent();

		public string StatusText
		{
			get => (string)GetValue(StatusTextProperty);
			set => SetValue(StatusTextProperty, value);
		}
	}
}
