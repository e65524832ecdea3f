/*
 * Code-behind for a logo user control that only loads its markup.
 */
using UserControl = System.Windows.Controls.UserControl;

namespace Allevik.Client.Windows
{
  public partial class GrindstoneTeamLogo : UserControl
  {
    public GrindstoneTeamLogo() => InitializeComponent();
  }
}
