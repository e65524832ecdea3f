// ReSharper disable IdentifierTypo

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Holds window positions and sizes as nullable doubles, so null means no value is stored,
	/// which is distinct from zero.
	/// </summary>
	public class DisplayConfiguration
	{
		public double? FullUIHeight { get; set; }
		public double? FullUILeft { get; set; }
		public double? FullUITop { get; set; }
		public double? FullUIWidth { get; set; }
		public double? StopwatchLeft { get; set; }
		public double? StopwatchTop { get; set; }
		public double? StopwatchWidth { get; set; }
		public double? ViewNavWidth { get; set; }
	}
}
