/*
 * Checks three importers of older data against one shared expectation, AssertConverted.
 * DiliosConverter reads an XML file and ArtemisConverter a SQL CE database. Each writes a new XML
 * database file, whose frame SavedFrame reads back, and each must refuse a source that carries a
 * client access key. GorgoConverter instead signs in to a local LegacyServer serving JSON data and
 * replaces a paired team's data through a ClientProxy. It reports status and progress as it goes,
 * and a refused sign-in must leave the team's data untouched.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Allevik.Client;
using Allevik.Client.Legacy;
using Allevik.Entities;
using Allevik.Platform;
using Allevik.Platform.IO;
using Allevik.Transport;
using LegacyService;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Allevik.Tests
{
	public class LegacyTests
	{
		/// <summary>
		/// A new Guid in N format makes each call give a distinct file name under the system
		/// temporary folder.
		/// </summary>
		private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

		// The saved file's frame, read back as the loader reads it.
		private static Frame SavedFrame(string path) => Frame.Deserialize(XDocument.Load(path).Descendants(XName.Get("frame", Frame.XmlNamespaceUri)).Single());

		// Two tasks with custom values, times, notes and interest dates become items, attribute
		// values, periods and interests of the importing user.
		private static void AssertConverted(Frame frame, Guid? sourceItem = null, int people = 1)
		{
			// The file converters create only the importing user, hence the default of one person;
			// the service import passes two.
			Assert.Equal(people, frame.People.Count);
			var person = frame.People.First(p => p.Value.Name == "Ann");
			var report = frame.Items.Single(i => i.Value.Name == "Report");
			Assert.Equal("Quarterly", report.Value.Notes);
			Assert.Contains(frame.Items, i => i.Value.Name == "Call");
			// The custom field becomes an attribute, and the task's value for it becomes an
			// attribute value keyed by attribute id and item id.
			var client = frame.Attributes.Single(a => a.Value.Name == "Client").Key;
			Assert.Equal("Acme", frame.AttributeValues[new AttributeObjectCompositeKey(client, report.Key)]);
			// Only a task with an estimate, due date or completion gets an interest.
			var interest = Assert.Single(frame.Interests).Value;
			Assert.Equal(report.Key, interest.ItemId);
			// The sources give the estimate in different forms: the text 01:30:00, and the number
			// 5400 in the SQL and JSON data. 5400 / 60 = 90, so every converter must read that
			// number as seconds.
			Assert.Equal(TimeSpan.FromMinutes(90), interest.CorrelatedEntity.Estimate);
			Assert.Equal(new DateTime(2024, 5, 10, 0, 0, 0, DateTimeKind.Utc), interest.CorrelatedEntity.Due);
			// The service data has four segments, and the fourth has equal start and end. A count
			// of three therefore also shows that a zero-length segment is not imported.
			Assert.Equal(3, frame.Periods.Count);
			var draft = frame.Periods.Values.Single(p => p.CorrelatedEntity.Notes == "draft");
			Assert.Equal((report.Key, person.Key), (draft.ItemId, draft.PersonId));
			Assert.Equal(new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc), draft.CorrelatedEntity.Start);
			Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), draft.CorrelatedEntity.End);
			// Only the SQL CE test passes a task id, to check that the converted item keeps the
			// source Guid as its key.
			if (sourceItem.HasValue)
				Assert.Equal(sourceItem, report.Key);
		}

		[Fact]
		public async Task DiliosXmlBecomesADatabaseAndAPairedProfileIsRefused()
		{
			string source = TempPath(".gsc2"), target = TempPath(".gsxdb");
			File.WriteAllText(source, @"<config><profile name='Work'><customField name='Client'>Who pays</customField>
<task name='Report' estimate='01:30:00' due='2024-05-10T00:00:00Z'>Quarterly<customValue name='Client' value='Acme'/>
<time start='2024-05-01T09:00:00Z' end='2024-05-01T10:00:00Z'>draft</time><time start='2024-05-02T09:00:00Z' end='2024-05-02T09:30:00Z'/></task>
<task name='Call'><time start='2024-05-03T09:00:00Z' end='2024-05-03T09:10:00Z'/></task></profile></config>");
			// The importing user's name is passed in, because the XML source holds no people of
			// its own.
			await DiliosConverter.ConvertDatabaseAsync(source, "Ann", new FileAccessor(target), SerializationType.Xml);
			var frame = SavedFrame(target);
			AssertConverted(frame);
			// The profile becomes the only enumeration value, and every item gets an attribute
			// value pointing to it.
			var profile = frame.EnumerationValues.Single().Value;
			Assert.Equal("Work", profile.CorrelatedEntity.Name);
			Assert.True(frame.Items.Keys.All(i => (Guid)frame.AttributeValues[new AttributeObjectCompositeKey(profile.AttributeId, i)] == frame.EnumerationValues.Single().Key));

			// A profile with a clientAccessKey counts as paired, so converting it must throw
			// FunctionalException.
			File.WriteAllText(source, $"<config><profile name='Work' clientAccessKey='{Guid.NewGuid()}'/></config>");
			await Assert.ThrowsAsync<FunctionalException>(() => DiliosConverter.ConvertDatabaseAsync(source, "Ann", new FileAccessor(TempPath(".gsxdb")), SerializationType.Xml));
		}

		[Fact]
		public async Task ArtemisDatabaseBecomesADatabaseAndAPairedOneIsRefused()
		{
			string source = TempPath(".gsdb"), target = TempPath(".gsxdb");
			Guid client = Guid.NewGuid(), report = Guid.NewGuid(), call = Guid.NewGuid();
			// SQL CE keeps local times.
			string L(int day, int hour, int minute) => new DateTime(2024, 5, day, hour, minute, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
			using (var sqlite = new SqliteConnection("Data Source=" + source))
			{
				sqlite.Open();
				var command = sqlite.CreateCommand();
				// Estimate 5400 gives the ninety-minute interest. The second task has only nulls,
				// so it gets no interest, and its one time row becomes the third period.
				command.CommandText = $@"CREATE TABLE Settings (ClientAccessKey uniqueidentifier);
CREATE TABLE CustomFields (Id uniqueidentifier, Name nvarchar(100), Notes ntext);
CREATE TABLE Tasks (Id uniqueidentifier, Name nvarchar(100), Notes ntext, Estimate int, Due datetime, Complete datetime);
CREATE TABLE CustomValues (CustomFieldId uniqueidentifier, TaskId uniqueidentifier, Value ntext);
CREATE TABLE Times (Id uniqueidentifier, TaskId uniqueidentifier, Start datetime, End datetime, Notes ntext);
INSERT INTO Settings VALUES (NULL);
INSERT INTO CustomFields VALUES ('{client}', 'Client', 'Who pays');
INSERT INTO Tasks VALUES ('{report}', 'Report', 'Quarterly', 5400, '{L(10, 0, 0)}', NULL), ('{call}', 'Call', NULL, NULL, NULL, NULL);
INSERT INTO CustomValues VALUES ('{client}', '{report}', 'Acme');
INSERT INTO Times VALUES ('{Guid.NewGuid()}', '{report}', '{L(1, 9, 0)}', '{L(1, 10, 0)}', 'draft'),
 ('{Guid.NewGuid()}', '{report}', '{L(2, 9, 0)}', '{L(2, 9, 30)}', NULL), ('{Guid.NewGuid()}', '{call}', '{L(3, 9, 0)}', '{L(3, 9, 10)}', NULL);";
				command.ExecuteNonQuery();
			}
			// One connection string serves both conversions, and each conversion gets a new
			// connection.
			var connection = new SqlCeConnectionStringBuilder { DataSource = source }.ConnectionString;
			await ArtemisConverter.ConvertDatabaseAsync(new DatabaseConnection(new SqlCeConnection(connection)), "Ann", new FileAccessor(target), SerializationType.Xml);
			AssertConverted(SavedFrame(target), report);

			using (var sqlite = new SqliteConnection("Data Source=" + source))
			{
				sqlite.Open();
				var command = sqlite.CreateCommand();
				// A non-null ClientAccessKey marks the database as paired, so the second
				// conversion must throw.
				command.CommandText = $"UPDATE Settings SET ClientAccessKey = '{Guid.NewGuid()}'";
				command.ExecuteNonQuery();
			}
			await Assert.ThrowsAsync<FunctionalException>(() => ArtemisConverter.ConvertDatabaseAsync(new DatabaseConnection(new SqlCeConnection(connection)), "Ann", new FileAccessor(TempPath(".gsxdb")), SerializationType.Xml));
		}

		[Fact]
		public async Task LegacyServiceDataReplacesTheTeamsData()
		{
			using var team = new TeamServer();
			var ann = await team.AddPersonAsync("Ann", "ann", "pw", true);
			var agent = new TeamAgentTransactor(new TeamAgentTransactorParameters { Url = team.Url });
			await agent.PairWithServerAsync("ann", "pw", "Test", ClientType.Solo);
			await (await new Core().StartFlowStackAsync()).ConnectAsync(agent);
			await agent.StartSessionAsync(false);
			// The proxy gives the converter the team connection and the admin person's id, and
			// that id must survive the import.
			var proxy = await ClientProxy.CreateAsync(agent, new ClientProxyConfiguration(null) { PersonId = ann, UserMode = UserMode.Multiple, AwayOnIdle = false });
			// This old data on the server must be replaced by a successful import and left in
			// place by a failed one.
			await agent.SendChangeApplicationAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [Guid.NewGuid()] = new Item("Old") }, createOrUpdatePeople: new Dictionary<Guid, Person> { [Guid.NewGuid()] = new Person("Old") }));

			var data = TempPath(".json");
			// People, fields and tasks are linked by numeric ids, assignments and segments name a
			// task and a user, and supervision is given as id lists on both sides.
			File.WriteAllText(data, @"{""Logins"": {""ann"": ""secret""},
""Users"": [{""Id"": 1, ""Name"": ""Ann"", ""Login"": ""Ann"", ""Admin"": true, ""Enabled"": true, ""SuperviseeIds"": [2]}, {""Id"": 2, ""Name"": ""Bob"", ""Login"": ""bob"", ""Enabled"": true, ""SupervisorIds"": [1]}],
""CustomFields"": [{""Id"": 7, ""Name"": ""Client"", ""Notes"": ""Who pays""}],
""Tasks"": [{""Id"": 10, ""Name"": ""Report"", ""Notes"": ""Quarterly"", ""CustomValues"": [{""CustomFieldId"": 7, ""Value"": ""Acme""}]}, {""Id"": 11, ""Name"": ""Call""}],
""Assignments"": [{""Id"": 1, ""TaskId"": 10, ""UserId"": 1, ""Estimate"": 5400, ""Due"": ""5/10/2024 12:00:00 AM UTC""}],
""TimeSegments"": [{""TaskId"": 10, ""UserId"": 1, ""Start"": ""5/1/2024 9:00:00 AM UTC"", ""End"": ""5/1/2024 10:00:00 AM UTC"", ""Notes"": ""draft""},
 {""TaskId"": 10, ""UserId"": 1, ""Start"": ""5/2/2024 9:00:00 AM UTC"", ""End"": ""5/2/2024 9:30:00 AM UTC""}, {""TaskId"": 11, ""UserId"": 2, ""Start"": ""5/3/2024 9:00:00 AM UTC"", ""End"": ""5/3/2024 9:10:00 AM UTC""},
 {""TaskId"": 11, ""UserId"": 2, ""Start"": ""5/3/2024 9:00:00 AM UTC"", ""End"": ""5/3/2024 9:00:00 AM UTC""}]}");
			using var legacy = new LegacyServer(data);
			// IsPrivatelyHosted together with PrivateHostingUrl sends the converter to the local
			// LegacyServer.
			var converter = GorgoConverter.Create(proxy);
			converter.IsPrivatelyHosted = true;
			converter.PrivateHostingUrl = legacy.Url;
			converter.UserLogin = "ann";
			var moves = new List<(string, double?)>();
			// The list is locked so that handlers raised on other threads cannot add to it at the
			// same time; each raise records the current status and progress as a pair.
			converter.PropertyChanged += (s, e) => { lock (moves) moves.Add((converter.Status, converter.Progress)); };

			// A refused sign-in changes nothing.
			await Assert.ThrowsAsync<FunctionalException>(() => converter.ConvertAsync("wrong"));
			// The frame read back from the server still holds the old item.
			Assert.Contains((await agent.ResetSynchronizationAsync()).Items.Values, i => i.Name == "Old");

			await converter.ConvertAsync("secret");
			var frame = await agent.ResetSynchronizationAsync();
			Assert.Equal(new[] { "Ann", "Bob" }, frame.People.Values.Select(p => p.Name).OrderBy(n => n));
			// The importing person keeps the id from pairing rather than getting a new one.
			Assert.Equal(ann, frame.People.Single(p => p.Value.Name == "Ann").Key);
			AssertConverted(frame, people: 2);
			var bob = frame.People.Single(p => p.Value.Name == "Bob").Key;
			// Logins and supervision links are carried over too: the second person's login comes
			// back, and its supervisor list holds the admin's id.
			Assert.Equal("bob", await agent.GetPersonLoginAsync(bob));
			Assert.Equal(new[] { ann }, (await agent.GetPersonSupervisionAsync(bob)).SupervisorIds);
			// At least one progress value strictly between 0 and 1, and more than five distinct
			// statuses, show the converter reports its steps; both must be null again once it is
			// done.
			Assert.Contains(moves, m => m.Item2 > 0 && m.Item2 < 1);
			Assert.True(moves.Select(m => m.Item1).Distinct().Count() > 5);
			Assert.Equal((null, null), (converter.Status, converter.Progress));
		}
	}
}
