/*
 * Lists the database's views and hosts a fresh View for whichever one is selected. The constructor
 * takes App.ClientProxy as both the data context and a field. It shows the team or solo menu
 * entries according to the user mode, restores the window's place and sizes from the current
 * display configuration, and subscribes to the proxy's events. All of those subscriptions are
 * dropped once the database starts dismounting. Menu handlers open the program's dialogs with this
 * window as owner. TryTeamCloud leads a solo database through account and subscription steps, and
 * the database is rewritten at the end.
 */
using Allevik.Client.Management;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Platform;
using Allevik.Transport;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Lists the database's views and shows the selected one, with the timing, a menu of the
	/// program's screens and the proxy's events for the user.
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The proxy current when the window was built. Handlers use it, while Window_Closing
		/// checks App.ClientProxy for null to detect a dismounted database.
		/// </summary>
		private readonly IClientProxy ClientProxy;

		public MainWindow()
		{
			InitializeComponent();
			// Bindings in the markup resolve against the proxy.
			DataContext = ClientProxy = App.ClientProxy;
			// Team administration needs a team database; the team cloud is tried from a solo one.
			var team = ClientProxy.UserMode == UserMode.Multiple;
			// In solo mode these four entries are collapsed and only tryTeamCloud is shown; in
			// team mode it is the reverse.
			foreach (var teamItem in new[] { pairedClients, apiAccessGrants, integrateNewPerson, migrateFromOldWebService })
				teamItem.Visibility = team ? Visibility.Visible : Visibility.Collapsed;
			tryTeamCloud.Visibility = team ? Visibility.Collapsed : Visibility.Visible;
			var display = App.Configuration.GetCurrentDisplayConfiguration();
			// The position is applied only when both Left and Top were stored; otherwise the
			// startup location set in markup stays. Width and height are restored independently.
			if (display.FullUILeft is double left && display.FullUITop is double top)
			{
				WindowStartupLocation = WindowStartupLocation.Manual;
				Left = left;
				Top = top;
			}
			if (display.FullUIWidth is double width)
				Width = width;
			if (display.FullUIHeight is double height)
				Height = height;
			// A stored width for the view list's column, in WPF units, as saved by Window_Closing.
			if (display.ViewNavWidth is double viewNavWidth)
				viewNav.Width = new GridLength(viewNavWidth);
			// Each handler added here is removed in App_DatabaseDismounting, so a dismounted proxy
			// stops calling into this window.
			ClientProxy.SelectView += ClientProxy_SelectView;
			ClientProxy.UserReturned += ClientProxy_UserReturned;
			ClientProxy.BreakTimeTriggered += ClientProxy_BreakTimeTriggered;
			ClientProxy.WorkaholicDeterrentTriggered += ClientProxy_WorkaholicDeterrentTriggered;
			ClientProxy.UnhandledBackgroundOperationException += ClientProxy_UnhandledBackgroundOperationException;
			ExtensionGlobalsApp.Instance.DatabaseDismounting += App_DatabaseDismounting;
		}

		/// <summary>
		/// Setting SelectedItem raises ViewsSelectionChanged, which builds the View shown in host.
		/// </summary>
		public void SelectView(IViewBase viewBase) => views.SelectedItem = viewBase;

		// A new View per selection, since a View takes the columns of each ViewBase it is given.
		private void ViewsSelectionChanged(object sender, SelectionChangedEventArgs e) => host.Content = views.SelectedItem is IViewBase viewBase ? new View { ViewBase = viewBase } : null;

		private void App_DatabaseDismounting(object sender, EventArgs e)
		{
			// The handler removes itself first, so a later dismount does not run it again for this
			// window.
			ExtensionGlobalsApp.Instance.DatabaseDismounting -= App_DatabaseDismounting;
			ClientProxy.SelectView -= ClientProxy_SelectView;
			ClientProxy.UserReturned -= ClientProxy_UserReturned;
			ClientProxy.BreakTimeTriggered -= ClientProxy_BreakTimeTriggered;
			ClientProxy.WorkaholicDeterrentTriggered -= ClientProxy_WorkaholicDeterrentTriggered;
			ClientProxy.UnhandledBackgroundOperationException -= ClientProxy_UnhandledBackgroundOperationException;
		}

		/// <summary>
		/// Keeps the window's place and the view list's width for the current screens. Closing it
		/// quits (away first when AwayOnClose is set), since nothing else would be left on screen;
		/// a quit, or a dismount that closes every window, closes it without quitting again.
		/// </summary>
		private async void Window_Closing(object sender, CancelEventArgs e)
		{
			var display = App.Configuration.GetCurrentDisplayConfiguration();
			// When maximized or minimized, Left, Top and the actual size describe that state, so
			// RestoreBounds is used. For example, a maximized window reopens at its normal size
			// rather than full screen.
			var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
			display.FullUILeft = bounds.Left;
			display.FullUITop = bounds.Top;
			display.FullUIWidth = bounds.Width;
			display.FullUIHeight = bounds.Height;
			display.ViewNavWidth = viewNav.ActualWidth;
			// During a quit, or once the database is gone, the close proceeds and only the
			// placement above is kept.
			if (App.Quitting || App.ClientProxy == null)
				return;
			// Cancel must be set before the first await, because WPF reads it as soon as this
			// async void handler yields.
			e.Cancel = true;
			if (App.Configuration.AwayOnClose)
				await ClientProxy.SetUserIdleAsync();
			App.Quit(false);
		}

		#region Proxy events

		/// <summary>
		/// Marshalled to the window's thread, since SelectedItem may only be set there; the event
		/// may arrive on another thread.
		/// </summary>
		private void ClientProxy_SelectView(object sender, SelectViewEventArgs e) => Dispatcher.InvokeAsync(() => SelectView(e.View));

		/// <summary>
		/// Exceptions from the proxy's background work are shown to the user rather than lost.
		/// </summary>
		private void ClientProxy_UnhandledBackgroundOperationException(object sender, BackgroundExceptionEventArgs e) => App.DisplayException(e.Exception);

		private void ClientProxy_BreakTimeTriggered(object sender, EventArgs e) =>
			App.ShowToastAsync("Time for a Break", "You have been timing for a while today. How about a short break?", playSound: true);

		private void ClientProxy_WorkaholicDeterrentTriggered(object sender, EventArgs e) =>
			App.ShowToastAsync("Time to Stop", "You have timed more than your limit lately. Time to call it a day?", playSound: true);

		/// <summary>
		/// Offers the time away in a toast that stays until clicked, and closes once the time is
		/// resolved, whichever way.
		/// </summary>
		private void ClientProxy_UserReturned(object sender, UserReturnedEventArgs e) => Dispatcher.InvokeAsync(() =>
		{
			// The return may have been resolved or replaced between the event and this dispatch,
			// so only a live current one gets a toast.
			if (!(ClientProxy.CurrentActionableReturnFromAway is IActionableReturnFromAway returnFromAway) || returnFromAway.IsDisposed)
				return;
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = $"You were away from {returnFromAway.TimeLeft.ToLocalTime():t} to {returnFromAway.TimeReturned.ToLocalTime():t}. What should I do with that time?", TextWrapping = TextWrapping.Wrap });
			// Each button awaits its action when clicked. The toast closes through Dismissed
			// below, not through the button.
			void AddAction(string text, Func<Task> action)
			{
				var button = new Button { Content = text, Margin = new Thickness(0, 4, 0, 0) };
				button.Click += async (buttonSender, buttonE) => await action();
				panel.Children.Add(button);
			}
			// A cancelled selection returns null, so nothing is assigned and the toast stays open.
			AddAction("Assign to a Work Item...", async () =>
			{
				if (SelectItemDialog.Present(this, "Which work item was the time away for?") is IViewItem item)
					await returnFromAway.AssignToItemIdAsync(item.Id);
			});
			// These two controls are offered only when there is a period timed before the absence.
			if (returnFromAway.PeriodLastTimed != null)
			{
				AddAction("Save as the Work Item Timed Before", returnFromAway.SaveAsSameItemTimedAsync);
				var resumeTiming = new CheckBox { Content = "Resume timing afterwards", Margin = new Thickness(0, 4, 0, 0) };
				// IsChecked binds two-way by default, so ticking the box writes ResumeTiming on
				// the return object.
				resumeTiming.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IActionableReturnFromAway.ResumeTiming)) { Source = returnFromAway });
				panel.Children.Add(resumeTiming);
			}
			AddAction("Discard", returnFromAway.DiscardAsync);
			// GetWindow finds the toast window that holds the panel; if it is already gone,
			// nothing is closed.
			returnFromAway.Dismissed += (dismissedSender, dismissedE) => Dispatcher.InvokeAsync(() => Window.GetWindow(panel)?.Close());
			App.ShowToastAsync("Welcome Back", panel, duration: 0, playSound: true);
		});

		#endregion

		#region Menu

		private async void Rewind(object sender, RoutedEventArgs e) => await RewindDialog.PresentAsync(this);

		private void DatabaseSettings(object sender, RoutedEventArgs e) => DatabaseSettingsDialog.Present(this);

		private void Quit(object sender, RoutedEventArgs e) => App.Quit(false);

		/// <summary>
		/// The editor's result is selected only if it is an IViewBase; a cancelled editor leaves
		/// the selection unchanged.
		/// </summary>
		private async Task CreateViewAsync<TEntity>() where TEntity : class, IViewEntityBase
		{
			if (await ViewEditor.PresentCreateNewAsync<TEntity>(this) is IViewBase viewBase)
				SelectView(viewBase);
		}

		private async void NewAttributeView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewAttribute>();

		private async void NewEnumerationValueView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewEnumerationValue>();

		private async void NewInterestView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewInterest>();

		private async void NewItemView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewItem>();

		private async void NewPeriodView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewPeriod>();

		private async void NewPersonView(object sender, RoutedEventArgs e) => await CreateViewAsync<IViewPerson>();

		/// <summary>
		/// The gap detector opens for the proxy's own person.
		/// </summary>
		private void GapDetector(object sender, RoutedEventArgs e) => GapDetectorDialog.Present(this, ClientProxy.PersonId);

		private async void Options(object sender, RoutedEventArgs e) => await OptionsDialog.Present(this, null);

		private async void Extensions(object sender, RoutedEventArgs e) => await ExtensionsDialog.PresentAsync(this);

		private async void CheckForUpdates(object sender, RoutedEventArgs e) => await App.CheckForUpdatesNow(true);

		private async void PairedClients(object sender, RoutedEventArgs e) => await PairedClientsDialog.Present(this);

		private void ApiAccessGrants(object sender, RoutedEventArgs e) => ApiAccessGrantsDialog.Present(this);

		private async void IntegrateNewPerson(object sender, RoutedEventArgs e) => await NewPersonIntegratorDialog.Present(this);

		private void MigrateFromOldWebService(object sender, RoutedEventArgs e) => GorgoMigrationDialog.Present(this);

		/// <summary>
		/// The explanation, then sign-in (or sign-up and its confirmation), then the subscription.
		/// Creating the subscription uploads the database and rewrites its file as a team database,
		/// so the database is dismounted for it and mounted again afterwards. Each refusal is shown
		/// and its dialog offered again.
		/// </summary>
		private async void TryTeamCloud(object sender, RoutedEventArgs e)
		{
			// Declining the explanation ends here, before any file is opened.
			if (!TryTeamCloudExplanationDialog.Present(this))
				return;
			// The accessor stays open through both the account loop and the subscription loop, and
			// is disposed on any return.
			using (var fileAccessor = new FileAccessor(App.DatabasePath, App.DatabasePassword))
			{
				// A non-blank custom URL wins, trimmed; otherwise the built-in team cloud URL is
				// used.
				var teamCloudUrl = string.IsNullOrWhiteSpace(App.Configuration.TeamCustomCloudUrl) ? App.TeamCloudUrl : App.Configuration.TeamCustomCloudUrl.Trim();
				// The extension picks the format: "work.gsxdb" gives Xml, and any other extension,
				// such as "work.db", gives Json.
				var serializationType = App.DatabasePath.EndsWith(".gsxdb", StringComparison.OrdinalIgnoreCase) ? SerializationType.Xml : SerializationType.Json;
				// Called from a click handler, so SynchronizationContext.Current is the UI
				// thread's context.
				var onboarding = BindableTeamOnboarding.Create(o => o, App.valdenoApiUri, fileAccessor, serializationType, SynchronizationContext.Current, teamCloudUrl, ClientType.Solo);
				ValdenoAccountEntry account = null;
				// The dialog is reopened with the previous entry after each refusal so it can be
				// corrected; returning null cancels everything.
				while (true)
				{
					if ((account = ValdenoAccountDialog.Present(this, account)) == null)
						return;
					try
					{
						if (account.IsSignUp)
						{
							await onboarding.SignUpAsync(account.Name, account.Email, account.Company, account.Password, account.ConfirmPassword);
							// Cleared before the confirmation check, so if that check fails, the
							// next pass signs in rather than creating the account again.
							account.IsSignUp = false;
							MessageDialog.Present(this, "Your account is made. Once you have confirmed it from the e-mail sent to you, click OK.", "Confirm Your Account", MessageBoxImage.Information);
							await onboarding.CheckConfirmationAsync();
						}
						else
							await onboarding.SignInAsync(account.Email, account.Password);
						// The loop is left only after a sign-in or a confirmed sign-up succeeds.
						break;
					}
					catch (FunctionalException ex)
					{
						App.DisplayFunctionalException(this, ex);
					}
				}
				// The owner changes after a failed attempt, as explained in the catch below.
				Window owner = this;
				TeamCloudSubscriptionEntry subscription = null;
				// Each pass offers the previous entry again; a null from the dialog ends without a
				// subscription.
				while ((subscription = CreateTeamCloudSubscriptionDialog.Present(owner, onboarding.ArePrexistingSubscriptions, subscription)) != null)
				{
					try
					{
						// RewriteCurrentDatabaseAsync runs the subscription creation around the
						// dismount and remount; on success nothing more is done here.
						await App.RewriteCurrentDatabaseAsync(() => onboarding.CreateSubscriptionAsync(subscription.SubscriptionName, subscription.SubscriptionLogin, subscription.PersonalName, subscription.PersonalLogin, subscription.PersonalPassword, subscription.ConfirmPersonalPassword, subscription.DeviceName));
						return;
					}
					catch (FunctionalException ex)
					{
						// This window closed with the dismount; the database's new one takes over.
						owner = Application.Current.GetVisibleWindow();
						App.DisplayFunctionalException(owner, ex);
					}
				}
			}
		}

		private void ContactSupport(object sender, RoutedEventArgs e) => ContactValdenoDialog.Present(this);

		private void About(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

		/// <summary>
		/// Stops timing through the proxy this window was built with.
		/// </summary>
		private async void StopTiming(object sender, RoutedEventArgs e) => await ClientProxy.StopTimingAsync();

		#endregion
	}
}
