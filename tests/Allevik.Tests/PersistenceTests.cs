/*
 * Round-trips databases through the flat-file loaders and the backup manager. Each test builds a
 * client proxy over a fresh Core that holds one person and, optionally, a template. It saves the
 * proxy through a locked, password-protected FileAccessor in XML or JSON, chosen by extension. It
 * then opens the file again the way the app does and compares snapshots, views, charts and
 * settings. Backup tests drive BackupManager against a temporary folder with a short interval and
 * poll for files instead of waiting a fixed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Allevik;
using Allevik.Client;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Platform;
using Xunit;

namespace Allevik.Tests
{
	public class PersistenceTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own temporary folder
		/// under the system temp path.
		/// </summary>
		private readonly string Folder = Directory.CreateTempSubdirectory("allevik").FullName;

		/// <summary>
		/// Removes the folder and everything the test wrote into it, backups included.
		/// </summary>
		public void Dispose() => Directory.Delete(this.Folder, true);

		/// <summary>
		/// Every save and load in the file uses this default password unless a test passes another.
		/// The wrong-password test relies on the default differing from "wrong".
		/// </summary>
		private static SecureString Password(string text = "secret") => text.ConvertToSecureString();

		// As SelectDatabaseDialog creates a database: a Core holding the user, the proxy, then a template.
		private static async Task<IClientProxy> CreateAsync(Func<IClientProxy, Task> template)
		{
			// The person is written into the Core first so that the proxy created below can be
			// bound to its id in single-user mode.
			var core = await new Core(false).StartFlowStackAsync();
			var personId = Guid.NewGuid();
			await core.ApplyChangesAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [personId] = new Person("Ann") }), false);
			var proxy = await ClientProxy.CreateAsync(core, new ClientProxyConfiguration(null) { PersonId = personId, UserMode = UserMode.Single, AwayOnIdle = false });
			// The template runs against the live proxy, so what it creates goes through the proxy
			// rather than straight into the Core. Tests pass Task.CompletedTask to get an empty
			// database.
			await template(proxy);
			return proxy;
		}

		// Saved to an encrypted file the caller holds locked; the lock is still held after the save.
		private static async Task SaveAsync(string path, IClientProxy proxy)
		{
			using (var accessor = new FileAccessor(path, Password()))
			{
				accessor.AcquireLock();
				// The extension alone picks the format: .gsxdb means XML, and anything else, such
				// as .gsjdb, means JSON.
				await (path.EndsWith(".gsxdb") ? FlatFile.SaveAsXmlAsync(accessor, proxy) : FlatFile.SaveAsJsonAsync(accessor, proxy));
				Assert.True(accessor.IsLockAcquired);
			}
		}

		// As App.LoadDatabaseAsync opens one: the accessor locked, a new Core, the loader the extension picks.
		private static async Task<(FileAccessor, IClientProxy)> LoadAsync(string path, SecureString password)
		{
			// Unlike SaveAsync, this returns the accessor undisposed and still locked, so the
			// caller must Dispose it when done. A null password is passed through as is.
			var accessor = new FileAccessor(path, password);
			accessor.AcquireLock();
			// The loader gets a freshly started Core and returns the client proxy over it as part
			// of its result.
			var core = await new Core().StartFlowStackAsync();
			var config = new ClientProxyConfiguration(null) { AwayOnIdle = false };
			var loaded = path.EndsWith(".gsxdb") ? await FlatFile.LoadXmlAsync(accessor, core, config) : await FlatFile.LoadJsonAsync(accessor, core, config);
			return (accessor, loaded.ClientProxy);
		}

		/// <summary>
		/// Takes a frame from the proxy's change-application listener. The same call is used before
		/// the save and after the load so that the two frames can be compared by keys.
		/// </summary>
		private static async Task<Frame> SnapshotAsync(IClientProxy proxy) => await proxy.ChangeApplicationListener.SnapshotAsync();

		// The saved charts live on an internal list of the proxy.
		private static IEnumerable<string> Charts(IClientProxy proxy) => ((IEnumerable<IBindableGraphConfiguration>)typeof(ClientProxy).GetField("PeriodBindableGraphConfigurations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy.WrapTarget)).Select(Chart);

		/// <summary>
		/// Concatenates the chart fields that are compared after a load. For example, name "Chart",
		/// type "Bar", category "Name" and no series give "ChartBarName", because a null series
		/// adds nothing to the string.
		/// </summary>
		private static string Chart(IBindableGraphConfiguration g) => g.Name + g.ChartType + g.CategoryDelineationPropertyName + g.SeriesDelineationPropertyName;

		/// <summary>
		/// Flattens a view into one string: name, Monitor value, sort column and direction, then
		/// for each column its property name, indexers, width and visibility. Null indexers add
		/// nothing. Columns are joined in order with nothing after the last one, so a view that
		/// gains trailing columns still starts with its old string.
		/// </summary>
		private static string Describe(IViewBase view) => view.Name + ":" + view.Monitor + view.SortColumnIndex + view.SortDescending + ":" + string.Join(",", view.ViewColumns.Select(c => c.Property.Name + string.Join("", c.Indexers ?? new object[0]) + c.Width + c.IsVisible));

		/// <summary>
		/// Runs once per format, and both formats go through the same save and load helpers.
		/// </summary>
		[Theory]
		[InlineData("work.gsxdb")]
		[InlineData("work.gsjdb")]
		public async Task SavedDatabaseLoadsBackWhole(string name)
		{
			var path = Path.Combine(this.Folder, name);
			// The standard template with sample data gives the database items, attributes and
			// views to carry across the save.
			var proxy = await CreateAsync(p => DatabaseInitializers.StandardAsync(p, true));
			// Any item will do, so the first key of the snapshot is the one that gets timed.
			var item = (await SnapshotAsync(proxy)).Items.Keys.First();
			// Timing started five minutes ago stays open across the save, and the loaded proxy
			// must resume the same period id.
			var timing = await proxy.StartTimingAsync(item, DateTime.UtcNow.AddMinutes(-5));
			await proxy.SetDatabaseSettingAsync("theme", "dark");
			// A named item view with an element-in filter on Name over two values and the search
			// text "find". Each part is checked after the load.
			var listView = await proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Named", SortColumnIndex = -1 }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.Name), FilterOperation.IsElementIn, new[] { "a", "b" }) }, "find"));
			// A width set directly on a column must survive the round trip, and the Describe
			// strings compare it.
			listView.ViewColumns[0].Width = 123;
			listView.LastBindableGraphConfiguration = new BindableGraphConfiguration { Id = Guid.NewGuid(), Name = "Chart", ChartType = "Bar", AggregationChoicePropertyName = "TotalPeriodHours", CategoryDelineationPropertyName = "Name" };
			// Pending changes are flushed before the snapshot and the view descriptions are taken,
			// so the saved file and the expected values agree.
			await proxy.ProcessPendingChangesAsync();
			var saved = await SnapshotAsync(proxy);
			var views = proxy.AllViews.Select(Describe).ToList();

			await SaveAsync(path, proxy);
			// DisconnectAsync returns a task whose result is itself a task, hence the double
			// await.
			await await proxy.DisconnectAsync();

			var (opened, loaded) = await LoadAsync(path, Password());
			Assert.True(opened.IsLockAcquired);
			var frame = await SnapshotAsync(loaded);
			// Keys are sorted on both sides so that dictionary enumeration order plays no part.
			// People is compared unsorted because the database holds one person.
			Assert.Equal(saved.Items.Keys.OrderBy(k => k), frame.Items.Keys.OrderBy(k => k));
			Assert.Equal(saved.Periods.Keys.OrderBy(k => k), frame.Periods.Keys.OrderBy(k => k));
			Assert.Equal(saved.People.Keys, frame.People.Keys);
			Assert.Equal(saved.Attributes.Keys.OrderBy(k => k), frame.Attributes.Keys.OrderBy(k => k));
			// Attribute values are matched by value after both sides are ordered on object id.
			Assert.Equal(saved.AttributeValues.OrderBy(v => v.Key.ObjectId).Select(v => v.Value), frame.AttributeValues.OrderBy(v => v.Key.ObjectId).Select(v => v.Value));
			Assert.Equal(proxy.DatabaseId, loaded.DatabaseId);
			Assert.Equal("dark", await loaded.GetDatabaseSettingAsync("theme"));
			Assert.Equal(timing, loaded.TimingPeriod.Id);
			// A view the template created while its attribute was still pending may lack that
			// attribute's column, which the loaded view then gains at its end.
			Assert.Equal(views.Count, loaded.AllViews.Count);
			// Zip pairs the views by position, so the loaded proxy must list its views in the same
			// order as the saved one.
			foreach (var (before, after) in views.Zip(loaded.AllViews.Select(Describe)))
				Assert.StartsWith(before, after);
			// Charts reads the proxy's non-public list by reflection on WrapTarget, so both
			// proxies must wrap a ClientProxy.
			Assert.Equal(Charts(proxy), Charts(loaded));
			Assert.Equal("ChartBarName", Chart(loaded.ItemViews.Single(v => v.Name == "Named").LastBindableGraphConfiguration));
			var filter = loaded.ItemViews.Single(v => v.Name == "Named").PredicateDefinition;
			Assert.Equal("find", filter.SearchText);
			Assert.Equal(new[] { "a", "b" }, filter.Filters.Single().FilterParameter);
			// On the original proxy, finds the interest view whose filter list has exactly two
			// entries, then looks up the loaded view by that view's name. Its last filter must
			// still be an enumerated-attribute filter with a single parameter.
			var high = loaded.InterestViews.Single(v => v.Name == proxy.InterestViews.Single(w => w.PredicateDefinition?.Filters?.Count() == 2).Name).PredicateDefinition.Filters.Last();
			Assert.Equal(FilterOperation.ApplyEnumeratedAttributeValueFilters, high.FilterOperation);
			Assert.Single((IEnumerable<AttributeValueFilter>)high.FilterParameter);
			await await loaded.DisconnectAsync();
			// The accessor returned by LoadAsync is disposed only here, after the proxy has
			// disconnected.
			opened.Dispose();
		}

		/// <summary>
		/// A missing password is reported as a fatal validation failure and a wrong one as a
		/// nonfatal failure.
		/// </summary>
		[Theory]
		[InlineData(null, FileAccessorError.FatalValidationFailure)]
		[InlineData("wrong", FileAccessorError.NonfatalValidationFailure)]
		public async Task WrongPasswordRaisesTheErrorTheAppAsksAgainOn(string password, FileAccessorError error)
		{
			var path = Path.Combine(this.Folder, "work.gsxdb");
			// An empty database is enough here, saved with the default password.
			await SaveAsync(path, await CreateAsync(p => Task.CompletedTask));
			// Any exception type is accepted because the FileAccessorException may arrive wrapped.
			// The loop walks InnerException until it finds one. If none is found, ex ends null and
			// reading Error fails the test.
			var ex = await Assert.ThrowsAnyAsync<Exception>(() => LoadAsync(path, password?.ConvertToSecureString()));
			while (ex != null && !(ex is FileAccessorException))
				ex = ex.InnerException;
			Assert.Equal(error, ((FileAccessorException)ex).Error);
		}

		[Fact]
		public async Task ADamagedFileFailsToLoadAndTheAppKeepsItsLock()
		{
			var path = Path.Combine(this.Folder, "work.gsxdb");
			// Truncated XML, an opening tag with no closing bracket, which the XML loader rejects
			// with an XmlException.
			File.WriteAllText(path, "<localDatabase");
			// An accessor with no password, matching the unencrypted text written above.
			using (var accessor = new FileAccessor(path))
			{
				accessor.AcquireLock();
				var core = await new Core().StartFlowStackAsync();
				await Assert.ThrowsAnyAsync<System.Xml.XmlException>(() => FlatFile.LoadXmlAsync(accessor, core, new ClientProxyConfiguration()));
				Assert.True(accessor.IsLockAcquired);
			}
			// The failed load must leave the file untouched, so the same text is read back after
			// the accessor is disposed.
			Assert.Equal("<localDatabase", File.ReadAllText(path));
		}

		[Fact]
		public async Task BackupsAreTimedListedNewestFirstAndKnowTheDatabaseAtAnotherPath()
		{
			var path = Path.Combine(this.Folder, "work.gsxdb");
			// Standard template without sample data.
			var proxy = await CreateAsync(p => DatabaseInitializers.StandardAsync(p, false));
			await SaveAsync(path, proxy);
			var directory = new DirectoryInfo(Path.Combine(this.Folder, "backups"));
			// The expected repository folder name: the database id as 32 hex digits with no
			// hyphens, upper-cased.
			var folder = proxy.DatabaseId.ToString("N").ToUpperInvariant();
			var failures = new List<Exception>();
			// The 400 ms interval keeps the test short. The factory opens each backup file with
			// the default password.
			using (var manager = new BackupManager(p => new FileAccessor(p, Password())) { BackupDirectory = directory, BackupFrequency = TimeSpan.FromMilliseconds(400) })
			{
				manager.BackupFailed += (s, e) => failures.Add(e.Exception);
				// A path the manager has never seen reports NewDatabase.
				Assert.Equal(BackupManagerOpenedResponse.NewDatabase, await manager.OpenedAsync(path, proxy));
				// The first backup is due at once (none recorded yet), the next one an interval later.
				for (var i = 0; i < 100 && manager.GetRecoveryOptions(path).Count() < 2; i++)
					await Task.Delay(50);
				manager.Closed();
			}
			// Gives any backup still being written time to finish, or to fail and be recorded,
			// before failures are checked.
			await Task.Delay(200);
			Assert.Empty(failures);
			// A fresh manager with only the directory set still lists the backups, so they are
			// found from the folder rather than from the first manager's state.
			var backups = new BackupManager(p => new FileAccessor(p, Password())) { BackupDirectory = directory }.GetRecoveryOptions(path).ToList();
			Assert.True(backups.Count >= 2);
			// Descending name order must equal the listed order, newest first.
			Assert.Equal(backups.Select(f => f.Name).OrderByDescending(n => n), backups.Select(f => f.Name));
			Assert.All(backups, f => Assert.Equal(".gsxdb", f.Extension));
			// backups[0] is the newest, and loading it with the same password gives the same
			// database id.
			var (opened, restored) = await LoadAsync(backups[0].FullName, Password());
			Assert.Equal(proxy.DatabaseId, restored.DatabaseId);
			opened.Dispose();

			// A new manager reads the manifest back: the same database at another path is known as such.
			var other = Path.Combine(this.Folder, "copy.gsxdb");
			var reopened = new BackupManager(p => new FileAccessor(p, Password())) { BackupDirectory = directory };
			// OpenedAsync matches by database id. The same proxy at a new path is
			// KnownDatabaseNewLocation, and at the original path it is KnownDatabase.
			Assert.Equal(BackupManagerOpenedResponse.KnownDatabaseNewLocation, await reopened.OpenedAsync(other, proxy));
			Assert.Equal(BackupManagerOpenedResponse.KnownDatabase, await reopened.OpenedAsync(path, proxy));
			// The other path maps to the single repository folder named by the id.
			Assert.Equal(new[] { folder }, reopened.GetDatabaseRepositoryPathParts(other));
			// An unknown path gives null, not an empty list.
			Assert.Null(reopened.GetRecoveryOptions(Path.Combine(this.Folder, "unknown.gsxdb")));
		}

		[Fact]
		public async Task WithoutABackupFolderNothingIsKeptOrOffered()
		{
			// No BackupDirectory is set, so even a 1 ms interval leaves nothing to offer.
			var manager = new BackupManager(p => new FileAccessor(p)) { BackupFrequency = TimeSpan.FromMilliseconds(1) };
			Assert.Equal(BackupManagerOpenedResponse.NewDatabase, await manager.OpenedAsync(Path.Combine(this.Folder, "work.gsjdb"), await CreateAsync(p => Task.CompletedTask)));
			Assert.Null(manager.GetRecoveryOptions(Path.Combine(this.Folder, "work.gsjdb")));
			// The setter refuses a negative retention count.
			Assert.Throws<ArgumentOutOfRangeException>(() => manager.BackupsRetainedPerDatabase = -1);
		}

		[Fact]
		public async Task TemplatesAreListedByNameAndCreateTheirAttributesItemsAndViews()
		{
			// Initializers is keyed by template name and lists the names in this order.
			Assert.Equal(new[] { "Standard", "Student" }, DatabaseInitializers.Initializers.Keys);
			// Each tuple gives a template name, its expected attribute count and its expected view
			// count.
			foreach (var (name, attributes, views) in new[] { ("Standard", 1, 12), ("Student", 2, 17) })
			{
				// As SelectDatabaseDialog runs the chosen template: by reflection, with sample data.
				var proxy = await CreateAsync(p => (Task)DatabaseInitializers.Initializers[name].Invoke(null, new object[] { p, true }));
				var frame = await SnapshotAsync(proxy);
				Assert.Equal(attributes, frame.Attributes.Count);
				Assert.All(frame.Attributes.Values, a => Assert.True(a.IsEnumeration));
				Assert.NotEmpty(frame.Items);
				// Every item carries one value per attribute. With 2 attributes and 5 items there
				// are 10 values, and 10 / 2 gives back 5.
				Assert.Equal(frame.Items.Count, frame.AttributeValues.Count / attributes);
				Assert.Equal(views, proxy.AllViews.Count);
				Assert.Equal(2, Charts(proxy).Count());
			}
			// TeamAsync is passed as a method group and called apart from Initializers, since it
			// is not among the listed templates.
			var team = await CreateAsync(DatabaseInitializers.TeamAsync);
			Assert.Equal(25, team.AllViews.Count);
			Assert.Contains(team.PersonViews, v => v.Name == "People");
		}
	}
}
