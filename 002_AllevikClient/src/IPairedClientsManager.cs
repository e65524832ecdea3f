/*
 * Contract for a bindable list of paired clients, with an asynchronous delete, an IsBusy flag and
 * a Disconnected event carrying no data. WrapTarget gives the underlying PairedClientsManager.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Allevik.Transport;

namespace Allevik.Client
{
    public interface IPairedClientsManager : IWrapped<PairedClientsManager>, INotifyPropertyChanged
    {
        #region Events
        event EventHandler Disconnected;
        #endregion
        #region Interface
        Task DeletePairedClientAsync(PairedClientDescription pairedClientDescription);
        #endregion

        #region Properties
        bool IsBusy { get; }
        ReadOnlyObservableCollection<PairedClientDescription> PairedClients { get; }
        #endregion
    }
}
