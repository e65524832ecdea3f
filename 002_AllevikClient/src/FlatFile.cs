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
        /// Converts a team (multi-user) workspace file into a single-user copy and writes it back
        /// to the same accessor in the same format it was read in.
        /// </summary>
        public static async Task Copy(FileAccessorBase fileAccessor, SerializationType serializationType, SynchronizationContext synchronizationContext)
        {
            var transactor0 = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);

            var configuration0 = new ClientProxyConfiguration(synchronizationContext);
            var loadedClientProxy0 = serializationType == SerializationType.Xml ? await FlatFile.LoadXmlAsync(fileAccessor, transactor0, configuration0).ConfigureAwait(false) :
                await FlatFile.LoadJsonAsync(fileAccessor, transactor0, configuration0).ConfigureAwait(false);

            var clientProxy0 = loadedClientProxy0.ClientProxy;
            // Only a file in multiple-user mode can be converted; anything else is rejected before
            // any state is touched.
            if (clientProxy0.UserMode != UserMode.Multiple) throw new FunctionalException(String.Empty, String.Empty);
            var person0Id = clientProxy0.PersonId;

            // Snapshot the data while the team session is still open; the second stack is seeded
            // from this frame after the first one is torn down.
            var frame0 = await transactor0.SnapshotAsync().ConfigureAwait(false);

            // Graph configurations and view settings live on the client proxy rather than in the
            // snapshot, so they are copied into plain lists here, before the proxy is disconnected
            // and nulled.
            var clientProxy1 = clientProxy0.WrapTarget;
            var bindableGraphConfiguration0s0 = clientProxy1.EnumerationValueBindableGraphConfigurations.ToList();
            var bindableGraphConfiguration1s0 = clientProxy1.InterestBindableGraphConfigurations.ToList();
            var bindableGraphConfiguration2s0 = clientProxy1.ItemBindableGraphConfigurations.ToList();
            var bindableGraphConfiguration3s0 = clientProxy1.PeriodBindableGraphConfigurations.ToList();
            var bindableGraphConfiguration4s0 = clientProxy1.PersonBindableGraphConfigurations.ToList();
            // Each view is reduced to its base settings plus predicate, and every kind except
            // attribute views also keeps its last graph configuration, so it can be recreated on
            // the new proxy.
            var bindable0s0 = clientProxy0.AttributeViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition)).ToList();
            var bindable1s0 = clientProxy0.EnumerationValueViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var bindable2s0 = clientProxy0.InterestViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var bindable3s0 = clientProxy0.ItemViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var bindable4s0 = clientProxy0.PeriodViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
            var bindable5s0 = clientProxy0.PersonViews.Select(v => (new ViewBaseSettings() { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();

            var transactor2 = await transactor0.GetRegistrantAsync<Transport.TeamAgentTransactor>(null, true).ConfigureAwait(false);
            // Detaching the team pairing is best effort: any failure while starting the session or
            // deleting the paired client is swallowed, so the copy is still written.
            try
            {
                var agentSessionStarted0 = await transactor2.StartSessionAsync(true).ConfigureAwait(false);
                var pairedClientId0 = transactor2.PairedClientId;
                if (pairedClientId0 != null)
                {
                    var newPairedClientId0 = pairedClientId0.GetValueOrDefault();
                    await transactor2.DeleteOwnPairedClientAsync(newPairedClientId0).ConfigureAwait(false);
                }
            }
            catch
            {
            }
            // DisconnectAsync returns a task that is itself awaited, so disconnection has fully
            // finished before the transactor is shut down.
            await (await clientProxy0.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
            await transactor0.DisconnectAsync(DisconnectReason.None).ConfigureAwait(false);
            transactor0 = null;
            clientProxy0 = null;
            transactor2 = null;

            // A fresh core gets the snapshot as its initialization change set, so the copy carries
            // the data but none of the first stack's team connection.
            var transactor1 = await new Core(false).StartFlowStackAsync().ConfigureAwait(false);
            await transactor1.ApplyChangesAsync(frame0.ToInitializationChangeSet(), false).ConfigureAwait(false);

            // The new proxy keeps the original person id but runs in single-user mode, which is
            // what marks the saved file as no longer shared.
            var clientProxy3 = await ClientProxy.CreateAsync(transactor1, new ClientProxyConfiguration(synchronizationContext) { PersonId = person0Id, UserMode = UserMode.Single }).ConfigureAwait(false);

            var clientProxy2 = clientProxy3.WrapTarget;
            // Graph configurations are restored before the views, so a view's last graph
            // configuration can be assigned once it exists.
            foreach (var bindableGraphConfiguration0 in bindableGraphConfiguration0s0) clientProxy2.EnumerationValueBindableGraphConfigurations.Add(bindableGraphConfiguration0);
            foreach (var bindableGraphConfiguration1 in bindableGraphConfiguration1s0) clientProxy2.InterestBindableGraphConfigurations.Add(bindableGraphConfiguration1);
            foreach (var bindableGraphConfiguration2 in bindableGraphConfiguration2s0) clientProxy2.ItemBindableGraphConfigurations.Add(bindableGraphConfiguration2);
            foreach (var bindableGraphConfiguration3 in bindableGraphConfiguration3s0) clientProxy2.PeriodBindableGraphConfigurations.Add(bindableGraphConfiguration3);
            foreach (var bindableGraphConfiguration4 in bindableGraphConfiguration4s0) clientProxy2.PersonBindableGraphConfigurations.Add(bindableGraphConfiguration4);
            // Views are recreated through the proxy's create methods rather than added directly;
            // the last graph configuration is set on the returned view after creation.
            foreach (var (v0, p0) in bindable0s0) await clientProxy3.CreateAttributeViewAsync(v0, p0).ConfigureAwait(false);
            foreach (var (v1, p1, bindableGraphConfiguration50) in bindable1s0) { var view = await clientProxy3.CreateEnumerationValueViewAsync(v1, p1).ConfigureAwait(false); view.LastBindableGraphConfiguration = bindableGraphConfiguration50; }
            foreach (var (v2, p2, bindableGraphConfiguration51) in bindable2s0) { var view = await clientProxy3.CreateInterestViewAsync(v2, p2).ConfigureAwait(false); view.LastBindableGraphConfiguration = bindableGraphConfiguration51; }
            foreach (var (v3, p3, bindableGraphConfiguration52) in bindable3s0) { var view = await clientProxy3.CreateItemViewAsync(v3, p3).ConfigureAwait(false); view.LastBindableGraphConfiguration = bindableGraphConfiguration52; }
            foreach (var (v4, p4, bindableGraphConfiguration53) in bindable4s0) { var view = await clientProxy3.CreatePeriodViewAsync(v4, p4).ConfigureAwait(false); view.LastBindableGraphConfiguration = bindableGraphConfiguration53; }
            foreach (var (v5, p5, bindableGraphConfiguration54) in bindable5s0) { var view = await clientProxy3.CreatePersonViewAsync(v5, p5).ConfigureAwait(false); view.LastBindableGraphConfiguration = bindableGraphConfiguration54; }
            // The false argument is passed to both save paths alike, so XML and JSON files are
            // written the same way.
            if (serializationType == SerializationType.Xml) await FlatFile.SaveAsXmlAsync(fileAccessor, clientProxy3, false).ConfigureAwait(false);
            else await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy3, false).ConfigureAwait(false);

            // The second stack is torn down in the same order as the first: proxy, then
            // transactor.
            await (await clientProxy3.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
            await transactor1.DisconnectAsync(DisconnectReason.None).ConfigureAwait(false);
        }
    }
}
