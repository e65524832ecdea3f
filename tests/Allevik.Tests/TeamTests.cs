/*
 * Runs team-database scenarios against an in-process TeamServer. Each client is a Core connected
 * to a TeamAgentTransactor that pairs with the server by login, starts a session and is wrapped in
 * a multi-user client proxy. The tests cover changes crossing between clients, admin-only security
 * and device management, resetting synchronization, offline changes, reopening a saved team
 * database, rejected change sets, and refused pairing or onboarding. Each agent created is
 * recorded so that DisposeAsync can disconnect the ones still in session before disposing the
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client;
using Allevik.Client.Localization;
using Allevik.Client.Management;
using Allevik.Entities;
using Allevik.Platform;
using Allevik.Transport;
using Xunit;

namespace Allevik.Tests
{
	public class TeamTests : IAsyncLifetime
	{
		/// <summary>
		/// A new test instance per test gives each test its own server.
		/// </summary>
		private readonly TeamServer Server = new TeamServer();
		private readonly List<TeamAgentTransactor> Agents = new List<TeamAgentTransactor>();

		public Task InitializeAsync() => Task.CompletedTask;

		public async Task DisposeAsync()
		{
			// Only active sessions are disconnected, so agents whose session ended or was replaced
			// are skipped.
			foreach (var agent in Agents.Where(a => a.IsSessionActive))
				await agent.DisconnectFromTeamAsync();
			Server.Dispose();
		}

		// As the app joins a team database: Core, the team agent paired and in session, then the proxy.
		private async Task<(IClientProxy, TeamAgentTransactor)> ConnectAsync(string login)
		{
			var core = await new Core().StartFlowStackAsync();
			var agent = await core.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = Server.Url }));
			// Recorded at once so that cleanup reaches the agent even if pairing below fails.
			Agents.Add(agent);
			// Pairing returns the person id the server holds for the login, and the proxy is bound
			// to that id.
			var paired = await agent.PairWithServerAsync(login, "secret", "Laptop", ClientType.Solo);
			await agent.StartSessionAsync(true);
			return (await ClientProxy.CreateAsync(agent, new ClientProxyConfiguration(null) { PersonId = paired.PersonId, UserMode = UserMode.Multiple, AwayOnIdle = false }), agent);
		}

		[Fact]
		public async Task AnItemTimedOnOneClientShowsOnTheOtherAfterARoundTrip()
		{
			// Two people are created on the server, and only the first is an admin.
			var annId = await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			await Server.AddPersonAsync("Bob", "bob", "secret");
			var (ann, _) = await ConnectAsync("ann");
			var (bob, _) = await ConnectAsync("bob");

			// Timing by name creates the item "Report" on the first client.
			await ann.StartTimingAsync("Report");
			// The second client sees the change only after its own round trip.
			await bob.WrapTarget.WaitForTeamChangesRoundtripAsync();

			var frame = await bob.ChangeApplicationListener.SnapshotAsync();
			// Exactly one period is timing, and it belongs to the first person and the named item.
			var timed = frame.Periods[Assert.Single(frame.PeriodsTiming)];
			Assert.Equal(annId, timed.PersonId);
			Assert.Equal("Report", frame.Items[timed.ItemId].Name);
		}

		[Fact]
		public async Task AnAdminSetsAnotherPersonsSecurityAndOthersAreRefused()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			var bobId = await Server.AddPersonAsync("Bob", "bob", "secret");
			var cyId = await Server.AddPersonAsync("Cy", "cy", "secret");
			var (ann, annAgent) = await ConnectAsync("ann");
			var (bob, bobAgent) = await ConnectAsync("bob");
			// A non-admin setting even its own admin flag is refused with PermissionRequired.
			Assert.Equal(ClientError.PermissionRequired, (await Assert.ThrowsAsync<ClientErrorException>(() => bobAgent.SetPersonIsAdminAsync(bobId, true))).ClientError);
			// A member who supervises nobody opening a person's security gets the server's refusal.
			Assert.Equal(Text.TeamPermissionRequiredMessage, (await Assert.ThrowsAsync<FunctionalException>(() => EditablePersonSecurity.CreateAsync(bob, cyId))).Message);

			// The admin edits the second person's login, enabled flag, admin flag and supervisees,
			// and commits them together.
			var security = await EditablePersonSecurity.CreateAsync(ann, bobId);
			security.Login = "robert";
			security.IsEnabled = false;
			security.IsAdmin = true;
			security.Supervisees.Add(security.AvailablePeople.Single(p => p.Id == cyId));
			await security.CommitChangesAsync();

			Assert.Equal("robert", await annAgent.GetPersonLoginAsync(bobId));
			Assert.False(await annAgent.GetPersonIsEnabledAsync(bobId));
			Assert.Equal(new[] { cyId }, (await annAgent.GetPersonSupervisionAsync(bobId)).SuperviseeIds);
			// The edited client learns of its admin rights and supervisee only after its own round
			// trip.
			await bobAgent.WaitForChangesRoundtripAsync();
			Assert.True(bobAgent.IsAdmin);
			Assert.Equal(new[] { cyId }, bobAgent.ExtrapolatedSuperviseeIds);
		}

		[Fact]
		public async Task PairedClientsAreDeletedAndApiAccessGrantsCreatedRenamedAndDeleted()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			await Server.AddPersonAsync("Bob", "bob", "secret");
			var (ann, annAgent) = await ConnectAsync("ann");
			var (_, bobAgent) = await ConnectAsync("bob");

			// The manager lists both devices paired in this test.
			var pairedClients = await PairedClientsManager.CreateAsync(ann);
			Assert.Equal(2, pairedClients.PairedClients.Count);
			await pairedClients.DeletePairedClientAsync(pairedClients.PairedClients.Single(c => c.Id == bobAgent.PairedClientId));
			Assert.Equal(annAgent.PairedClientId, Assert.Single(await annAgent.GetPairedClientsAsync()).Id);
			// The deleted device's session is gone: its next poll ends it.
			await Record.ExceptionAsync(() => bobAgent.WaitForChangesRoundtripAsync());
			Assert.False(bobAgent.IsSessionActive);

			var grants = ApiAccessGrantsManager.Create(ann);
			// The grants manager loads after Create, so it is polled until it is no longer busy.
			while (grants.IsBusy)
				await Task.Delay(10);
			await grants.CreateApiAccessGrantAsync(Guid.NewGuid(), "Reports");
			await grants.RenameApiAccessGrantAsync(grants.ApiAccessGrants.Single(), "Billing");
			// The rename reaches the server and is read back through the agent.
			Assert.Equal("Billing", Assert.Single(await annAgent.GetApiAccessGrantsAsync()).Name);
			await grants.DeleteApiAccessGrantAsync(grants.ApiAccessGrants.Single());
			Assert.Empty(await annAgent.GetApiAccessGrantsAsync());
			Assert.Empty(grants.ApiAccessGrants);
		}

		[Fact]
		public async Task ResetSynchronizationReloadsTheServersFrame()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			var (ann, agent) = await ConnectAsync("ann");
			Guid kept = Guid.NewGuid(), strayed = Guid.NewGuid();
			// One item reaches the server through the proxy.
			await ann.WrapTarget.ApplyChangeSetAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [kept] = new Item("Kept") }));
			// The local registrar alone gets a stray item and the deletion of the kept one, so the
			// local state diverges from the server's.
			await agent.Registrar.ApplyChangesAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [strayed] = new Item("Local only") }, deleteItems: new[] { kept }));

			// The reset returns the server's frame, and the local snapshot must match it
			// afterwards.
			var frame = await agent.ResetSynchronizationAsync();

			Assert.Equal(new[] { kept }, frame.Items.Keys);
			Assert.Equal(new[] { kept }, (await agent.SnapshotAsync()).Items.Keys);
		}

		[Fact]
		public async Task ChangesMadeWithoutASessionAreSentWhenItStarts()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret", isAdmin: true);
			var (_, first) = await ConnectAsync("ann");
			var core = await new Core().StartFlowStackAsync();
			// A second device for the same person, paired but with no session yet.
			var second = await core.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = Server.Url }));
			Agents.Add(second);
			await second.PairWithServerAsync("ann", "secret", "Phone", ClientType.Solo);
			var item = Guid.NewGuid();
			// Sent before any session exists, the change must be held until StartSessionAsync.
			await second.SendChangeApplicationAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [item] = new Item("Offline") }));

			await second.StartSessionAsync(false);
			// The first device sees the offline change after its round trip.
			await first.WaitForChangesRoundtripAsync();

			Assert.Equal("Offline", (await first.SnapshotAsync()).Items[item].Name);
		}

		[Theory]
		[InlineData("team.gsxdb")]
		[InlineData("team.gsjdb")]
		public async Task AReopenedTeamDatabaseStartsItsSessionWithTheSavedPairing(string name)
		{
			var annId = await Server.AddPersonAsync("Ann", "ann", "secret");
			var (ann, first) = await ConnectAsync("ann");
			var superseded = false;
			// Set when the server replaces this agent's session.
			first.SessionSuperseded += (sender, e) => superseded = true;
			// A separate temporary folder, removed at the end of the test.
			var path = Path.Combine(Directory.CreateTempSubdirectory("allevik").FullName, name);
			var xml = name.EndsWith(".gsxdb");
			using (var accessor = new FileAccessor(path))
			{
				accessor.AcquireLock();
				// Saved without a password, and the file keeps the agent's pairing.
				await (xml ? FlatFile.SaveAsXmlAsync(accessor, ann) : FlatFile.SaveAsJsonAsync(accessor, ann));
			}

			using (var accessor = new FileAccessor(path))
			{
				accessor.AcquireLock();
				var core = await new Core().StartFlowStackAsync();
				var config = new ClientProxyConfiguration(null) { AwayOnIdle = false };
				var loaded = xml ? await FlatFile.LoadXmlAsync(accessor, core, config) : await FlatFile.LoadJsonAsync(accessor, core, config);
				// The loaded proxy's listener yields the team agent restored from the file, and
				// the agent is registered for cleanup.
				var agent = await loaded.ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>();
				Agents.Add(agent);
				await agent.StartSessionAsync(false);
				Assert.True(agent.IsSessionActive);
				// The restored pairing belongs to the same person as the saved one.
				Assert.Equal(annId, agent.PersonId);
			}
			// The reopened copy's session replaces the first one's.
			await Record.ExceptionAsync(() => first.WaitForChangesRoundtripAsync());
			Assert.True(superseded);
			// Removes the separate folder, since it lies outside any other cleanup.
			Directory.Delete(Path.GetDirectoryName(path), true);
		}

		[Fact]
		public async Task AChangeSetTheServerRefusesIsReportedWithItsReason()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret");
			var (_, agent) = await ConnectAsync("ann");
			ChangesApplicationRejectedEventArgs rejected = null;
			agent.ChangesApplicationRejected += (sender, e) => rejected = e;

			// Deleting an item id the server has never seen is refused. The call throws, and the
			// event carries the reason.
			await Assert.ThrowsAsync<ChangeSetRejectedException>(() => agent.SendChangeApplicationAsync(new ChangeSet(deleteItems: new[] { Guid.NewGuid() })));

			Assert.Equal(ChangeSetRejectionReason.CannotDeleteNonExistentItem, rejected.Reason);
		}

		[Fact]
		public async Task PairingIsRefusedWithAWrongPassword()
		{
			await Server.AddPersonAsync("Ann", "ann", "secret");
			var agent = new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = Server.Url });

			// A wrong password yields Credentials, and the agent stays unpaired.
			var refused = await Assert.ThrowsAsync<ClientErrorException>(() => agent.PairWithServerAsync("ann", "guess", "Laptop", ClientType.Solo));

			Assert.Equal(ClientError.Credentials, refused.ClientError);
			Assert.Null(agent.PairedClientId);
		}

		[Fact]
		public async Task OnboardingRefusesToCreateASubscriptionWhileUnpaid()
		{
			// Uses a random address so that repeated sign-ups never collide.
			var onboarding = BindableTeamOnboarding.Create(o => o, new Uri("http://127.0.0.1/"), null, SerializationType.Json, null, Server.Url, ClientType.Solo);
			await onboarding.SignUpAsync("Ann", $"{Guid.NewGuid()}@example.com", "Acme", "pw", "pw");
			await onboarding.CheckConfirmationAsync();

			// Creating the subscription before payment fails with a titled functional error and
			// leaves Status null.
			var refused = await Assert.ThrowsAsync<FunctionalException>(() => onboarding.CreateSubscriptionAsync("Acme", "acme", "Ann", "ann", "pw", "pw", "Laptop"));

			Assert.Equal(Text.TeamOnboardingCreateSubscriptionFailed, refused.Title);
			Assert.Null(onboarding.Status);
		}
	}
}
