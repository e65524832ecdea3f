namespace Allevik.Client.Windows.Graphics.Icons
{
	/// <summary>
	/// The toast icon for automatically tuned views; drawn as the blank icon.
	/// </summary>
	public class QuickView : Blank
	{
	}
}
