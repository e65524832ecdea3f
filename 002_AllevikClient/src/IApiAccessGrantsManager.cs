/*
 * Contract for a bindable manager of API access grants. Its asynchronous create, delete and rename
 * calls act on the grants exposed through the read-only ApiAccessGrants collection. IsBusy is a
 * property a bound UI can watch through PropertyChanged. WrapTarget exposes the underlying
 * ApiAccessGrantsManager.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Allevik.Transport;

namespace Allevik.Client
{
    public interface IApiAccessGrantsManager : IWrapped<ApiAccessGrantsManager>, INotifyPropertyChanged
    {
        #region Interface
        /// <summary>
        /// Creation takes a caller-supplied Guid, so the caller, not the manager, chooses the new
        /// grant's identity.
        /// </summary>
        Task CreateApiAccessGrantAsync(Guid apiAccessGrantId, string name);
        Task DeleteApiAccessGrantAsync(ApiAccessGrantDescription apiAccessGrantDescription);
        Task RenameApiAccessGrantAsync(ApiAccessGrantDescription apiAccessGrantDescription, string newName);
        #endregion

        #region Properties
        bool IsBusy { get; }
        ReadOnlyObservableCollection<ApiAccessGrantDescription> ApiAccessGrants { get; }
        #endregion
    }
}
