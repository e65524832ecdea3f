using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows.Graphics.Icons
{
	/// <summary>
	/// Interaction logic for blank.xaml
	/// </summary>
	public partial class Blank : UserControl
	{
		public Blank()
		{
			// Loads blank.xaml, creating the empty Canvas named pixelGrid.
			this.InitializeComponent();
		}
	}
}
