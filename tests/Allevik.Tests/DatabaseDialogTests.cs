/*
 * Builds a team database file the way the database dialog does, then checks what it holds. A test
 * server is seeded with people and items, and a TeamAgentTransactor pairs with it. A ClientProxy
 * is created on that connection, team views are added, and the proxy is saved as JSON to a locked
 * file. The opening test then loads that file with FlatFile.LoadJsonAsync and checks the signed-in
 * person, the people, the items and the views. Each test instance gets its own server and
 * temporary directory, and DisposeAsync removes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client;
using Allevik.Entities;
using Allevik.Platform;
using Allevik.Transport;
using Xunit;

namespace Allevik.Tests
{
	public class DatabaseDialogTests : IAsyncLifetime
	{
		/// <summary>
		/// xUnit creates one class instance per test, so every test gets a fresh server, which
		/// DisposeAsync disposes.
		/// </summary>
		private readonly TeamServer Server = new TeamServer();
		/// <summary>
		/// The file sits in its own new temporary directory so that DisposeAsync can delete that
		/// whole directory recursively without touching anything else.
		/// </summary>
		private readonly string DatabasePath = Path.Combine(Directory.CreateTempSubdirectory("allevik").FullName, "team.gsjdb");

		public Task InitializeAsync() => Task.CompletedTask;

		public Task DisposeAsync()
		{
			Server.Dispose();
			Directory.Delete(Path.GetDirectoryName(DatabasePath), true);
			return Task.CompletedTask;
		}

		// The team branch of SelectDatabaseDialog.SubmitAsync, in its order: pair, the proxy, the team
		// views, save; then the same teardown on success and failure.
		private async Task CreateTeamDatabaseAsync(string login, string password)
		{
			var fileAccessor = new FileAccessor(DatabasePath);
			// The lock is taken before pairing and held through the save, until
			// fileAccessor.Dispose runs in the finally block.
			fileAccessor.AcquireLock();
			IClientProxy clientProxy = null;
			TeamAgentTransactor teamAgent = null;
			try
			{
				var core = await new Core(hasBackingStore: false).StartFlowStackAsync();
				teamAgent = await core.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = Server.Url }));
				// The PersonId returned by pairing becomes the proxy's person, which the opening
				// test later compares with the id AddPersonAsync returned.
				var pairedResult = await teamAgent.PairWithServerAsync(login, password, "Laptop", ClientType.Solo);
				clientProxy = await ClientProxy.CreateAsync(teamAgent, new ClientProxyConfiguration(null) { PersonId = pairedResult.PersonId, UserMode = UserMode.Multiple, AwayOnIdle = false });
				await DatabaseInitializers.TeamAsync(clientProxy);
				await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy);
			}
			finally
			{
				// Teardown runs in this order: the proxy, then the file, then the team connection.
				// A step that failed before its object was made awaits a completed task instead,
				// so a failure in pairing still disposes the file.
				await (clientProxy?.DisconnectAsync() ?? Task.CompletedTask);
				fileAccessor.Dispose();
				await (teamAgent?.DisconnectFromTeamAsync() ?? Task.CompletedTask);
			}
		}

		[Fact]
		public async Task ATeamDatabaseMadeInTheDialogsOrderOpensWithTheTeamsPeopleAndItems()
		{
			// Only the admin person pairs for the database. The second person adds an item from
			// another device first, so the new database must pick up data it did not create.
			var annId = await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			await Server.AddPersonAsync("Bob", "bob", "secret");
			var bob = await (await new Core().StartFlowStackAsync()).ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = Server.Url }));
			await bob.PairWithServerAsync("bob", "secret", "Phone", ClientType.Solo);
			await bob.StartSessionAsync(false);
			await bob.SendChangeApplicationAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [Guid.NewGuid()] = new Item("Report") }));
			// After this disconnect, only the server holds the item when the database is created.
			await bob.DisconnectFromTeamAsync();

			await CreateTeamDatabaseAsync("ann", "secret");

			// As App.LoadDatabaseAsync opens it.
			using var accessor = new FileAccessor(DatabasePath);
			accessor.AcquireLock();
			// The configuration carries no PersonId, so the person asserted below can only come
			// from the saved file.
			var loaded = await FlatFile.LoadJsonAsync(accessor, await new Core().StartFlowStackAsync(), new ClientProxyConfiguration(null) { AwayOnIdle = false });
			// The agent comes from the loaded proxy's listener, not from a new pairing, so the
			// asserts show that the saved pairing still works.
			var agent = await loaded.ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>();
			await agent.StartSessionAsync(false);
			try
			{
				var frame = await loaded.ClientProxy.ChangeApplicationListener.SnapshotAsync();
				Assert.Equal(annId, loaded.ClientProxy.PersonId);
				Assert.Equal(new[] { "Ann", "Bob" }, frame.People.Values.Select(p => p.Name).OrderBy(n => n));
				Assert.Equal("Report", Assert.Single(frame.Items.Values).Name);
				Assert.NotEmpty(loaded.ClientProxy.AllViews);
			}
			finally
			{
				// The disconnect runs in finally so that a failed assert still closes the session
				// before DisposeAsync disposes the server.
				await agent.DisconnectFromTeamAsync();
			}
		}

		[Fact]
		public async Task AWrongPasswordIsRefusedWithTheServersCredentialsError()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret");

			// The exception leaves CreateTeamDatabaseAsync only after its finally block has run
			// the teardown.
			var refused = await Assert.ThrowsAsync<ClientErrorException>(() => CreateTeamDatabaseAsync("ann", "guess"));

			Assert.Equal(ClientError.Credentials, refused.ClientError);
		}
	}
}
