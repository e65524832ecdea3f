/*
 * Code-behind for an icon control: the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Allevik.Client.Windows.Graphics.Icons
{
	public partial class QuickView : UserControl
	{
		public QuickView() => InitializeComponent();
	}
}
