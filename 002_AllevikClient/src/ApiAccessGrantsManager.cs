/*
 * Keeps a local list of the team's API access grants in step with the server. The list is
 * observable and is bound to the proxy's Owner in Send mode. Every operation goes through
 * RunAsync, which gets a TeamAgentTransactor from the proxy's ChangeApplicationListener and runs
 * one server call. The local list is changed only after that call completes, so a call that throws
 * leaves the list as it was. BusyCount counts the operations in flight, and IsBusy reports it to
 * bound views.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Transport;

namespace Allevik.Client
{
    /// <summary>
    /// Lists, creates, renames and deletes the team's API access grants. The list loads in the
    /// background after Create, with IsBusy set meanwhile.
    /// </summary>
    public class ApiAccessGrantsManager : IApiAccessGrantsManager, IWrapped<ApiAccessGrantsManager>, INotifyPropertyChanged
    {
        private readonly ClientProxy ClientProxy;
        private readonly SynchronizedObservableCollection<ApiAccessGrantDescription> _ApiAccessGrants;
        /// <summary>
        /// The number of RunAsync calls in progress. It is changed only through Interlocked in
        /// SetBusy, so overlapping operations from different threads keep an exact count.
        /// </summary>
        private int BusyCount;

        private ApiAccessGrantsManager(ClientProxy clientProxy)
        {
            ClientProxy = clientProxy;
            _ApiAccessGrants = new SynchronizedObservableCollection<ApiAccessGrantDescription>(clientProxy.Owner, SynchronizationMode.Send);
            // The task is discarded, so construction returns at once and the grants appear one by
            // one as they are added.
            _ = RunAsync(async teamAgentTransactor =>
            {
                foreach (var grant in await teamAgentTransactor.GetApiAccessGrantsAsync().ConfigureAwait(false))
                    _ApiAccessGrants.Add(grant);
            });
        }

        /// <summary>
        /// The manager is built around the concrete proxy behind clientProxy. Callers receive
        /// whatever WrapApiAccessGrantsManager returns for it.
        /// </summary>
        public static IApiAccessGrantsManager Create(IClientProxy clientProxy) =>
            clientProxy.WrapTarget.WrapApiAccessGrantsManager(new ApiAccessGrantsManager(clientProxy.WrapTarget));

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy => BusyCount > 0;

        /// <summary>
        /// Each read returns a new read-only wrapper over the same inner list. Callers see later
        /// adds and removes but cannot change the list.
        /// </summary>
        public ReadOnlyObservableCollection<ApiAccessGrantDescription> ApiAccessGrants => new ReadOnlyObservableCollection<ApiAccessGrantDescription>(_ApiAccessGrants);

        public ApiAccessGrantsManager WrapTarget => this;

        private async Task RunAsync(Func<TeamAgentTransactor, Task> action)
        {
            // Busy is raised before the transactor is fetched, so waiting for the registrar also
            // counts as busy. The finally block lowers the count even when the fetch or the action
            // throws, and the exception still reaches the awaiting caller.
            SetBusy(1);
            try
            {
                await action(await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false)).ConfigureAwait(false);
            }
            finally
            {
                SetBusy(-1);
            }
        }

        private void SetBusy(int change)
        {
            // For two overlapping calls the count goes 0, 1, 2, 1, 0, and IsBusy stays true until
            // both finish. The notification is raised on every change, even when IsBusy itself
            // stays the same.
            Interlocked.Add(ref BusyCount, change);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
        }

        public Task CreateApiAccessGrantAsync(Guid apiAccessGrantId, string name) => RunAsync(async teamAgentTransactor =>
        {
            await teamAgentTransactor.CreateApiAccessGrantAsync(apiAccessGrantId, name).ConfigureAwait(false);
            _ApiAccessGrants.Add(new ApiAccessGrantDescription { Id = apiAccessGrantId, Name = name });
        });

        public Task DeleteApiAccessGrantAsync(ApiAccessGrantDescription apiAccessGrantDescription) => RunAsync(async teamAgentTransactor =>
        {
            await teamAgentTransactor.DeleteApiAccessGrantAsync(apiAccessGrantDescription.Id).ConfigureAwait(false);
            _ApiAccessGrants.Remove(apiAccessGrantDescription);
        });

        /// <summary>
        /// The description is replaced, so lists bound to the grants show the new name.
        /// </summary>
        public Task RenameApiAccessGrantAsync(ApiAccessGrantDescription apiAccessGrantDescription, string newName) => RunAsync(async teamAgentTransactor =>
        {
            await teamAgentTransactor.RenameApiAccessGrantAsync(apiAccessGrantDescription.Id, newName).ConfigureAwait(false);
            _ApiAccessGrants[_ApiAccessGrants.IndexOf(apiAccessGrantDescription)] = new ApiAccessGrantDescription { Id = apiAccessGrantDescription.Id, Name = newName };
        });
    }
}
