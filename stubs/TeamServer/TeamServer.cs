// Stand-in for the team server that Allevik.Transport.TeamAgentTransactor talks to: plain HTTP and JSON on a free loopback port, the data kept in a 001 Core.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Entities;
using Allevik.Transport;
using Newtonsoft.Json.Linq;

namespace Allevik.Transport
{
	/// <summary>
	/// One team: its data, its people's logins and rights, the paired devices and their sessions, and
	/// each accepted change set numbered in order, for the clients to poll.
	/// </summary>
	public sealed class TeamServer : IDisposable
	{
		private class Member
		{
			public string Login, Password;
			public bool IsEnabled = true, IsAdmin;
			public HashSet<Guid> SuperviseeIds = new HashSet<Guid>();
		}

		private class SessionEndedException : Exception { }

		private readonly Core core = new Core();
		private readonly HttpListener listener = new HttpListener();
		private readonly SemaphoreSlim gate = new SemaphoreSlim(1);
		private readonly List<(int Sequence, ChangeSet ChangeSet)> changes = new List<(int, ChangeSet)>();
		private readonly Dictionary<Guid, Member> members = new Dictionary<Guid, Member>();
		private readonly List<PairedClientDescription> pairedClients = new List<PairedClientDescription>();
		private readonly Dictionary<string, Guid> sessions = new Dictionary<string, Guid>();
		private readonly Dictionary<Guid, string> timingControlSessions = new Dictionary<Guid, string>();
		private readonly List<(ApiAccessGrantDescription Grant, Guid PersonId)> apiAccessGrants = new List<(ApiAccessGrantDescription, Guid)>();
		private Permissions permissions = new Permissions();

		public TeamServer()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			_ = ListenAsync();
		}

		public string Url { get; }

		public void Dispose() => listener.Close();

		/// <summary>
		/// Adds a person to the team's data with a login and password.
		/// </summary>
		public async Task<Guid> AddPersonAsync(string name, string login, string password, bool isAdmin = false)
		{
			var personId = Guid.NewGuid();
			await gate.WaitAsync();
			try
			{
				await ApplyAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [personId] = new Person(name) }));
				members[personId] = new Member { Login = login, Password = password, IsAdmin = isAdmin };
			}
			finally
			{
				gate.Release();
			}
			return personId;
		}

		/// <summary>
		/// People added by change sets get their id as login, enabled and without a password.
		/// </summary>
		private Member GetMember(Guid personId) => members.TryGetValue(personId, out var member) ? member : members[personId] = new Member { Login = personId.ToString() };

		private async Task<int> ApplyAsync(ChangeSet changeSet)
		{
			await core.ApplyChangesAsync(changeSet);
			changes.Add((changes.Count + 1, changeSet));
			return changes.Count;
		}

		private static void Require(bool condition, ClientError clientError)
		{
			if (!condition)
				throw new ClientErrorException(clientError);
		}

		private async Task ListenAsync()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = AnswerAsync(context);
			}
		}

		/// <summary>
		/// One request at a time: a refusal is 403 with its client error, a rejected change set 409
		/// with its reason, an unknown session 410.
		/// </summary>
		private async Task AnswerAsync(HttpListenerContext context)
		{
			string answer;
			await gate.WaitAsync();
			try
			{
				var request = TeamJson.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
				answer = TeamJson.Serialize(await AnswerAsync(context.Request.Url.AbsolutePath.Trim('/'), request, context.Request.Headers));
			}
			catch (Exception ex)
			{
				context.Response.StatusCode = ex is ClientErrorException ? 403 : ex is ChangeSetRejectedException ? 409 : ex is SessionEndedException ? 410 : 500;
				answer = TeamJson.Serialize(ex is ClientErrorException clientError ? new { Error = clientError.ClientError } : ex is ChangeSetRejectedException rejected ? new { rejected.Reason, rejected.Message } : null);
			}
			finally
			{
				gate.Release();
			}
			var body = Encoding.UTF8.GetBytes(answer);
			context.Response.ContentType = "application/json";
			await context.Response.OutputStream.WriteAsync(body);
			context.Response.Close();
		}

		private async Task<object> AnswerAsync(string operation, JToken request, NameValueCollection headers)
		{
			if (operation == "pair")
				return await PairAsync(request);
			if (operation == "session")
				return await StartSessionAsync(headers["Client"]);

			if (headers["Session"] is not string session || !sessions.TryGetValue(session, out var pairedClientId))
				throw new SessionEndedException();
			var personId = pairedClients.Single(c => c.Id == pairedClientId).PersonId;
			var isAdmin = GetMember(personId).IsAdmin;
			var id = (Guid?)request["Id"] ?? (Guid?)request["PersonId"] ?? default;
			switch (operation)
			{
				case "poll":
					return new { Changes = changes.Skip((int)request["Since"]).Select(c => new { c.Sequence, c.ChangeSet }), State = GetState(personId, session) };
				case "apply":
					return new { Sequence = await ApplyAsync(request["ChangeSet"].To<ChangeSet>()) };
				case "frame":
					return new { Sequence = changes.Count, Frame = await core.SnapshotAsync() };
				case "timing":
					timingControlSessions[personId] = session;
					return null;
				case "disconnect":
					sessions.Remove(session);
					return null;
				case "getPerson":
					Require(isAdmin, ClientError.PermissionRequired);
					var member = GetMember(id);
					return new { member.Login, member.IsEnabled, Supervision = new Supervision { SuperviseeIds = member.SuperviseeIds.ToArray(), SupervisorIds = members.Where(m => m.Value.SuperviseeIds.Contains(id)).Select(m => m.Key).ToArray() } };
				case "setPerson":
					Require(isAdmin, ClientError.PermissionRequired);
					SetPerson(id, request);
					return null;
				case "permissions":
					Require(isAdmin, ClientError.PermissionDenied);
					permissions = request.To<Permissions>();
					return null;
				case "ownPassword":
					Require(GetMember(personId).Password == (string)request["OldPassword"], ClientError.WrongPassword);
					GetMember(personId).Password = (string)request["NewPassword"];
					return null;
				case "pairedClients":
					return pairedClients.Where(c => isAdmin || c.PersonId == personId).ToArray();
				case "deletePairedClient":
					var pairedClient = pairedClients.Single(c => c.Id == id);
					Require(isAdmin || pairedClient.PersonId == personId, ClientError.PermissionRequired);
					pairedClients.Remove(pairedClient);
					foreach (var ended in sessions.Where(s => s.Value == id).ToList())
						sessions.Remove(ended.Key);
					return null;
				case "apiAccessGrants":
					return apiAccessGrants.Where(g => g.PersonId == personId).Select(g => g.Grant).ToArray();
				case "createApiAccessGrant":
					apiAccessGrants.Add((new ApiAccessGrantDescription { Id = id, Name = (string)request["Name"] }, personId));
					return null;
				case "renameApiAccessGrant":
					apiAccessGrants.Single(g => g.Grant.Id == id && g.PersonId == personId).Grant.Name = (string)request["Name"];
					return null;
				case "deleteApiAccessGrant":
					apiAccessGrants.RemoveAll(g => g.Grant.Id == id && g.PersonId == personId);
					return null;
			}
			throw new ClientErrorException(ClientError.VersionMismatch);
		}

		/// <summary>
		/// The pairing comes with the team's frame and the person's standing, as a session start does.
		/// </summary>
		private async Task<object> PairAsync(JToken request)
		{
			var (personId, member) = members.FirstOrDefault(m => m.Value.Login == (string)request["Login"]);
			Require(member != null, ClientError.Credentials);
			Require(member.Password != null, ClientError.PasswordMissing);
			Require(member.Password == (string)request["Password"], ClientError.Credentials);
			Require(member.IsEnabled, ClientError.AccessDenied);
			var pairedClient = new PairedClientDescription { Id = Guid.NewGuid(), Name = (string)request["Name"], PersonId = personId };
			pairedClients.Add(pairedClient);
			return new { PairedClient = pairedClient, Sequence = changes.Count, Frame = await core.SnapshotAsync(), State = GetState(personId, null) };
		}

		/// <summary>
		/// A new session replaces the device's earlier one, and takes timing control for its person
		/// when no live session holds it.
		/// </summary>
		private async Task<object> StartSessionAsync(string pairedClientId)
		{
			var pairedClient = pairedClients.SingleOrDefault(c => c.Id.ToString() == pairedClientId);
			Require(pairedClient != null && GetMember(pairedClient.PersonId).IsEnabled, ClientError.AccessDenied);
			foreach (var replaced in sessions.Where(s => s.Value == pairedClient.Id).ToList())
				sessions.Remove(replaced.Key);
			var session = Guid.NewGuid().ToString();
			sessions[session] = pairedClient.Id;
			if (!timingControlSessions.TryGetValue(pairedClient.PersonId, out var holder) || !sessions.ContainsKey(holder))
				timingControlSessions[pairedClient.PersonId] = session;
			return new { Session = session, pairedClient.PersonId, Sequence = changes.Count, Frame = await core.SnapshotAsync(), State = GetState(pairedClient.PersonId, session) };
		}

		private void SetPerson(Guid personId, JToken request)
		{
			var member = GetMember(personId);
			if (request["Login"] != null)
			{
				Require(!members.Any(m => m.Key != personId && m.Value.Login == (string)request["Login"]), ClientError.DuplicateLogin);
				member.Login = (string)request["Login"];
			}
			member.Password = (string)request["Password"] ?? member.Password;
			member.IsEnabled = (bool?)request["IsEnabled"] ?? member.IsEnabled;
			member.IsAdmin = (bool?)request["IsAdmin"] ?? member.IsAdmin;
			if (request["Supervision"]?.To<Supervision>() is Supervision supervision)
			{
				member.SuperviseeIds = supervision.SuperviseeIds.ToHashSet();
				foreach (var other in members.Values)
					other.SuperviseeIds.Remove(personId);
				foreach (var supervisorId in supervision.SupervisorIds)
					GetMember(supervisorId).SuperviseeIds.Add(personId);
			}
		}

		/// <summary>
		/// What a session learns of its person's standing with each answer; the supervisees are
		/// extrapolated through the supervisees' own.
		/// </summary>
		private object GetState(Guid personId, string session)
		{
			var superviseeIds = new HashSet<Guid>();
			var next = new Queue<Guid>(new[] { personId });
			while (next.Count > 0)
				foreach (var superviseeId in GetMember(next.Dequeue()).SuperviseeIds)
					if (superviseeIds.Add(superviseeId))
						next.Enqueue(superviseeId);
			superviseeIds.Remove(personId);
			return new
			{
				AdminIds = members.Where(m => m.Value.IsAdmin).Select(m => m.Key).ToArray(),
				ExtrapolatedSuperviseeIds = superviseeIds.ToArray(),
				HasTimingControl = timingControlSessions.TryGetValue(personId, out var holder) && holder == session,
				Permissions = permissions
			};
		}
	}
}
