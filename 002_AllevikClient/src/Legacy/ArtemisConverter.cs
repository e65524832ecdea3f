using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Allevik.Entities;
using Allevik.IO;

using Attribute = Allevik.Entities.Attribute;

namespace Allevik.Client.Legacy
{
	public static class ArtemisConverter
	{
		/// <summary>
		/// Converts an Artemis server database to the local flat file format.
		/// </summary>
		/// <param name="artemisDatabaseConnection">The connection to the Artemis database from which to convert.</param>
		/// <param name="userName">The user name to associate with imported records.</param>
		/// <param name="allevikDatabaseFileAccessor">An accessor for reading and writing the Allevik database to which to convert.</param>
		/// <param name="serializationType">Determines whether to write the converted database as XML or JSON.</param>
		public static async Task ConvertDatabaseAsync(
			IDatabaseConnection artemisDatabaseConnection,
			string userName,
			FileAccessorBase allevikDatabaseFileAccessor,
			SerializationType serializationType)
		{
			// Execute.
			var artemisFrame = await GetArtemisFrameAsync(artemisDatabaseConnection, userName);
			// The converted frame is applied as one initialization change set on a fresh
			// transactor, then read back through a single-user proxy so the saved file has the
			// same shape as a normally created local database.
			var transactor = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);
			await transactor.ApplyChangesAsync(artemisFrame.ToInitializationChangeSet()).ConfigureAwait(false);
			var proxy = await ClientProxy.CreateAsync(
				transactor,
				new ClientProxyConfiguration
				{
					PersonId = artemisFrame.People.First().Key,
					UserMode = UserMode.Single,
				}).ConfigureAwait(false);
			// The common views are added before saving so that they are written into the file
			// along with the converted data.
			await DatabaseInitializers.CreateCommonViewsAsync(proxy).ConfigureAwait(false);
			if (serializationType == SerializationType.Xml)
				await FlatFile.SaveAsXmlAsync(allevikDatabaseFileAccessor, proxy).ConfigureAwait(false);
			else
				await FlatFile.SaveAsJsonAsync(allevikDatabaseFileAccessor, proxy).ConfigureAwait(false);
			await proxy.DisconnectAsync().ConfigureAwait(false);
		}

		#region Helpers

		/// <summary>
		/// Reads custom fields, tasks, custom values and times from the source database into one
		/// frame owned by a single new person. Duplicate keys in any table make Dictionary.Add
		/// throw.
		/// </summary>
		private static async Task<Frame> GetArtemisFrameAsync(
			IDatabaseConnection artemisDatabaseConnection,
			string userName)
		{
			// Open the database.
			var wasClosed = !artemisDatabaseConnection.IsOpen;
			// A connection the caller already opened is left open; only one opened here is closed
			// again.
			if (wasClosed)
				await artemisDatabaseConnection.OpenAsync().ConfigureAwait(false);

			// Check to see if this database has already been converted to the new format.
			var clientAccessKeyExistsAsObject = await artemisDatabaseConnection.ExecuteScalarAsync(
				"SELECT COUNT(*) FROM Settings WHERE ClientAccessKey IS NOT NULL").ConfigureAwait(false);
			// The database pairing check; a client access key in Settings means the database is
			// already paired with a server, so conversion is refused before anything is built.
			var clientAccessKeyExists = Convert.ToInt32(clientAccessKeyExistsAsObject) > 0;
			if (clientAccessKeyExists)
				throw new FunctionalException(Localization.Text.ArtemisTaskForcePairingNotAllowedMessage, Localization.Text.ArtemisTaskForcePairingNotAllowedCaption);

			// Create a local person and attributes.
			var personId = Guid.NewGuid();
			var person = new Person(userName);
			var attributes = new Dictionary<Guid, Attribute>();
			foreach (ResultRow row in (await artemisDatabaseConnection.ExecuteQueryAsync("SELECT * FROM CustomFields").ConfigureAwait(false)).Rows)
				attributes.Add(Guid.Parse(row["Id"].ToString()), new Attribute(row["Name"].ConvertToStringDb(), row["Notes"].ConvertToStringDb()));

			// Create items and interests.
			var items = new Dictionary<Guid, Item>();
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
            foreach (ResultRow row in (await artemisDatabaseConnection.ExecuteQueryAsync("SELECT * FROM Tasks").ConfigureAwait(false)).Rows)
			{
				// Create an item.
				var itemId = Guid.Parse(row["Id"].ToString());
				items.Add(
					itemId,
					new Item(
						row["Name"].ConvertToStringDb(),
						row["Notes"].ConvertToStringDb()));

				// Create an interest if estimate, due, or completion are filled out.
				var estimateObject = row["Estimate"];
				var dueObject = row["Due"];
				var completeObject = row["Complete"];
				if (!estimateObject.IsNullDb() || !dueObject.IsNullDb() || !completeObject.IsNullDb())
				{
					// Assign interest values.
					var interest = new Interest();
					if (!estimateObject.IsNullDb())
						interest.Estimate = TimeSpan.FromSeconds(Convert.ToDouble(estimateObject)).ApplyGranularity(TemporalGranularity.Second);
					if (!dueObject.IsNullDb())
						interest.Due = Convert.ToDateTime(dueObject).ToUniversalTime().ApplyGranularity(TemporalGranularity.Second);
					if (!completeObject.IsNullDb())
						interest.Complete = Convert.ToDateTime(completeObject).ToUniversalTime().ApplyGranularity(TemporalGranularity.Second);

					// Add the interest.
					interests.Add(
						Guid.NewGuid(),
						new ItemPersonCorrelation<Interest>(
							itemId,
							personId,
							interest));
				}
			}

			// Create attribute values.
			var attributeValues = new Dictionary<AttributeObjectCompositeKey, object>();
			foreach (ResultRow row in (await artemisDatabaseConnection.ExecuteQueryAsync("SELECT * FROM CustomValues").ConfigureAwait(false)).Rows)
				attributeValues.Add(
					new AttributeObjectCompositeKey(
						Guid.Parse(row["CustomFieldId"].ToString()),
						Guid.Parse(row["TaskId"].ToString())),
					row["Value"].ConvertToStringDb());
			
			// Create periods.
			var periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
			foreach (var row in (await artemisDatabaseConnection.ExecuteQueryAsync("SELECT * FROM Times").ConfigureAwait(false)).Rows)
				periods.Add(
					Guid.Parse(row["Id"].ToString()),
					new ItemPersonCorrelation<Period>(
						Guid.Parse(row["TaskId"].ToString()),
						personId,
						new Period(
							Convert.ToDateTime(row["End"]).ToUniversalTime().ApplyGranularity(TemporalGranularity.Second),
							Convert.ToDateTime(row["Start"]).ToUniversalTime().ApplyGranularity(TemporalGranularity.Second),
							row["Notes"].ConvertToStringDb())));

			// Close the database.
			if (wasClosed)
				artemisDatabaseConnection.Close();

			// Create the frame.
			return new Frame(
				attributes,
				attributeValues,
				new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>(),
				interests,
				items,
                new Dictionary<Guid, Person>
                {
                    { personId, person },
                },
				periods,
				new Guid[0]);
		}

		#endregion
	}
}
