/*
 * Reads a Dilios XML database into an in-memory Frame and writes it out as an Allevik flat file.
 * GetDiliosFrame deserializes the XML and rejects paired profiles. It then turns profiles into
 * values of one enumeration attribute, custom fields into attributes, and tasks into items, with
 * task dates and time entries becoming interests and periods, all tied to one newly created
 * person. ConvertDatabaseAsync loads that frame into a new Core flow stack, connects as that
 * person, creates views, saves as XML or JSON, and disconnects.
 */
using Allevik.Client.Localization;
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy
{
    /// <summary>
    /// Provides static methods that aid in the process of interpreting the data collected
    /// from a Dilios "FormattedDatabase" actual (not backup) file and for creating a cqdb file from it.
    /// </summary>
    public static class DiliosConverter
    {
        /// <summary>
        /// Asynchronously converts the formatted database from Dilios.
        /// </summary>
        /// <param name="diliosFormattedDatabase">The dilios formatted database.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="allevikDatabaseFileAccessor">The allevik database file accessor.</param>
        /// <param name="serializationType">Type of the serialization.</param>
        public async static Task ConvertDatabaseAsync(string diliosFormattedDatabase, string userName, FileAccessorBase allevikDatabaseFileAccessor, SerializationType serializationType)
        {
            var frame = GetDiliosFrame(diliosFormattedDatabase, userName);

            var transactor = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);

            // The whole frame goes in as a single initialization change set, before any proxy
            // exists to read it.
            await transactor.ApplyChangesAsync(frame.ToInitializationChangeSet(), false).ConfigureAwait(false);

            // GetDiliosFrame puts exactly one person in the frame, so First() is the user named by
            // userName.
            var proxy = await ClientProxy.CreateAsync(transactor, new ClientProxyConfiguration { PersonId = frame.People.First().Key, UserMode = UserMode.Single }).ConfigureAwait(false);

            await DatabaseInitializers.CreateCommonViewsAsync(proxy).ConfigureAwait(false);
            // The "Profiles" view is built over the first attribute in the frame; GetDiliosFrame
            // adds the profile attribute before any custom-field attribute.
            await DatabaseInitializers.CreateEnumerationValueView(proxy, "Profiles", frame.Attributes.First().Key).ConfigureAwait(false);

            if (serializationType == SerializationType.Xml)
                await FlatFile.SaveAsXmlAsync(allevikDatabaseFileAccessor, proxy, false).ConfigureAwait(false);
            else
                await FlatFile.SaveAsJsonAsync(allevikDatabaseFileAccessor, proxy, false).ConfigureAwait(false);

            // Disconnect runs only after the save completes; an exception in any earlier step
            // skips it.
            await proxy.DisconnectAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Deserializes a dilios formatted database into a Allevik Frame.
        /// </summary>
        /// <param name="diliosFormattedDatabase">The dilios formatted database.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns>Frame.</returns>
        /// <exception cref="Allevik.Client.Legacy.FunctionalException">Thrown when any profile is paired with a client access key.</exception>
        public static Frame GetDiliosFrame(string diliosFormattedDatabase, string userName)
        {
            var serializer = new XmlSerializer(typeof(DiliosObjects.Config));
            DiliosObjects.Config config = null;

            // The XML is read in full and the stream closed before any mapping starts.
            using (var diliosDatabaseStream = (new FileInfo(diliosFormattedDatabase)).OpenRead())
                using (var reader = new StreamReader(diliosDatabaseStream))
                    config = (DiliosObjects.Config)serializer.Deserialize(reader);

            if (config.Profiles.Any(p => p.ClientAccessKey != Guid.Empty))
                throw new FunctionalException(Text.DiliosTaskForcePairingNotAllowedMessage, Text.DiliosTaskForcePairingNotAllowedCaption);

            var personId = Guid.NewGuid();
            var person = new Person(userName);

            var profileAttributeId = Guid.NewGuid();
            var profileAttribute = new Entities.Attribute(Text.DiliosProfileAttributeName, Text.DiliosProfileAttributeNotes, true);

            var correlations = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();
            var attributes = new Dictionary<Guid, Entities.Attribute> { { profileAttributeId, profileAttribute } };
            var correlatedValues = new Dictionary<AttributeObjectCompositeKey, object>();
            var items = new Dictionary<Guid, Item>();
            var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
            var periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();

            foreach (var pp in config.Profiles)
            {
                var pid = Guid.NewGuid();
                // Each profile becomes one enumeration value of the shared profile attribute,
                // keyed by a fresh id that its tasks then point to.
                correlations.Add(pid, new AttributeCorrelation<EnumerationValue>(profileAttributeId, new EnumerationValue(pp.Name)));

                // Custom fields are merged across all profiles by case-insensitive name, so
                // "Owner" and "owner" yield one attribute and the first description seen is kept.
                foreach (var customField in pp.CustomFields)
                    if (!attributes.Any(kv => kv.Value.Name.Equals(customField.Name, StringComparison.OrdinalIgnoreCase)))
                        attributes.Add(Guid.NewGuid(), new Entities.Attribute(customField.Name, customField.Description));

                foreach (var task in pp.Tasks)
                {
                    var itemId = Guid.NewGuid();
                    var item = new Item(task.Name, task.Notes);

                    items.Add(itemId, item);
                    // An item's value for the profile attribute is the correlation id of its
                    // profile, not the profile name.
                    correlatedValues.Add(new AttributeObjectCompositeKey(profileAttributeId, itemId), pid);

                    // Empty or null values are skipped, and the attribute is found by
                    // case-insensitive name among the fields collected so far.
                    foreach (var customValue in task.CustomValues.Where(cv => !string.IsNullOrEmpty(cv.Value)))
                        correlatedValues.Add(new AttributeObjectCompositeKey(attributes.FirstOrDefault(a => a.Value.Name.Equals(customValue.Name, StringComparison.OrdinalIgnoreCase)).Key, itemId), customValue.Value);

                    // A default DateTime marks an absent date; present dates are converted from
                    // local time to UTC.
                    DateTime? completedOn = task.Complete != default(DateTime) ? task.Complete.ToUniversalTime() : (DateTime?)null;
                    DateTime? dueBy = task.Due != default(DateTime) ? task.Due.ToUniversalTime() : (DateTime?)null;
                    // The estimate is a TimeSpan string, e.g. "1:30:00" gives 1.5 hours; a string
                    // TimeSpan.Parse cannot read throws FormatException and ends the conversion.
                    TimeSpan? estimate = !string.IsNullOrEmpty(task.Estimate) ? TimeSpan.Parse(task.Estimate) : (TimeSpan?)null;

                    // An interest is recorded only when the task has at least one of completion,
                    // due date or estimate.
                    if (completedOn.HasValue || dueBy.HasValue || estimate.HasValue)
                        interests.Add(Guid.NewGuid(), new ItemPersonCorrelation<Interest>(itemId, personId, new Interest(completedOn, dueBy, estimate)));

                    // Each time entry becomes its own period, with end time passed before start
                    // time to the Period constructor.
                    foreach (var time in task.Times)
                        periods.Add(Guid.NewGuid(), new ItemPersonCorrelation<Period>(itemId, personId, new Period(time.EndTime.ToUniversalTime(), time.StartTime.ToUniversalTime(), time.Notes)));
                }
            }
            // The frame holds a single person and an empty trailing Guid array.
            return new Frame(attributes, correlatedValues, correlations, interests, items, new Dictionary<Guid, Person> { { personId, person } }, periods, new Guid[0]);
        }
    }
}
