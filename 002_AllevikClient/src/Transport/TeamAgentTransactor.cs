using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Entities;

namespace Allevik.Transport
{
    /// <summary>
    /// Sits between the local Core and the client and keeps them in step with the team server.
    /// The members that talk to the server are not written yet and throw NotImplementedException.
    /// </summary>
    public class TeamAgentTransactor : Transactor, INotifyPropertyChanged
    {
        private readonly TeamAgentTransactorParameters parameters;
        private readonly Type transportType;
        private bool hasTimingControl, isAdmin, isOffline, isReconnecting, isSessionActive, isTransmitting;
        private Guid[] extrapolatedSuperviseeIds;

        /// <summary>
        /// A null transport type lets the agent choose one.
        /// </summary>
        public TeamAgentTransactor(TeamAgentTransactorParameters parameters, Type transportType = null)
        {
            this.parameters = parameters;
            this.transportType = transportType;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<ChangesApplicationRejectedEventArgs> ChangesApplicationRejected;
        public event EventHandler<CommunicationErrorEventArgs> CommunicationError;
        public event EventHandler EnteredTransientOfflineMode;
        public event EventHandler<ExitedTransientOfflineModeEventArgs> ExitedTransientOfflineMode;
        public event EventHandler SessionSuperseded;
        public event EventHandler SynchronizationReacquisitionFinished;
        public event EventHandler<SynchronizationReacquisitionStartedEventArgs> SynchronizationReacquisitionStarted;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Guid PersonId { get; set; }
        public Guid? PairedClientId { get; private set; }
        public Guid[] AdminIds { get; private set; } = Array.Empty<Guid>();
        public Guid[] ExtrapolatedSuperviseeIds { get => extrapolatedSuperviseeIds; private set => Set(ref extrapolatedSuperviseeIds, value); }
        public bool HasTimingControl { get => hasTimingControl; private set => Set(ref hasTimingControl, value); }
        public bool IsAdmin { get => isAdmin; private set => Set(ref isAdmin, value); }
        public bool IsOffline { get => isOffline; private set => Set(ref isOffline, value); }
        public bool IsReconnecting { get => isReconnecting; private set => Set(ref isReconnecting, value); }
        public bool IsSessionActive { get => isSessionActive; private set => Set(ref isSessionActive, value); }
        public bool IsTransmitting { get => isTransmitting; private set => Set(ref isTransmitting, value); }
        public TimeSpan? MemberPeriodWindow { get; private set; }
        public bool MembersCanCreateAttributes { get; private set; }
        public bool MembersCanCreateItems { get; private set; }
        public bool MembersCanDeleteAttributes { get; private set; }
        public bool MembersCanDeleteItems { get; private set; }
        public bool MembersCanReadAllItems { get; private set; }
        public bool MembersCanUpdateAttributes { get; private set; }
        public bool MembersCanUpdateItems { get; private set; }

        public TeamAgentTransactorParameters GetParameters() => parameters;

        /// <summary>
        /// Works without the server: changes stay local until a session starts.
        /// </summary>
        public Task StartOfflineAsync(Guid? personId = null, DateTime? lastSynchronized = null, bool resumeTiming = false)
        {
            if (personId != null)
                PersonId = personId.Value;
            IsOffline = true;
            return Task.CompletedTask;
        }

        #region Server calls (written with the transport)
        public Task<TeamAgentSessionStarted> StartSessionAsync(bool lastSaveWasForeground) => throw new NotImplementedException();
        public Task<PairedClientDescription> PairWithCloudAsync(string accountLogin, string personLogin, string password, string clientName, ClientType clientType) => throw new NotImplementedException();
        public Task<PairedClientDescription> PairWithServerAsync(string personLogin, string password, string clientName, ClientType clientType) => throw new NotImplementedException();
        public Task DisconnectFromTeamAsync() => throw new NotImplementedException();
        public Task SendChangeApplicationAsync(ChangeSet changeSet) => throw new NotImplementedException();
        public Task WaitForChangesRoundtripAsync() => throw new NotImplementedException();
        public Task TakeTimingControlAsync() => throw new NotImplementedException();
        public Task<Frame> ResetSynchronizationAsync() => throw new NotImplementedException();
        public Task<bool> GetPersonIsEnabledAsync(Guid personId) => throw new NotImplementedException();
        public Task<string> GetPersonLoginAsync(Guid personId) => throw new NotImplementedException();
        public Task<Supervision> GetPersonSupervisionAsync(Guid personId) => throw new NotImplementedException();
        public Task SetPersonIsAdminAsync(Guid personId, bool isAdmin) => throw new NotImplementedException();
        public Task SetPersonIsEnabledAsync(Guid personId, bool isEnabled) => throw new NotImplementedException();
        public Task SetPersonLoginAsync(Guid personId, string login) => throw new NotImplementedException();
        public Task SetPersonPasswordAsync(Guid personId, string password) => throw new NotImplementedException();
        public Task SetPersonSupervisionAsync(Guid personId, Supervision supervision) => throw new NotImplementedException();
        public Task SetTeamPermissionsAsync(Permissions permissions) => throw new NotImplementedException();
        public Task SetOwnPasswordAsync(string oldPassword, string newPassword) => throw new NotImplementedException();
        public Task<PairedClientDescription[]> GetPairedClientsAsync() => throw new NotImplementedException();
        public Task DeletePairedClientAsync(Guid pairedClientId) => throw new NotImplementedException();
        public Task DeleteOwnPairedClientAsync(Guid pairedClientId) => throw new NotImplementedException();
        public Task<ApiAccessGrantDescription[]> GetApiAccessGrantsAsync() => throw new NotImplementedException();
        public Task CreateApiAccessGrantAsync(Guid apiAccessGrantId, string name) => throw new NotImplementedException();
        public Task RenameApiAccessGrantAsync(Guid apiAccessGrantId, string name) => throw new NotImplementedException();
        public Task DeleteApiAccessGrantAsync(Guid apiAccessGrantId) => throw new NotImplementedException();
        #endregion
    }
}
