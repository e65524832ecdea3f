/*
 * Code-behind for a splash window that only loads its markup.
 */
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class SplashWindow : Window
	{
		public SplashWindow() => InitializeComponent();
	}
}
