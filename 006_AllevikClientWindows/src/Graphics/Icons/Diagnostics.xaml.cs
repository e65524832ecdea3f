/*
 * Code-behind for a WPF user control whose content is defined entirely in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows.Graphics.Icons
{
    /// <summary>
    ///     Interaction logic for Diagnostics.xaml
    /// </summary>
    public partial class Diagnostics : UserControl
    {
        public Diagnostics()
        {
            // Builds the control's visual tree from the XAML, so it must run before any named
            // element is used.
            InitializeComponent();
        }
    }
}
