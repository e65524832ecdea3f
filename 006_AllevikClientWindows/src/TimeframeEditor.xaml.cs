/*
 * Edits the time slices of one person inside a fixed window of time. DataContext is an
 * IEditableTimeframe built by one of the public Present overloads, either from an existing
 * period's id or from a from and to pair. Add and Remove change the timeframe in memory. OK
 * commits the changes and closes the dialog only if the commit succeeds. Closing the window always
 * disconnects the timeframe.
 */
using Allevik.Client.Management;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Edits the time slices of one person inside a fixed window of time.
	/// </summary>
	public partial class TimeframeEditor : Window
	{
		public TimeframeEditor() => InitializeComponent();

		/// <summary>
		/// Valid only after Present has set DataContext.
		/// </summary>
		private IEditableTimeframe Timeframe => (IEditableTimeframe)DataContext;

		private async void Add(object sender, RoutedEventArgs e)
		{
			var item = SelectItemDialog.Present(this, "Which work item is the new time slice for?");
			// A new slice spans the whole timeframe, From to To, for the chosen work item; a
			// cancelled selection adds nothing.
			if (item != null) await Timeframe.CreateNewPeriodAsync(item.Id, Timeframe.From, Timeframe.To);
		}

		private void Remove(object sender, RoutedEventArgs e)
		{
			if (periods.SelectedItem is IEditablePeriod period) Timeframe.RemovePeriod(period);
		}

		private async void OK(object sender, RoutedEventArgs e)
		{
			// The window is disabled during the commit so it cannot be started twice. If the
			// commit throws, DialogResult is not set and the dialog stays open.
			IsEnabled = false;
			try
			{
				await Timeframe.CommitChangesAsync();
				DialogResult = true;
			}
			finally
			{
				IsEnabled = true;
			}
		}

		/// <summary>
		/// Runs on every close, whether through OK or cancel.
		/// </summary>
		private void WindowClosed(object sender, EventArgs e) => Timeframe.Disconnect();

		/// <summary>
		/// Loads the timeframe around an existing period asynchronously, then shows the same modal
		/// editor.
		/// </summary>
		public static async Task Present(Window owner, Guid periodId) => Present(owner, await EditableTimeframe.CreateAsync(App.ClientProxy, periodId));

		public static void Present(Window owner, DateTime from, DateTime to) => Present(owner, EditableTimeframe.Create(App.ClientProxy, from, to));

		private static void Present(Window owner, IEditableTimeframe timeframe)
			=> new TimeframeEditor { Owner = owner, Title = $"Edit Time Slices: {timeframe.From.ToLocalTime():g} to {timeframe.To.ToLocalTime():g}", DataContext = timeframe }.ShowDialog();
	}
}
