/*
 * Writes a client database, reached through a client proxy, into the XML writer as a single
 * localDatabase element. The root attributes come first: identity, user mode, timing mode, an
 * optional background-save time and an optional throttle. Then come optional settings, team-agent
 * parameters, the change-listener snapshot, gap-detector filters, the default views, the graph
 * configurations grouped by kind, and finally every view tagged by its type. All output goes to
 * the one XmlWriter, so each start element must be matched by an end element in the same order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
        /// <summary>
        /// Saves the database to an XML file format.
        /// </summary>
        /// <param name="writer">The XML writer to save to.</param>
        /// <param name="clientProxy">The client proxy instance for the database to save.</param>
        /// <param name="backgroundSave">Whether the save is a background save.</param>
        private static async Task WriteLocalDatabaseAsync(XmlWriter writer, IClientProxy clientProxy, bool backgroundSave)
        {
            // All data is read through this wrapped target. The gap-detector filters below go one
            // level further, to wrapper.WrapTarget.
            var wrapper = clientProxy.WrapTarget;

            // The root element opened here is closed by the final WriteEndElementAsync. Every
            // attribute must be written before the first child element, because XmlWriter does not
            // allow attributes once child content has started.
            await writer.WriteStartElementAsync(null, "localDatabase",
                LocalDatabaseXmlNamespaceUri).ConfigureAwait(false);
            // The explicit xmlns attribute repeats the same URI as the element's namespace, so the
            // declaration agrees with the element.
            await writer.WriteAttributeStringAsync(null, "xmlns", null,
                LocalDatabaseXmlNamespaceUri).ConfigureAwait(false);
            // The identifiers use SerializeValue rather than ToString. Root attributes use
            // one-letter names, so a reader must match these exact names.
            await writer.WriteAttributeStringAsync(null, "i", null,
                wrapper.DatabaseId.SerializeValue()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "p", null,
                wrapper.PersonId.SerializeValue()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "u", null,
                wrapper.UserMode.ToString()).ConfigureAwait(false);
            // This attribute is present only for background saves, so a reader has to treat "b" as
            // optional. It holds the current UTC time with ApplyGranularity set to second
            // granularity.
            if (backgroundSave)
                await writer.WriteAttributeStringAsync(null, "b",
                    null, DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second).SerializeValue()).ConfigureAwait(false);
            // The Id is cast to the TimingDisplayMode enum and written by its ToString text. An Id
            // with no matching member is written as its number, for example 2 becomes "2".
            await writer.WriteAttributeStringAsync(null, "t",
                null, ((TimingDisplayMode)wrapper.TimingDisplayMode.Id).ToString()).ConfigureAwait(false);
            // The attribute is left out when the throttle is null. This write has no
            // ConfigureAwait(false), so its continuation resumes on the captured context, unlike
            // the other writes.
            if (wrapper.PeriodQuickViewThrottle != null)
                await writer
                    .WriteAttributeStringAsync(null, "pqvt",
                        null, wrapper.PeriodQuickViewThrottle.Value.ToString());

            // The settings are fetched only after all root attributes, because they become child
            // elements.
            var dbSettings = await wrapper.GetDatabaseSettingsAsync().ConfigureAwait(false);

            // When there are no settings, the whole settings element is left out. Each entry
            // becomes an empty s element with k and v attributes, for example key "x" and value
            // "1" give <s k="x" v="1"/>.
            if (dbSettings.Any())
            {
                await writer.WriteStartElementAsync(null, "settings", null).ConfigureAwait(false);
                    
                foreach (var setting in dbSettings)
                {
                    await writer.WriteStartElementAsync(null, "s", null).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "k", null, setting.Key).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "v", null, setting.Value).ConfigureAwait(false);
                        
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                    
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }

            // The registrar is looked up by type on the change listener. Its parameters serialize
            // themselves onto the same writer, at this point among the root's children.
            var teamAgent =
                await
                    wrapper.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>()
                        .ConfigureAwait(false);
            // When no team-agent registrar exists, nothing is written for it.
            if (teamAgent != null)
                await teamAgent.GetParameters().SerializeAsync(writer).ConfigureAwait(false);
            // A snapshot of the change listener is always written, unlike the team-agent
            // parameters, and it comes after them.
            var frame = await wrapper.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            await frame.SerializeAsync(writer).ConfigureAwait(false);
            // A null list writes nothing, but an empty non-null list still writes the empty
            // wrapper element, so a reader can tell the two apart.
            if (wrapper.WrapTarget.GapDetectorIncludeDaysOfWeek != null)
            {
                await writer
                    .WriteStartElementAsync(null, "gapDetectorIncludeDaysOfWeek", null)
                    .ConfigureAwait(false);
                // Each day becomes a d element holding its enum name, for example <d>Monday</d>.
                foreach (
                    DayOfWeek dayOfWeek in
                        wrapper.WrapTarget.GapDetectorIncludeDaysOfWeek)
                    await writer.WriteElementStringAsync(null, "d", null,
                        dayOfWeek.ToString()).ConfigureAwait(false);
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
            // Each time-of-day entry is a pair. Item1 is written as attribute "s" and Item2 as
            // attribute "e", both as ToString text.
            if (wrapper.WrapTarget.GapDetectorIncludeTimesOfDay != null)
            {
                await writer
                    .WriteStartElementAsync(null, "gapDetectorIncludeTimesOfDay", null)
                    .ConfigureAwait(false);
                foreach (
                    var timeOfDay in
                        wrapper.WrapTarget.GapDetectorIncludeTimesOfDay)
                {
                    // Each pair gets its own empty t element, so the order of the pairs is kept in
                    // the output.
                    await writer.WriteStartElementAsync(null, "t", null)
                        .ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "s", null,
                        timeOfDay.Item1.ToString()).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "e", null,
                        timeOfDay.Item2.ToString()).ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
            // The default attribute view is written under "a". Unlike attribute views in the views
            // list, it is written directly under the root.
            if (wrapper.DefaultAttributeView != null)
            {
                await
                    writer.WriteStartElementAsync(null, "a", null)
                        .ConfigureAwait(false);
                await WriteGeneralDataAsync(writer, wrapper.DefaultAttributeView).ConfigureAwait(false);
                await WritePredicateDefinitionAsync(writer, wrapper.DefaultAttributeView).ConfigureAwait(false);
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
            // The default item view goes under "d". This "d" is a child of the root and is
            // separate from the day elements inside gapDetectorIncludeDaysOfWeek.
            if (wrapper.DefaultItemView != null)
            {
                await writer.WriteStartElementAsync(null, "d", null)
                    .ConfigureAwait(false);
                await WriteGeneralDataAsync(writer, wrapper.DefaultItemView).ConfigureAwait(false);
                await WritePredicateDefinitionAsync(writer, wrapper.DefaultItemView).ConfigureAwait(false);
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }

            // The graphConfigs element is always written, even when all five collections are
            // empty. Each configuration is tagged with a letter for the collection it came from: e
            // for enumeration value, i for interest, t for item, r for period and p for person.
            await writer.WriteStartElementAsync(null, "graphConfigs", null)
                .ConfigureAwait(false);
            foreach (IBindableGraphConfiguration bgc in wrapper.EnumerationValueBindableGraphConfigurations)
                await WriteBindableGraphConfigurationAsync(writer, bgc, "e").ConfigureAwait(false);
            foreach (IBindableGraphConfiguration bgc in wrapper.InterestBindableGraphConfigurations)
                await WriteBindableGraphConfigurationAsync(writer, bgc, "i").ConfigureAwait(false);
            foreach (IBindableGraphConfiguration bgc in wrapper.ItemBindableGraphConfigurations)
                await WriteBindableGraphConfigurationAsync(writer, bgc, "t").ConfigureAwait(false);
            foreach (IBindableGraphConfiguration bgc in wrapper.PeriodBindableGraphConfigurations)
                await WriteBindableGraphConfigurationAsync(writer, bgc, "r").ConfigureAwait(false);
            foreach (IBindableGraphConfiguration bgc in wrapper.PersonBindableGraphConfigurations)
                await WriteBindableGraphConfigurationAsync(writer, bgc, "p").ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);

            // The views element is always written. Its children use the same letters as
            // graphConfigs, plus "a" for attribute views.
            await writer.WriteStartElementAsync(null, "views", null).ConfigureAwait(false);
            // The type checks run in order and the first match wins. A view that implements more
            // than one of these interfaces is therefore written only under the earliest matching
            // tag.
            foreach (var view in wrapper.AllViews)
            {
                // Attribute views write only general data and their predicate definition. They
                // have no "gc" graph configuration, unlike the other kinds.
                if (view is IView<IViewAttribute>)
                {
                    await writer
                        .WriteStartElementAsync(null, "a",
                            null).ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    await WritePredicateDefinitionAsync(writer, view as IView<IViewAttribute>).ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else if (view is IView<IViewEnumerationValue>)
                {
                    await writer.WriteStartElementAsync(null, "e",
                        null).ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    var ev = view as IView<IViewEnumerationValue>;
                    await WritePredicateDefinitionAsync(writer, ev).ConfigureAwait(false);
                    // The view's last bindable graph configuration is nested inside the view
                    // element under the tag "gc", after the predicate definition.
                    await
                        WriteBindableGraphConfigurationAsync(writer, ev.LastBindableGraphConfiguration,
                            "gc").ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else if (view is IView<IViewInterest>)
                {
                    await writer.WriteStartElementAsync(null, "i", null)
                        .ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    var iv = view as IView<IViewInterest>;
                    await WritePredicateDefinitionAsync(writer, iv).ConfigureAwait(false);
                    // The interest view follows the same pattern: general data, predicate, then
                    // its last graph configuration under "gc".
                    await
                        WriteBindableGraphConfigurationAsync(writer, iv.LastBindableGraphConfiguration,
                            "gc").ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else if (view is IView<IViewItem>)
                {
                    await writer.WriteStartElementAsync(null, "t", null)
                        .ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    var iv = view as IView<IViewItem>;
                    await WritePredicateDefinitionAsync(writer, iv).ConfigureAwait(false);
                    // Item views use the same sequence under the element "t".
                    await
                        WriteBindableGraphConfigurationAsync(writer, iv.LastBindableGraphConfiguration,
                            "gc").ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else if (view is IView<IViewPeriod>)
                {
                    await writer.WriteStartElementAsync(null, "r", null)
                        .ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    var ip = view as IView<IViewPeriod>;
                    await WritePredicateDefinitionAsync(writer, ip).ConfigureAwait(false);
                    // Period views use the same sequence under the element "r".
                    await
                        WriteBindableGraphConfigurationAsync(writer, ip.LastBindableGraphConfiguration,
                            "gc").ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else if (view is IView<IViewPerson>)
                {
                    await writer.WriteStartElementAsync(null, "p", null)
                        .ConfigureAwait(false);
                    await WriteGeneralDataAsync(writer, view).ConfigureAwait(false);
                    var iv = view as IView<IViewPerson>;
                    await WritePredicateDefinitionAsync(writer, iv).ConfigureAwait(false);
                    // Person views use the same sequence under the element "p".
                    await
                        WriteBindableGraphConfigurationAsync(writer, iv.LastBindableGraphConfiguration,
                            "gc").ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                else
                    throw new NotSupportedException("View type is not supported");
            }
            // This closes the views element. Any view of an unlisted type has already thrown
            // NotSupportedException before this point, leaving earlier output in the writer and
            // these elements unclosed.
            await writer.WriteEndElementAsync().ConfigureAwait(false);


            // This closes localDatabase, balancing the start element written at the top of the
            // method.
            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }
    }
}
