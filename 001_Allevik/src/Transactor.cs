/*
 * Provides the base for a tree of transactors, each linked to one parent (registrar) and an
 * ordered list of children (registrants), guarded by per-instance async reader-writer locks. Each
 * lock pairs a Nito AsyncReaderWriterLock with two AsyncLocal slots that hold the current flow's
 * access mode and the acquired key, so nested calls on the same instance within one async flow
 * reuse the held lock instead of acquiring it again. Tree edits (start, connect, disconnect) run
 * under the exclusive flow-stack lock, while hierarchy and data queries run under its shared mode.
 * Data operations delegate up the registrar chain, and each ancestor takes its own locks in turn.
 */
using Nito.AsyncEx;
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik
{
    public abstract partial class Transactor
    {
        #region Data Lock

        ///<summary>This lock is used to ensure thread safety of query/mutation and modification of the application data itself (i.e. Attributes, Items, Periods, People).</summary>
        private readonly AsyncReaderWriterLock DataLock = new AsyncReaderWriterLock();

        /// <summary>
        /// Records, per async flow, which mode this flow holds on DataLock; None means it holds
        /// nothing. Because AsyncLocal values flow into awaited callees, a nested lock request on
        /// this same instance sees the outer mode and skips acquisition, while a concurrent flow
        /// sees None and must wait for the lock.
        /// </summary>
        private readonly AsyncLocal<AccessMode> DataLockAccessMode = new AsyncLocal<AccessMode>();

        /// <summary>
        /// Holds the key that DataLock returned to the flow that acquired it; only that responsible
        /// caller disposes it, and disposing releases the lock.
        /// </summary>
        private readonly AsyncLocal<IDisposable> DataLockAcquisition = new AsyncLocal<IDisposable>();

        #endregion Data Lock

        #region FlowStack Lock

        ///<summary>This lock is used to enable point in time unique flows of application execution through an instance of Transactor.</summary>
        private readonly AsyncReaderWriterLock FlowStackLock = new AsyncReaderWriterLock();

        /// <summary>
        /// Per-flow mode on FlowStackLock: Stability maps to the shared reader lock, Alteration to
        /// the exclusive writer lock, and AlterationOverStability marks a flow that gave up its
        /// reader lock to take the writer lock.
        /// </summary>
        private readonly AsyncLocal<AccessMode> FlowStackAccessMode = new AsyncLocal<AccessMode>();

        /// <summary>
        /// Key for whichever FlowStackLock mode the flow holds; nested callers check that it is set
        /// before they run.
        /// </summary>
        private readonly AsyncLocal<IDisposable> FlowStackLockAcquisition = new AsyncLocal<IDisposable>();

        #endregion FlowStack Lock

        #region Core Lock Code
        protected async Task ReadLockDataAsync(Action action)
        {
            // The synchronous action is wrapped as a completed task and is invoked only after the
            // async overload has acquired the lock, so it runs inside the read section; if it
            // throws, the exception still passes through the finally that releases the lock.
            await ReadLockDataAsync(() => { action(); return Task.CompletedTask; }).ConfigureAwait(false);
        }

        protected async Task<T> ReadLockDataAsync<T>(Func<T> func)
        {
            // func runs inside the lock for the same reason; Task.FromResult only carries its
            // value out.
            return await ReadLockDataAsync(() => Task.FromResult(func())).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs asyncAction under a shared hold of DataLock. The first call in a flow acquires and
        /// later releases the reader lock; a nested call in the same flow runs directly if a read
        /// or write hold is already present, since a writer already excludes all other flows.
        /// </summary>
        protected async Task ReadLockDataAsync(Func<Task> asyncAction)
        {
            // True only for the call that acquired the lock, so nested calls leave the release to
            // it.
            var isResponsibleCaller = false;

            try
            {
                if (DataLockAccessMode.Value == AccessMode.None)
                {
                    // The mode and the flag are set before acquisition is awaited, so the finally
                    // still resets the mode if the await throws.
                    DataLockAccessMode.Value = AccessMode.Read;
                    isResponsibleCaller = true;
                    DataLockAcquisition.Value = await DataLock.ReaderLockAsync().ConfigureAwait(false);
                }
                else
                {
                    // Any other mode already set in this flow is rejected with a plain exception.
                    if (DataLockAccessMode.Value != AccessMode.Read && DataLockAccessMode.Value != AccessMode.Write)
                        throw new Exception();
                }

                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    // The mode is reset, the key is disposed to release the reader lock, and the
                    // slot is cleared, so a later call in this flow starts from None and acquires
                    // afresh.
                    DataLockAccessMode.Value = AccessMode.None;
                    DataLockAcquisition.Value?.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Value-returning twin of the overload above, with the same acquisition and release rules;
        /// it returns the result of asyncFunc once that has completed under the lock.
        /// </summary>
        protected async Task<T> ReadLockDataAsync<T>(Func<Task<T>> asyncFunc)
        {
            var isResponsibleCaller = false;

            try
            {
                if (DataLockAccessMode.Value == AccessMode.None)
                {
                    DataLockAccessMode.Value = AccessMode.Read;
                    isResponsibleCaller = true;
                    DataLockAcquisition.Value = await DataLock.ReaderLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (DataLockAccessMode.Value != AccessMode.Read && DataLockAccessMode.Value != AccessMode.Write)
                        throw new Exception();
                }

                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    DataLockAccessMode.Value = AccessMode.None;
                    DataLockAcquisition.Value?.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        protected async Task WriteLockDataAsync(Action action)
        {
            await WriteLockDataAsync(() => { action(); return Task.CompletedTask; }).ConfigureAwait(false);
        }

        protected async Task<T> WriteLockDataAsync<T>(Func<T> func)
        {
            return await WriteLockDataAsync(() => Task.FromResult(func())).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs asyncAction under the exclusive DataLock writer lock. Unlike the read path, a
        /// nested call accepts only an existing Write hold: a flow that holds only a read lock and
        /// asks to write gets an exception, because the reader lock is not upgraded.
        /// </summary>
        protected async Task WriteLockDataAsync(Func<Task> asyncAction)
        {
            var isResponsibleCaller = false;

            try
            {
                if (DataLockAccessMode.Value == AccessMode.None)
                {
                    DataLockAccessMode.Value = AccessMode.Write;
                    isResponsibleCaller = true;
                    DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (DataLockAccessMode.Value != AccessMode.Write)
                        throw new Exception();
                }

                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    DataLockAccessMode.Value = AccessMode.None;
                    DataLockAcquisition.Value?.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Value-returning twin of the write overload above, with the same acquisition and release
        /// rules.
        /// </summary>
        protected async Task<T> WriteLockDataAsync<T>(Func<Task<T>> asyncFunc)
        {
            var isResponsibleCaller = false;

            try
            {
                if (DataLockAccessMode.Value == AccessMode.None)
                {
                    DataLockAccessMode.Value = AccessMode.Write;
                    isResponsibleCaller = true;
                    DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (DataLockAccessMode.Value != AccessMode.Write)
                        throw new Exception();
                }
                
                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    DataLockAccessMode.Value = AccessMode.None;
                    DataLockAcquisition.Value?.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        protected async Task AlterationLockFlowStackAsync(Action action)
        {
            await AlterationLockFlowStackAsync(() => { action(); return Task.CompletedTask; }).ConfigureAwait(false);
        }

        protected async Task<T> AlterationLockFlowStackAsync<T>(Func<T> func)
        {
            return await AlterationLockFlowStackAsync(() => Task.FromResult(func())).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs asyncAction under the exclusive FlowStackLock. From None it takes the writer lock;
        /// from Stability it trades the held reader lock for the writer lock; from an existing
        /// Alteration or AlterationOverStability hold it runs directly.
        /// </summary>
        protected async Task AlterationLockFlowStackAsync(Func<Task> asyncAction)
        {
            var isResponsibleCaller = false;

            try
            {
                if (FlowStackAccessMode.Value == AccessMode.None)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.Alteration;
                    FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                }
                else if (FlowStackAccessMode.Value == AccessMode.Stability)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.AlterationOverStability;
                    // AsyncReaderWriterLock has no upgrade, and a flow that awaits the writer lock
                    // while still holding a reader lock would wait on itself, so the reader key is
                    // released first. Another flow may take the writer lock in the gap before this
                    // one gets it.
                    var assumptionOfStability = FlowStackLockAcquisition.Value;

                    // The slot is cleared before disposing, so it never holds a released key while
                    // the writer lock is being awaited.
                    FlowStackLockAcquisition.Value = null;
                    assumptionOfStability?.Dispose();

                    FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (FlowStackAccessMode.Value != AccessMode.Alteration && FlowStackAccessMode.Value != AccessMode.AlterationOverStability)
                        throw new Exception();
                    // A nested alteration also requires a stored key; a matching mode without one
                    // is rejected.
                    if (FlowStackLockAcquisition.Value == null)
                        throw new Exception();
                }

                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    // The responsible caller, including one that moved up from Stability, resets
                    // the mode to None and releases the writer lock.
                    FlowStackAccessMode.Value = AccessMode.None;
                    FlowStackLockAcquisition.Value?.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Value-returning twin of the alteration overload above.
        /// </summary>
        protected async Task<T> AlterationLockFlowStackAsync<T>(Func<Task<T>> asyncFunc)
        {
            var isResponsibleCaller = false;

            try
            {
                if (FlowStackAccessMode.Value == AccessMode.None)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.Alteration;
                    FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                }
                else if (FlowStackAccessMode.Value == AccessMode.Stability)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.AlterationOverStability;
                    var assumptionOfStability = FlowStackLockAcquisition.Value;

                    FlowStackLockAcquisition.Value = null;
                    assumptionOfStability?.Dispose();

                    FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (FlowStackAccessMode.Value != AccessMode.Alteration && FlowStackAccessMode.Value != AccessMode.AlterationOverStability)
                        throw new Exception();
                    if (FlowStackLockAcquisition.Value == null)
                        throw new Exception();
                }

                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    FlowStackAccessMode.Value = AccessMode.None;
                    FlowStackLockAcquisition.Value?.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }

        protected async Task StabilityLockFlowStackAsync(Action action)
        {
            await StabilityLockFlowStackAsync(() => { action(); return Task.CompletedTask; }).ConfigureAwait(false);
        }

        protected async Task<T> StabilityLockFlowStackAsync<T>(Func<T> func)
        {
            return await StabilityLockFlowStackAsync(() => Task.FromResult(func())).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs asyncAction under the shared FlowStackLock. Nested inside Stability, Alteration or
        /// AlterationOverStability it runs directly, since each of these already keeps other flows
        /// from altering the tree.
        /// </summary>
        protected async Task StabilityLockFlowStackAsync(Func<Task> asyncAction)
        {
            var isResponsibleCaller = false;

            try
            {
                if (FlowStackAccessMode.Value == AccessMode.None)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.Stability;
                    FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (FlowStackAccessMode.Value != AccessMode.Stability &&
                        FlowStackAccessMode.Value != AccessMode.Alteration &&
                        FlowStackAccessMode.Value != AccessMode.AlterationOverStability)
                        throw new Exception();
                    if (FlowStackLockAcquisition.Value == null)
                        throw new Exception();
                }

                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    FlowStackAccessMode.Value = AccessMode.None;
                    FlowStackLockAcquisition.Value?.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Value-returning twin of the stability overload above.
        /// </summary>
        protected async Task<T> StabilityLockFlowStackAsync<T>(Func<Task<T>> asyncFunc)
        {
            var isResponsibleCaller = false;

            try
            {
                if (FlowStackAccessMode.Value == AccessMode.None)
                {
                    isResponsibleCaller = true;
                    FlowStackAccessMode.Value = AccessMode.Stability;
                    FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync().ConfigureAwait(false);
                }
                else
                {
                    if (FlowStackAccessMode.Value != AccessMode.Stability &&
                        FlowStackAccessMode.Value != AccessMode.Alteration &&
                        FlowStackAccessMode.Value != AccessMode.AlterationOverStability)
                        throw new Exception();
                    if (FlowStackLockAcquisition.Value == null)
                        throw new Exception();
                }

                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (isResponsibleCaller == true)
                {
                    FlowStackAccessMode.Value = AccessMode.None;
                    FlowStackLockAcquisition.Value?.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }
        #endregion Core Lock Code

        #region Hierarchy

        /// <summary>
        /// Children in attach order; ConnectAsync appends and DisconnectAsync removes. The downward
        /// walks follow only index 0.
        /// </summary>
        private List<Transactor> _Registrants = new List<Transactor>();

        /// <summary>
        /// Parent link; null marks a root. ConnectAsync sets it and DisconnectAsync clears it.
        /// </summary>
        private Transactor _Registrar = null;
        public Transactor Registrar { get { return _Registrar; } }

        /// <summary>
        /// Fills list by walking from this node up through each registrar to the root, so this node
        /// is included and results come nearest first. Example: with root R, its child P and P's
        /// child X, a call on X with T = Transactor and no predicate yields X, P, R; with a
        /// predicate matching only R it yields R alone.
        /// </summary>
        private Task GetRegistrarsAsync<T>(IList<T> list, Func<T, bool> predicate = null)
            where T : Transactor
        {
            return StabilityLockFlowStackAsync(async () =>
            {
                var searchTransactor = this;
                for (searchTransactor = this; searchTransactor != null; searchTransactor = searchTransactor._Registrar)
                    if (searchTransactor is T t)
                        if (predicate == null || predicate(t))
                            list.Add(t);
            });
        }

        /// <summary>
        /// Collects into a new list; the shared flow-stack hold taken in the private overload keeps
        /// the tree from being altered during the walk.
        /// </summary>
        public async Task<IEnumerable<T>> GetRegistrarsAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            var list = new List<T>();
            await GetRegistrarsAsync(list, predicate).ConfigureAwait(false);
            return list;
        }

        public Task<IEnumerable<Transactor>> GetRegistrarsAsync(Func<Transactor, bool> predicate = null)
        {
            return GetRegistrarsAsync<Transactor>(predicate);
        }

        /// <summary>
        /// Returns the nearest match up the chain, which can be this node itself. The private walk
        /// nests inside the same stability hold and reuses it. With require set, finding no match
        /// throws; otherwise null is returned.
        /// </summary>
        public Task<T> GetRegistrarAsync<T>(Func<T, bool> predicate = null, bool require = false)
            where T : Transactor
        {
            return StabilityLockFlowStackAsync(async () =>
            {
                var list = new List<T>();
                await GetRegistrarsAsync(list, predicate).ConfigureAwait(false);
                var result = list.FirstOrDefault();
                if (result == null && require == true)
                    throw new Exception();
                return result;

            });
        }

        public Task<Transactor> GetRegistrarAsync(Func<Transactor, bool> predicate = null, bool require = false)
        {
            return GetRegistrarAsync<Transactor>(predicate, require);
        }

        /// <summary>
        /// With no predicate and T = Transactor this is true for every node, since the walk
        /// includes this node.
        /// </summary>
        public async Task<bool> HasRegistrarAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            var list = await GetRegistrarsAsync<T>(predicate).ConfigureAwait(false);
            return list.Any();
        }

        public async Task<bool> HasRegistrarAsync(Func<Transactor, bool> predicate = null)
        {
            var list = await GetRegistrarsAsync<Transactor>(predicate).ConfigureAwait(false);
            return list.Any();
        }

        /// <summary>
        /// Walks downward from this node, following only the first registrant at each level. depth
        /// is reset to 0 after each step and becomes -1 only once the walk has ended, so
        /// ElementAtOrDefault always reads index 0. Example: A with registrants [B, C] and B with
        /// [D] gives A, B, D; C is not visited.
        /// </summary>
        private Task GetRegistrantsAsync<T>(IList<T> list, Func<T, bool> predicate = null)
            where T : Transactor
        {
            return StabilityLockFlowStackAsync(async () =>
            {
                var searchTransactor = this;
                for (var depth = 0; searchTransactor != null; searchTransactor = searchTransactor._Registrants.ElementAtOrDefault(depth), depth = searchTransactor == null ? -1 : 0)
                    if (searchTransactor is T t)
                        if (predicate == null || predicate(t))
                            list.Add(t);
            });
        }

        public async Task<IEnumerable<T>> GetRegistrantsAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            var list = new List<T>();
            await GetRegistrantsAsync(list, predicate).ConfigureAwait(false);
            return list;
        }

        public Task<IEnumerable<Transactor>> GetRegistrantsAsync(Func<Transactor, bool> predicate = null)
        {
            return GetRegistrantsAsync<Transactor>(predicate);
        }

        /// <summary>
        /// Returns the first match on that chain, possibly this node; with require set, a miss
        /// throws instead of returning null.
        /// </summary>
        public Task<T> GetRegistrantAsync<T>(Func<T, bool> predicate = null, bool require = false)
            where T : Transactor
        {
            return StabilityLockFlowStackAsync(async () =>
            {
                var list = new List<T>();
                await GetRegistrantsAsync(list, predicate).ConfigureAwait(false);
                var result = list.FirstOrDefault();
                if (result == null && require == true)
                    throw new Exception();
                return result;

            });
        }

        public Task<Transactor> GetRegistrantAsync(Func<Transactor, bool> predicate = null, bool require = false)
        {
            return GetRegistrantAsync<Transactor>(predicate, require);
        }

        /// <summary>
        /// With no predicate and T = Transactor this is true for any node, as the walk starts at
        /// this node.
        /// </summary>
        public async Task<bool> HasRegistrantAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            var list = await GetRegistrantsAsync<T>(predicate).ConfigureAwait(false);
            return list.Any();
        }

        public async Task<bool> HasRegistrantAsync(Func<Transactor, bool> predicate = null)
        {
            var list = await GetRegistrantsAsync<Transactor>(predicate).ConfigureAwait(false);
            return list.Any();
        }

        #endregion Hierarchy

        #region Event Management

        /// <summary>
        /// Connection flag for this node. The connect and disconnect paths change it while holding
        /// the exclusive flow-stack lock, except for the reset at the start of StartFlowStackAsync.
        /// </summary>
        private bool _IsConnected = false;
        public bool IsConnected { get { return _IsConnected; } }

        /// <summary>
        /// Restarts the flow at this node. Under the exclusive flow-stack lock it disconnects the
        /// parent, then connects nodes along the first-registrant chain from this node down, and
        /// returns this node.
        /// </summary>
        public async Task<Transactor> StartFlowStackAsync()
        {
            // The prior flag is captured before it is cleared, because a node without a registrar
            // is reconnected only if it was connected before; clearing the flag makes this node
            // look disconnected to the walk.
            bool previousIsConnected = IsConnected;
            _IsConnected = false;
            return await AlterationLockFlowStackAsync(async () =>
            {
                // The parent is told to disconnect before the chain below this node is connected; a
                // root has none.
                if (_Registrar != null)
                    await _Registrar.DisconnectAsync(DisconnectReason.Unclaimed).ConfigureAwait(false);

                // A node on the first-registrant chain is connected when it is not yet connected
                // and either it has no registrar and this call started from a connected state, or
                // its registrar is not connected. Example: a root that was connected is
                // reconnected, while its first registrant, whose registrar is now connected, is
                // left as it is.
                var targetTransactor = this;
                for (var depth = 0; targetTransactor != null; targetTransactor = targetTransactor._Registrants.ElementAtOrDefault(depth), depth = targetTransactor == null ? -1 : 0)
                    while (((targetTransactor._Registrar == null && previousIsConnected == true) || (targetTransactor._Registrar != null && targetTransactor._Registrar.IsConnected == false)) && targetTransactor.IsConnected == false)
                    {
                        // The flag is set before the hook runs, so OnConnectedAsync sees the node
                        // as connected, and the last conjunct of the while condition fails on the
                        // next check.
                        targetTransactor._IsConnected = true;
                        await targetTransactor.RaiseConnectedAsync().ConfigureAwait(false);
                    }

                return this;

            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Attaches registrant as the newest child of this node and then connects it. All of
        /// this runs under the exclusive flow-stack lock.
        /// </summary>
        public async Task<T> ConnectAsync<T>(T registrant)
            where T : Transactor
        {
            // The registrar check lets a node have only one parent at a time: a second
            // ConnectAsync for the same registrant throws until that registrant has been
            // disconnected.
            return await AlterationLockFlowStackAsync(async () =>
            {
                if (registrant._Registrar != null)
                    throw new Exception();

                // The parent link is set before the child is added to the list. Only the new
                // registrant is connected: restarting this node's flow would make a parent that
                // is not the root leave its own registrar.
                registrant._Registrar = this;
                _Registrants.Add(registrant);

                // The registrant is marked connected before OnConnectedAsync runs, whatever this
                // node's own connection state is.
                registrant._IsConnected = true;
                await registrant.RaiseConnectedAsync().ConfigureAwait(false);
                return registrant;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Subclass hook called by the connect walks and by ConnectAsync after the node's flag has
        /// been set; the default does nothing.
        /// </summary>
        protected virtual Task OnConnectedAsync() => Task.CompletedTask;

        private Task RaiseConnectedAsync() => OnConnectedAsync();

        public event Func<object, DisconnectingEventArgs, Task> DisconnectingAsync;

        /// <summary>
        /// Starts every subscribed handler in invocation order, with this node as sender, and
        /// awaits them together; with no subscribers it returns a completed task. A handler that
        /// throws before returning its task stops the Select enumeration, so later handlers are not
        /// started.
        /// </summary>
        protected virtual Task OnDisconnectingAsync(DisconnectingEventArgs e)
        {
            var handler = DisconnectingAsync;
            return Task.WhenAll((handler?.GetInvocationList() ?? Enumerable.Empty<Delegate>())
                    .Select(e1 => ((Func<object, DisconnectingEventArgs, Task>)e1)(this, e)));
        }

        public event Func<object, DisconnectedEventArgs, Task> DisconnectedAsync;

        /// <summary>
        /// Same fan-out for the disconnected event, which DisconnectAsync raises after the node has
        /// been unlinked.
        /// </summary>
        protected virtual Task OnDisconnectedAsync(DisconnectedEventArgs e)
        {
            var handler = DisconnectedAsync;
            return Task.WhenAll((handler?.GetInvocationList() ?? Enumerable.Empty<Delegate>())
                    .Select(e1 => ((Func<object, DisconnectedEventArgs, Task>)e1)(this, e)));
        }

        /// <summary>
        /// Disconnects this node under the exclusive flow-stack lock. It clears the flag, raises
        /// Disconnecting if the node was connected, disconnects every registrant, runs the
        /// reconnect walk from the parent, unlinks the node and finally raises Disconnected. A node
        /// that was not connected still has its subtree disconnected and is unlinked, but neither
        /// event is raised.
        /// </summary>
        public Task DisconnectAsync(DisconnectReason reason)
        {
            return AlterationLockFlowStackAsync(async () =>
            {
                var previousIsConnected = IsConnected;
                _IsConnected = false;

                if (previousIsConnected == true)
                    await OnDisconnectingAsync(new DisconnectingEventArgs(reason)).ConfigureAwait(false);

                // ToList takes a copy because each registrant's DisconnectAsync removes that
                // registrant from this list, and changing a List during foreach throws. Each
                // registrant is disconnected with Unclaimed, whatever reason was passed here.
                foreach (var t in _Registrants.ToList())
                    await t.DisconnectAsync(DisconnectReason.Unclaimed).ConfigureAwait(false);

                // The walk starts at the parent, follows first registrants and applies the same
                // condition as StartFlowStackAsync, with previousIsConnected being this node's
                // prior state. Example: if this node was connected and its parent is a root that
                // is not connected, the parent is connected again here.
                var targetTransactor = this._Registrar;
                for (var depth = 0; targetTransactor != null; targetTransactor = targetTransactor._Registrants.ElementAtOrDefault(depth), depth = targetTransactor == null ? -1 : 0)
                    while (((targetTransactor._Registrar == null && previousIsConnected == true) || (targetTransactor._Registrar != null && targetTransactor._Registrar.IsConnected == false)) && targetTransactor.IsConnected == false)
                    {
                        targetTransactor._IsConnected = true;
                        await targetTransactor.RaiseConnectedAsync().ConfigureAwait(false);
                    }

                // Unlinking happens after the reconnect walk, so the walk still starts from the
                // parent; a root has none.
                _Registrar?._Registrants.Remove(this);
                // Clearing the link lets this node be passed to ConnectAsync again.
                _Registrar = null;

                // Disconnected is raised only after unlinking, so its handlers see a node with no
                // registrar.
                if (previousIsConnected == true)
                    await OnDisconnectedAsync(new DisconnectedEventArgs(reason)).ConfigureAwait(false);

            });
        }

        #endregion Event Management

        #region Lifetime Management

        /// <summary>
        /// Set while a change set is applied with registrant notification prevented; registrants
        /// are then not told of its application or rejection.
        /// </summary>
        private bool PreventRegistrantNotificationOnNextChangesetApplication;

        /// <summary>
        /// The default passes inScopeChangesApplied through unchanged and ignores originalState and
        /// changesApplied.
        /// </summary>
        protected virtual Task<ChangeSet> ProcessAppliedChangesAsync(IndexedFrame originalState, ChangeSet changesApplied, ChangeSet inScopeChangesApplied)
        {
            return Task.FromResult(inScopeChangesApplied);
        }
        
        /// <summary>
        /// The default ignores the rejection.
        /// </summary>
        protected virtual Task ProcessChangeApplicationRejectedAsync(ChangeSetRejectedException ex) => Task.CompletedTask;

        /// <summary>
        /// The default returns true for every change set without inspecting it.
        /// </summary>
        protected virtual Task<bool> ProcessChangesBeforeApplicationAsync(ChangeSet changesToBeApplied) => Task.FromResult(true);

        #endregion Lifetime Management

        #region Data Management

        /// <summary>
        /// Takes a shared flow-stack hold and then a DataLock read on this node, and asks the
        /// registrar for its snapshot. The registrar has its own locks and AsyncLocal slots, so
        /// each ancestor acquires its own pair in the same order, child before parent, until an
        /// ancestor answers without delegating.
        /// </summary>
        public virtual Task<IndexedFrame> IndexedSnapshotAsync()
        {
            return StabilityLockFlowStackAsync<IndexedFrame>(() =>
            {
                return ReadLockDataAsync<IndexedFrame>(() =>
                {
                    return _Registrar.IndexedSnapshotAsync();

                });

            });
        }

        
        protected Transactor()
        {
        }

        /// <summary>
        /// Holds a shared flow-stack hold and this node's DataLock writer lock while the registrar
        /// rebuilds; a node without a registrar just completes.
        /// </summary>
        public virtual Task RebuildHashesAsync() => StabilityLockFlowStackAsync(() => WriteLockDataAsync(() => _Registrar?.RebuildHashesAsync() ?? Task.CompletedTask));

        /// <summary>
        /// Same delegation as IndexedSnapshotAsync: this node's locks stay held for reading while
        /// the registrar produces the frame.
        /// </summary>
        public virtual Task<Frame> SnapshotAsync() => StabilityLockFlowStackAsync<Frame>(() => ReadLockDataAsync<Frame>(() => _Registrar?.SnapshotAsync()));

        #endregion Data Management
    }
}
