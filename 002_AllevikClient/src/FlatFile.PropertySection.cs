/*
 * Writes the client state reached through an IClientProxy as one JSON object into a
 * caller-supplied JsonTextWriter, using short property names as keys. Some properties are written
 * every time: "i", "p", "u", "t", "f" and "v". The others are left out when their source is null
 * or empty, or, for "b", when no background save is requested. Each write is awaited before the
 * next, so tokens reach the writer in a fixed order. WriteGeneralDataAsync,
 * WritePredicateDefinitionAsync and WriteBindableGraphConfigurationAsync write nested view and
 * graph data, while this method opens and closes the objects around them.
 */
using Newtonsoft.Json;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
        /// <summary>
        /// The writer must be at a position where a JSON value is allowed, because the method
        /// starts a new object and closes it before returning. When backgroundSave is true, a "b"
        /// timestamp is added.
        /// </summary>
        public static async Task SerializeAsync(this IClientProxy clientProxy, JsonTextWriter writer, bool backgroundSave)
        {
            // Opens the root object, which is closed at the end of the method once every section
            // has been written.
            await writer.WriteStartObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("i").ConfigureAwait(false);

            // The database id is written as the value returned by SerializeValue, not as the id
            // object itself.
            await writer.WriteValueAsync(clientProxy.WrapTarget.DatabaseId.SerializeValue()).ConfigureAwait(false);

            var settings = await clientProxy.WrapTarget.GetDatabaseSettingsAsync().ConfigureAwait(false);

            // With no settings, the whole "s" property is left out instead of being written as an
            // empty object.
            if (settings.Any())
            {
                await writer.WritePropertyNameAsync("s").ConfigureAwait(false);

                await writer.WriteStartObjectAsync().ConfigureAwait(false);

                foreach (var setting in settings)
                {
                    // Each setting key becomes a property name inside "s", and its value is
                    // written next to it.
                    await writer.WritePropertyNameAsync(setting.Key).ConfigureAwait(false);

                    await writer.WriteValueAsync(setting.Value).ConfigureAwait(false);
                }

                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }

            // The throttle is nullable, so "pqvt" appears only when it has a value.
            if (clientProxy.WrapTarget.PeriodQuickViewThrottle.HasValue)
            {
                await writer.WritePropertyNameAsync("pqvt").ConfigureAwait(false);

                await writer.WriteValueAsync(clientProxy.WrapTarget.PeriodQuickViewThrottle.Value);
            }

            await writer.WritePropertyNameAsync("p").ConfigureAwait(false);

            await writer.WriteValueAsync(clientProxy.WrapTarget.PersonId.SerializeValue()).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("u").ConfigureAwait(false);

            // User mode is written as the string from ToString.
            await writer.WriteValueAsync(clientProxy.WrapTarget.UserMode.ToString()).ConfigureAwait(false);

            // "b" is written only for background saves, so its presence in the output marks that
            // kind of save.
            if (backgroundSave)
            {
                await writer.WritePropertyNameAsync("b").ConfigureAwait(false);

                await writer.WriteValueAsync
                (
                    DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second).SerializeValue()
                ).ConfigureAwait(false);
            }

            await writer.WritePropertyNameAsync("t").ConfigureAwait(false);

            // Only the Id of the timing display mode is stored under "t", not the whole object.
            await writer.WriteValueAsync(clientProxy.WrapTarget.TimingDisplayMode.Id).ConfigureAwait(false);

            // The registrar lookup can return null. In that case the null-conditional call below
            // yields null and "ta" is skipped.
            var teamAgentTransactor = await clientProxy.WrapTarget.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

            var tatp = teamAgentTransactor?.GetParameters();

            // "ta" is also skipped when a registrar exists but GetParameters returns null.
            if (tatp != null)
            {
                await writer.WritePropertyNameAsync("ta").ConfigureAwait(false);

                await tatp.SerializeAsync(writer).ConfigureAwait(false);
            }

            // The property name is written before the snapshot is taken, so
            // snapshot.SerializeAsync has to write exactly one JSON value to complete the "f"
            // property.
            await writer.WritePropertyNameAsync("f").ConfigureAwait(false);

            var snapshot = await clientProxy.WrapTarget.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

            await snapshot.SerializeAsync(writer).ConfigureAwait(false);

            // These lists are checked for null, not for emptiness. A non-null empty list is still
            // written as an empty array, so null and empty stay distinct in the output.
            if (clientProxy.WrapTarget.WrapTarget.GapDetectorIncludeDaysOfWeek != null)
            {
                await writer.WritePropertyNameAsync("gdid").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var element in clientProxy.WrapTarget.WrapTarget.GapDetectorIncludeDaysOfWeek)
                {
                    // Each day entry is written as the string from its ToString.
                    await writer.WriteValueAsync(element.ToString()).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            if (clientProxy.WrapTarget.WrapTarget.GapDetectorIncludeTimesOfDay != null)
            {
                await writer.WritePropertyNameAsync("gdit").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                // Each element is a pair that becomes an object holding "s" from Item1 and "e"
                // from Item2, both written as strings.
                foreach (var element in clientProxy.WrapTarget.WrapTarget.GapDetectorIncludeTimesOfDay)
                {
                    await writer.WriteStartObjectAsync().ConfigureAwait(false);

                    await writer.WritePropertyNameAsync("s").ConfigureAwait(false);

                    await writer.WriteValueAsync(element.Item1.ToString()).ConfigureAwait(false);

                    await writer.WritePropertyNameAsync("e").ConfigureAwait(false);

                    await writer.WriteValueAsync(element.Item2.ToString()).ConfigureAwait(false);

                    await writer.WriteEndObjectAsync().ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            // Both helpers write properties into the object that is currently open, so this method
            // has to open and close the "a" object around them.
            if (clientProxy.WrapTarget.DefaultAttributeView != null)
            {
                await writer.WritePropertyNameAsync("a").ConfigureAwait(false);

                await writer.WriteStartObjectAsync().ConfigureAwait(false);

                await WriteGeneralDataAsync(writer, clientProxy.WrapTarget.DefaultAttributeView).ConfigureAwait(false);

                await WritePredicateDefinitionAsync(writer, clientProxy.WrapTarget.DefaultAttributeView).ConfigureAwait(false);

                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }

            if (clientProxy.WrapTarget.DefaultItemView != null)
            {
                // The default item view is written under "d" in the same shape as the attribute
                // view under "a".
                await writer.WritePropertyNameAsync("d").ConfigureAwait(false);

                await writer.WriteStartObjectAsync().ConfigureAwait(false);

                await WriteGeneralDataAsync(writer, clientProxy.WrapTarget.DefaultItemView).ConfigureAwait(false);

                await WritePredicateDefinitionAsync(writer, clientProxy.WrapTarget.DefaultItemView).ConfigureAwait(false);

                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }

            // The five graph configuration collections use Any(), which throws on a null source,
            // so they must not be null. Each one is omitted when empty. Their keys are "egc",
            // "igc", "tgc", "rgc" and "pgc".
            if (clientProxy.WrapTarget.EnumerationValueBindableGraphConfigurations.Any())
            {
                await writer.WritePropertyNameAsync("egc").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var igc in clientProxy.WrapTarget.EnumerationValueBindableGraphConfigurations)
                {
                    await WriteBindableGraphConfigurationAsync(writer, igc).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            // The loop variable is named igc in all five loops, but each loop walks its own
            // collection.
            if (clientProxy.WrapTarget.InterestBindableGraphConfigurations.Any())
            {
                await writer.WritePropertyNameAsync("igc").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var igc in clientProxy.WrapTarget.InterestBindableGraphConfigurations)
                {
                    await WriteBindableGraphConfigurationAsync(writer, igc).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            if (clientProxy.WrapTarget.ItemBindableGraphConfigurations.Any())
            {
                await writer.WritePropertyNameAsync("tgc").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var igc in clientProxy.WrapTarget.ItemBindableGraphConfigurations)
                {
                    await WriteBindableGraphConfigurationAsync(writer, igc).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            if (clientProxy.WrapTarget.PeriodBindableGraphConfigurations.Any())
            {
                await writer.WritePropertyNameAsync("rgc").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var igc in clientProxy.WrapTarget.PeriodBindableGraphConfigurations)
                {
                    await WriteBindableGraphConfigurationAsync(writer, igc).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            if (clientProxy.WrapTarget.PersonBindableGraphConfigurations.Any())
            {
                await writer.WritePropertyNameAsync("pgc").ConfigureAwait(false);

                await writer.WriteStartArrayAsync().ConfigureAwait(false);

                foreach (var igc in clientProxy.WrapTarget.PersonBindableGraphConfigurations)
                {
                    await WriteBindableGraphConfigurationAsync(writer, igc).ConfigureAwait(false);
                }

                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }

            // "v" is always written, as an empty array when there are no views.
            await writer.WritePropertyNameAsync("v").ConfigureAwait(false);

            await writer.WriteStartArrayAsync().ConfigureAwait(false);

            foreach (var v in clientProxy.WrapTarget.AllViews)
            {
                await writer.WriteStartObjectAsync().ConfigureAwait(false);

                // "t" is a type code inside each view object. It is one of "a", "e", "i", "t", "r"
                // or "p", depending on which IView interface the view implements.
                await writer.WritePropertyNameAsync("t").ConfigureAwait(false);

                // The checks run in order and the first match wins. A view that implemented, for
                // example, both IView<IViewAttribute> and IView<IViewItem> would get code "a".
                if (v is IView<IViewAttribute>)
                {
                    await writer.WriteValueAsync("a").ConfigureAwait(false);

                    // General data takes the view without a cast. The predicate helper takes the
                    // view cast to the matched interface, so the overload for that kind of view is
                    // used.
                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewAttribute>).ConfigureAwait(false);
                }
                else if (v is IView<IViewEnumerationValue>)
                {
                    await writer.WriteValueAsync("e").ConfigureAwait(false);

                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewEnumerationValue>).ConfigureAwait(false);
                }
                else if (v is IView<IViewInterest>)
                {
                    await writer.WriteValueAsync("i").ConfigureAwait(false);

                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewInterest>).ConfigureAwait(false);
                }
                else if (v is IView<IViewItem>)
                {
                    await writer.WriteValueAsync("t").ConfigureAwait(false);

                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewItem>).ConfigureAwait(false);
                }
                else if (v is IView<IViewPeriod>)
                {
                    await writer.WriteValueAsync("r").ConfigureAwait(false);

                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewPeriod>).ConfigureAwait(false);
                }
                else if (v is IView<IViewPerson>)
                {
                    await writer.WriteValueAsync("p").ConfigureAwait(false);

                    await WriteGeneralDataAsync(writer, v).ConfigureAwait(false);

                    await WritePredicateDefinitionAsync(writer, v as IView<IViewPerson>).ConfigureAwait(false);
                }

                // The graph configuration last used by the view is written as "gc" inside the view
                // object, and only when it is not null.
                if (v.LastBindableGraphConfiguration != null)
                {
                    await writer.WritePropertyNameAsync("gc").ConfigureAwait(false);

                    await WriteBindableGraphConfigurationAsync(writer, v.LastBindableGraphConfiguration).ConfigureAwait(false);
                }

                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }

            await writer.WriteEndArrayAsync().ConfigureAwait(false);

            // Closes the root object opened at the start.
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }
    }
}
