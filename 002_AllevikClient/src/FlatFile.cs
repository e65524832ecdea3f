/*
 * Turns a file opened in multiple-user mode into a single-user file, saved back through the same
 * file accessor in the same format. Copy loads the file onto a first transactor and takes a
 * snapshot of its data. It copies the graph configurations and view definitions out of the loaded
 * proxy, tries to remove the paired client and disconnects everything. A second, local transactor
 * is then seeded from the snapshot, and a single-user proxy for the same person gets the copied
 * configurations and views. Only the snapshot, person id and copied lists carry data from the
 * first stage to the second.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Allevik.Client.Views;

using Entities = Allevik.Entities;
using Transport = Allevik.Transport;

namespace Allevik.Client
{
    /// <summary>The flat file client implementation.</summary>
    public static partial class FlatFile
    {
        /// <summary>
        /// Files whose loaded proxy is not in UserMode.Multiple are rejected with a
        /// FunctionalException that has empty strings. Everything else is read before the team
        /// objects are disconnected, because nothing from them is used afterwards.
        /// </summary>
        public static async Task Copy(FileAccessorBase fileAccessor, SerializationType serializationType, SynchronizationContext synchronizationContext)
        {
            // The loader binds the loaded proxy to this transactor, so the snapshot taken below
            // holds the file's data.
            var teamTransactor = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);

            var teamConfiguration = new ClientProxyConfiguration(synchronizationContext);
            // Only SerializationType.Xml picks the XML loader. Any other value is loaded as JSON,
            // which matches the save branch at the end.
            var loadedClientProxy = serializationType == SerializationType.Xml ? await FlatFile.LoadXmlAsync(fileAccessor, teamTransactor, teamConfiguration).ConfigureAwait(false) :
                await FlatFile.LoadJsonAsync(fileAccessor, teamTransactor, teamConfiguration).ConfigureAwait(false);

            var teamClientProxy = loadedClientProxy.ClientProxy;
            if (teamClientProxy.UserMode != UserMode.Multiple) throw new FunctionalException(String.Empty, String.Empty);
            // The person id is kept so the single-user proxy is created for the same person.
            var personId = teamClientProxy.PersonId;

            // The snapshot is taken while the transactor is still connected. It is the only copy
            // of the data that reaches the local transactor, through ToInitializationChangeSet.
            var frame = await teamTransactor.SnapshotAsync().ConfigureAwait(false);

            var teamClientProxyTarget = teamClientProxy.WrapTarget;
            // ToList reads each collection now. A lazy query would otherwise be enumerated only
            // after the proxy it reads from has been disconnected.
            var enumerationValueGraphConfigurations = teamClientProxyTarget.EnumerationValueBindableGraphConfigurations.ToList();
            var interestGraphConfigurations = teamClientProxyTarget.InterestBindableGraphConfigurations.ToList();
            var itemGraphConfigurations = teamClientProxyTarget.ItemBindableGraphConfigurations.ToList();
            var periodGraphConfigurations = teamClientProxyTarget.PeriodBindableGraphConfigurations.ToList();
            var personGraphConfigurations = teamClientProxyTarget.PersonBindableGraphConfigurations.ToList();
            // Each view becomes a tuple of its base settings and predicate definition. Attribute
            // views carry no last graph configuration, so their tuple has two parts and the others
            // have three.
            var attributeViews = teamClientProxy.AttributeViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition)).ToList();
            var enumerationValueViews = teamClientProxy.EnumerationValueViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var interestViews = teamClientProxy.InterestViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var itemViews = teamClientProxy.ItemViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var periodViews = teamClientProxy.PeriodViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var personViews = teamClientProxy.PersonViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();

            // The team agent transactor is used only to end the pairing before the disconnect.
            var teamAgentTransactor = await teamTransactor.GetRegistrantAsync<Transport.TeamAgentTransactor>(null, true).ConfigureAwait(false);
            // Any failure here is swallowed, whether starting the session or deleting the paired
            // client. A missing or unreachable agent therefore does not stop the copy.
            try
            {
                await teamAgentTransactor.StartSessionAsync(true).ConfigureAwait(false);
                var pairedClientId = teamAgentTransactor.PairedClientId;
                if (pairedClientId != null)
                {
                    // GetValueOrDefault is safe here because the null check above guarantees a
                    // value.
                    await teamAgentTransactor.DeleteOwnPairedClientAsync(pairedClientId.GetValueOrDefault()).ConfigureAwait(false);
                }
            }
            catch
            {
            }
            // DisconnectAsync returns a task, so the outer await waits for the disconnect work
            // itself to finish. The proxy is disconnected before its transactor.
            await (await teamClientProxy.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
            await teamTransactor.DisconnectAsync(DisconnectReason.None).ConfigureAwait(false);
            // From here on, no team object is referenced again.
            teamTransactor = null;
            teamClientProxy = null;
            teamAgentTransactor = null;

            // A new transactor starts empty and is filled only by the initialization change set
            // built from the snapshot.
            var localTransactor = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);
            await localTransactor.ApplyChangesAsync(frame.ToInitializationChangeSet(), false).ConfigureAwait(false);

            // The proxy is created in single-user mode, so the saved file no longer needs the team
            // connection.
            var localClientProxy = await ClientProxy.CreateAsync(localTransactor, new ClientProxyConfiguration(synchronizationContext) { PersonId = personId, UserMode = UserMode.Single }).ConfigureAwait(false);

            var localClientProxyTarget = localClientProxy.WrapTarget;
            // Graph configurations go back in the same per-kind lists and in the order they were
            // read.
            foreach (var graphConfiguration in enumerationValueGraphConfigurations) localClientProxyTarget.EnumerationValueBindableGraphConfigurations.Add(graphConfiguration);
            foreach (var graphConfiguration in interestGraphConfigurations) localClientProxyTarget.InterestBindableGraphConfigurations.Add(graphConfiguration);
            foreach (var graphConfiguration in itemGraphConfigurations) localClientProxyTarget.ItemBindableGraphConfigurations.Add(graphConfiguration);
            foreach (var graphConfiguration in periodGraphConfigurations) localClientProxyTarget.PeriodBindableGraphConfigurations.Add(graphConfiguration);
            foreach (var graphConfiguration in personGraphConfigurations) localClientProxyTarget.PersonBindableGraphConfigurations.Add(graphConfiguration);
            foreach (var (settings, predicateDefinition) in attributeViews) await localClientProxy.CreateAttributeViewAsync(settings, predicateDefinition).ConfigureAwait(false);
            // The create methods take only settings and a predicate, so the last graph
            // configuration is set on the returned view afterwards.
            foreach (var (settings, predicateDefinition, lastGraphConfiguration) in enumerationValueViews) { var view = await localClientProxy.CreateEnumerationValueViewAsync(settings, predicateDefinition).ConfigureAwait(false); view.LastBindableGraphConfiguration = lastGraphConfiguration; }
            foreach (var (settings, predicateDefinition, lastGraphConfiguration) in interestViews) { var view = await localClientProxy.CreateInterestViewAsync(settings, predicateDefinition).ConfigureAwait(false); view.LastBindableGraphConfiguration = lastGraphConfiguration; }
            foreach (var (settings, predicateDefinition, lastGraphConfiguration) in itemViews) { var view = await localClientProxy.CreateItemViewAsync(settings, predicateDefinition).ConfigureAwait(false); view.LastBindableGraphConfiguration = lastGraphConfiguration; }
            foreach (var (settings, predicateDefinition, lastGraphConfiguration) in periodViews) { var view = await localClientProxy.CreatePeriodViewAsync(settings, predicateDefinition).ConfigureAwait(false); view.LastBindableGraphConfiguration = lastGraphConfiguration; }
            foreach (var (settings, predicateDefinition, lastGraphConfiguration) in personViews) { var view = await localClientProxy.CreatePersonViewAsync(settings, predicateDefinition).ConfigureAwait(false); view.LastBindableGraphConfiguration = lastGraphConfiguration; }
            // The file is saved with the same serialization type it was loaded with, through the
            // same accessor.
            if (serializationType == SerializationType.Xml) await FlatFile.SaveAsXmlAsync(fileAccessor, localClientProxy, false).ConfigureAwait(false);
            else await FlatFile.SaveAsJsonAsync(fileAccessor, localClientProxy, false).ConfigureAwait(false);

            // The local objects are torn down in the same order as the team ones: proxy first,
            // then transactor.
            await (await localClientProxy.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
            await localTransactor.DisconnectAsync(DisconnectReason.None).ConfigureAwait(false);
        }
    }
}
