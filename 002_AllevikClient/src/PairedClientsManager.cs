/*
 * Fetches the team's paired devices once through the team agent transactor taken from the change
 * listener, and deletes them one at a time. A delete of this device's own pairing goes through its
 * own call and, once done, raises Disconnected. IsBusy is true for the length of each delete.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Transport;

namespace Allevik.Client
{
    /// <summary>
    /// Lists the devices paired with the team and deletes them. Deleting this device's own pairing
    /// raises Disconnected.
    /// </summary>
    public class PairedClientsManager : IPairedClientsManager, IWrapped<PairedClientsManager>, INotifyPropertyChanged
    {
        private readonly TeamAgentTransactor TeamAgentTransactor;
        private readonly SynchronizedObservableCollection<PairedClientDescription> _PairedClients;
        private bool _IsBusy;

        private PairedClientsManager(ClientProxy clientProxy, TeamAgentTransactor teamAgentTransactor)
        {
            TeamAgentTransactor = teamAgentTransactor;
            _PairedClients = new SynchronizedObservableCollection<PairedClientDescription>(clientProxy.Owner, SynchronizationMode.Send);
        }

        public static async Task<IPairedClientsManager> CreateAsync(IClientProxy clientProxy)
        {
            var teamAgentTransactor = await clientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false);
            var manager = new PairedClientsManager(clientProxy.WrapTarget, teamAgentTransactor);
            // The list is filled before the manager is wrapped and handed out, so callers see it
            // complete.
            foreach (var pairedClient in await teamAgentTransactor.GetPairedClientsAsync().ConfigureAwait(false))
                manager._PairedClients.Add(pairedClient);
            return clientProxy.WrapTarget.WrapPairedClientsManager(manager);
        }

        public event EventHandler Disconnected;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy
        {
            get => _IsBusy;
            private set
            {
                _IsBusy = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
            }
        }

        public ReadOnlyObservableCollection<PairedClientDescription> PairedClients => new ReadOnlyObservableCollection<PairedClientDescription>(_PairedClients);

        public PairedClientsManager WrapTarget => this;

        public async Task DeletePairedClientAsync(PairedClientDescription pairedClientDescription)
        {
            IsBusy = true;
            try
            {
                // This device's own pairing is recognized by matching the transactor's
                // PairedClientId.
                var own = pairedClientDescription.Id == TeamAgentTransactor.PairedClientId;
                if (own)
                    await TeamAgentTransactor.DeleteOwnPairedClientAsync(pairedClientDescription.Id).ConfigureAwait(false);
                else
                    await TeamAgentTransactor.DeletePairedClientAsync(pairedClientDescription.Id).ConfigureAwait(false);
                // Removed only after the delete call succeeded; a failure leaves the entry in the
                // list.
                _PairedClients.Remove(pairedClientDescription);
                // Raised after removal, so handlers see the list without this device.
                if (own)
                    Disconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any failure, one from a Disconnected handler included, reaches the caller as a
                // FunctionalException that uses the same localized text as message and caption and
                // keeps the original as inner exception.
                throw new FunctionalException(Text.PairedClientsManagerDeletePairedClientException, Text.PairedClientsManagerDeletePairedClientException, ex);
            }
            finally
            {
                // Reset whether the delete succeeded or not.
                IsBusy = false;
            }
        }
    }
}
