using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Allevik.Entities;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;

namespace Allevik.Transport
{
    /// <summary>
    /// Sits between the local Core and the client and keeps them in step with the team server, over
    /// plain HTTP and JSON to the parameters' Url. Changes from the client go to the server while a
    /// session is active and come back, with the other clients' changes, when the server is polled;
    /// without a session they are applied here and kept until one starts.
    /// </summary>
    public class TeamAgentTransactor : Transactor, INotifyPropertyChanged
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private readonly TeamAgentTransactorParameters parameters;
        private readonly Type transportType;
        private readonly AsyncLock pollLock = new AsyncLock();
        private readonly List<ChangeSet> pendingChangeSets = new List<ChangeSet>();
        private HttpClient httpClient;
        private string sessionId;
        private long sequence;
        private Permissions permissions = new Permissions();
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
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Guid PersonId { get; set; }
        public Guid? PairedClientId => parameters.PairedClientId;
        public Guid[] AdminIds { get; private set; } = Array.Empty<Guid>();
        public Guid[] ExtrapolatedSuperviseeIds { get => extrapolatedSuperviseeIds; private set => Set(ref extrapolatedSuperviseeIds, value); }
        public bool HasTimingControl { get => hasTimingControl; private set => Set(ref hasTimingControl, value); }
        public bool IsAdmin { get => isAdmin; private set => Set(ref isAdmin, value); }
        public bool IsOffline { get => isOffline; private set => Set(ref isOffline, value); }
        public bool IsReconnecting { get => isReconnecting; private set => Set(ref isReconnecting, value); }
        public bool IsSessionActive { get => isSessionActive; private set => Set(ref isSessionActive, value); }
        public bool IsTransmitting { get => isTransmitting; private set => Set(ref isTransmitting, value); }
        public TimeSpan? MemberPeriodWindow => permissions.MemberPeriodWindow;
        public bool MembersCanCreateAttributes => permissions.MembersCanCreateAttributes;
        public bool MembersCanCreateItems => permissions.MembersCanCreateItems;
        public bool MembersCanDeleteAttributes => permissions.MembersCanDeleteAttributes;
        public bool MembersCanDeleteItems => permissions.MembersCanDeleteItems;
        public bool MembersCanReadAllItems => permissions.MembersCanReadAllItems;
        public bool MembersCanUpdateAttributes => permissions.MembersCanUpdateAttributes;
        public bool MembersCanUpdateItems => permissions.MembersCanUpdateItems;

        public TeamAgentTransactorParameters GetParameters() => parameters;

        /// <summary>
        /// Works without the server: changes stay local until a session starts.
        /// </summary>
        public Task StartOfflineAsync(Guid? personId = null, DateTime? lastSynchronized = null, bool resumeTiming = false)
        {
            if (personId != null)
                PersonId = personId.Value;
            IsOffline = true;
            HasTimingControl = true;
            return Task.CompletedTask;
        }

        #region Server calls

        /// <summary>
        /// Posts one request; the server answers a refusal with a client error, a rejected change
        /// set with its reason, and an unknown or replaced session with 410 Gone.
        /// </summary>
        private async Task<JToken> CallAsync(string operation, object body = null)
        {
            httpClient ??= new HttpClient { BaseAddress = new Uri(parameters.Url.TrimEnd('/') + "/") };
            var request = new HttpRequestMessage(HttpMethod.Post, operation) { Content = new StringContent(TeamJson.Serialize(body), Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("Client", PairedClientId?.ToString());
            request.Headers.TryAddWithoutValidation("Session", sessionId);
            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new TeamConnectionFailedException(ex);
            }
            var answer = TeamJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    return answer;
                case HttpStatusCode.Conflict:
                    throw new ChangeSetRejectedException(this, answer["Reason"].To<ChangeSetRejectionReason>(), (string)answer["Message"]);
                case HttpStatusCode.Gone:
                    if (IsSessionActive)
                    {
                        IsSessionActive = false;
                        SessionSuperseded?.Invoke(this, EventArgs.Empty);
                    }
                    throw new ClientErrorException(ClientError.NotAuthenticated);
                default:
                    throw new ClientErrorException(answer["Error"]?.To<ClientError>() ?? ClientError.NonspecificCommunicationFailure);
            }
        }

        /// <summary>
        /// The pairing brings the team's frame and the person's standing, so a client can be made on
        /// this agent before a session starts.
        /// </summary>
        private async Task<PairedClientDescription> PairAsync(object credentials)
        {
            var answer = await CallAsync("pair", credentials).ConfigureAwait(false);
            var pairedClient = answer["PairedClient"].To<PairedClientDescription>();
            parameters.PairedClientId = pairedClient.Id;
            PersonId = pairedClient.PersonId;
            if (Registrar != null)
                await ReloadAsync(answer).ConfigureAwait(false);
            ApplyState(answer["State"]);
            return pairedClient;
        }

        public Task<PairedClientDescription> PairWithCloudAsync(string accountLogin, string personLogin, string password, string clientName, ClientType clientType) =>
            PairAsync(new { Account = accountLogin, Login = personLogin, Password = password, Name = clientName });

        public Task<PairedClientDescription> PairWithServerAsync(string personLogin, string password, string clientName, ClientType clientType) =>
            PairAsync(new { Login = personLogin, Password = password, Name = clientName });

        private void ApplyState(JToken state)
        {
            AdminIds = state["AdminIds"].To<Guid[]>();
            permissions = state["Permissions"].To<Permissions>();
            var superviseeIds = state["ExtrapolatedSuperviseeIds"].To<Guid[]>();
            if (!superviseeIds.SequenceEqual(ExtrapolatedSuperviseeIds ?? Array.Empty<Guid>()))
                ExtrapolatedSuperviseeIds = superviseeIds;
            HasTimingControl = (bool)state["HasTimingControl"];
            IsAdmin = AdminIds.Contains(PersonId);
        }

        /// <summary>
        /// Brings Core to the server's frame: what the frame lacks is deleted, the rest is written.
        /// </summary>
        private async Task<Frame> ReloadAsync(JToken answer)
        {
            var frame = answer["Frame"].To<Frame>();
            var local = await Registrar.SnapshotAsync().ConfigureAwait(false);
            List<TKey> Missing<TKey, TValue>(Dictionary<TKey, TValue> present, Dictionary<TKey, TValue> kept) => present.Keys.Where(key => !kept.ContainsKey(key)).ToList();
            await Registrar.ApplyChangesAsync(new ChangeSet(frame.Attributes, frame.AttributeValues, frame.EnumerationValues, frame.Interests, frame.Items, frame.People, frame.Periods,
                Missing(local.Attributes, frame.Attributes), Missing(local.AttributeValues, frame.AttributeValues), Missing(local.EnumerationValues, frame.EnumerationValues), Missing(local.Interests, frame.Interests),
                Missing(local.Items, frame.Items), Missing(local.People, frame.People), Missing(local.Periods, frame.Periods),
                frame.PeriodsTiming.Except(local.PeriodsTiming).ToList(), local.PeriodsTiming.Where(frame.Periods.ContainsKey).Except(frame.PeriodsTiming).ToList())).ConfigureAwait(false);
            sequence = (long)answer["Sequence"];
            return frame;
        }

        /// <summary>
        /// Starts a session with the pairing, reloads the server's frame and then sends the changes
        /// made without a session; if the server refuses those, the frame is reloaded again.
        /// </summary>
        public async Task<TeamAgentSessionStarted> StartSessionAsync(bool lastSaveWasForeground)
        {
            var started = new TeamAgentSessionStarted();
            using (await pollLock.LockAsync().ConfigureAwait(false))
            {
                var answer = await CallAsync("session").ConfigureAwait(false);
                sessionId = (string)answer["Session"];
                PersonId = (Guid)answer["PersonId"];
                await ReloadAsync(answer).ConfigureAwait(false);
                ApplyState(answer["State"]);
                IsOffline = false;
                IsSessionActive = true;
            }
            try
            {
                await SendPendingChangeSetsAsync().ConfigureAwait(false);
            }
            catch (ChangeSetRejectedException ex)
            {
                started.ResyncWasRequired = true;
                started.RejectionException = ex;
                await ResetSynchronizationAsync().ConfigureAwait(false);
            }
            _ = PollContinuallyAsync();
            return started;
        }

        private async Task SendPendingChangeSetsAsync()
        {
            var changeSets = pendingChangeSets.ToArray();
            pendingChangeSets.Clear();
            foreach (var changeSet in changeSets)
                await TransmitAsync(changeSet).ConfigureAwait(false);
            await WaitForChangesRoundtripAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Polls while the session lasts and this agent is connected; a server out of reach puts the
        /// agent in transient offline mode until it answers again.
        /// </summary>
        private async Task PollContinuallyAsync()
        {
            while (IsSessionActive && Registrar != null)
            {
                await Task.Delay(PollInterval).ConfigureAwait(false);
                try
                {
                    if (IsOffline)
                    {
                        IsReconnecting = true;
                        await CallAsync("poll", new { Since = sequence }).ConfigureAwait(false);
                        IsOffline = false;
                        await SendPendingChangeSetsAsync().ConfigureAwait(false);
                        ExitedTransientOfflineMode?.Invoke(this, new ExitedTransientOfflineModeEventArgs());
                    }
                    else
                        await WaitForChangesRoundtripAsync().ConfigureAwait(false);
                }
                catch (TeamConnectionFailedException)
                {
                    if (!IsOffline)
                        EnteredTransientOfflineMode?.Invoke(this, EventArgs.Empty);
                    IsOffline = true;
                }
                catch (Exception ex) when (IsSessionActive)
                {
                    CommunicationError?.Invoke(this, new CommunicationErrorEventArgs { Exception = ex });
                }
                finally
                {
                    IsReconnecting = false;
                }
            }
        }

        /// <summary>
        /// Sends the change set while a session is active; otherwise, or when the server is out of
        /// reach, keeps it for later and returns true: it is then to be applied here.
        /// </summary>
        private async Task<bool> TransmitAsync(ChangeSet changeSet)
        {
            if (IsSessionActive && !IsOffline)
                try
                {
                    IsTransmitting = true;
                    await CallAsync("apply", new { ChangeSet = changeSet }).ConfigureAwait(false);
                    return false;
                }
                catch (TeamConnectionFailedException)
                {
                    IsOffline = true;
                    EnteredTransientOfflineMode?.Invoke(this, EventArgs.Empty);
                }
                catch (ChangeSetRejectedException ex)
                {
                    ChangesApplicationRejected?.Invoke(this, new ChangesApplicationRejectedEventArgs { ChangeSet = changeSet, Exception = ex, Reason = ex.Reason });
                    throw;
                }
                finally
                {
                    IsTransmitting = false;
                }
            pendingChangeSets.Add(changeSet);
            return true;
        }

        /// <summary>
        /// Changes applied by the client reach Core only through the server while a session is active.
        /// </summary>
        protected override Task<bool> ProcessChangesBeforeApplicationAsync(ChangeSet changesToBeApplied) => TransmitAsync(changesToBeApplied);

        public async Task SendChangeApplicationAsync(ChangeSet changeSet)
        {
            if (await TransmitAsync(changeSet).ConfigureAwait(false))
                await Registrar.ApplyChangesAsync(changeSet).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the changes the server accepted since the last poll, the client's own included. A
        /// change set Core refuses means the two have parted, and the server's frame is reloaded.
        /// </summary>
        public async Task WaitForChangesRoundtripAsync()
        {
            using (await pollLock.LockAsync().ConfigureAwait(false))
            {
                if (!IsSessionActive || IsOffline)
                    return;
                var answer = await CallAsync("poll", new { Since = sequence }).ConfigureAwait(false);
                foreach (var change in answer["Changes"])
                    try
                    {
                        await Registrar.ApplyChangesAsync(change["ChangeSet"].To<ChangeSet>()).ConfigureAwait(false);
                        sequence = (long)change["Sequence"];
                    }
                    catch (ChangeSetRejectedException ex)
                    {
                        SynchronizationReacquisitionStarted?.Invoke(this, new SynchronizationReacquisitionStartedEventArgs { ChangeSetRejectionException = ex });
                        await ReloadAsync(await CallAsync("frame").ConfigureAwait(false)).ConfigureAwait(false);
                        SynchronizationReacquisitionFinished?.Invoke(this, EventArgs.Empty);
                        break;
                    }
                ApplyState(answer["State"]);
            }
        }

        public async Task<Frame> ResetSynchronizationAsync()
        {
            using (await pollLock.LockAsync().ConfigureAwait(false))
                return await ReloadAsync(await CallAsync("frame").ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task TakeTimingControlAsync()
        {
            if (IsSessionActive)
                await CallAsync("timing").ConfigureAwait(false);
            HasTimingControl = true;
        }

        /// <summary>
        /// Without a session there is nothing to end. The session is marked inactive before the
        /// server drops it, so a poll answered in between is not taken for a superseding session.
        /// </summary>
        public async Task DisconnectFromTeamAsync()
        {
            if (!IsSessionActive)
                return;
            IsSessionActive = false;
            await CallAsync("disconnect").ConfigureAwait(false);
        }

        private async Task<T> GetPersonAsync<T>(Guid personId, string field) => (await CallAsync("getPerson", new { PersonId = personId }).ConfigureAwait(false))[field].To<T>();

        public Task<bool> GetPersonIsEnabledAsync(Guid personId) => GetPersonAsync<bool>(personId, "IsEnabled");
        public Task<string> GetPersonLoginAsync(Guid personId) => GetPersonAsync<string>(personId, "Login");
        public Task<Supervision> GetPersonSupervisionAsync(Guid personId) => GetPersonAsync<Supervision>(personId, "Supervision");
        public Task SetPersonIsAdminAsync(Guid personId, bool isAdmin) => CallAsync("setPerson", new { PersonId = personId, IsAdmin = isAdmin });
        public Task SetPersonIsEnabledAsync(Guid personId, bool isEnabled) => CallAsync("setPerson", new { PersonId = personId, IsEnabled = isEnabled });
        public Task SetPersonLoginAsync(Guid personId, string login) => CallAsync("setPerson", new { PersonId = personId, Login = login });
        public Task SetPersonPasswordAsync(Guid personId, string password) => CallAsync("setPerson", new { PersonId = personId, Password = password });
        public Task SetPersonSupervisionAsync(Guid personId, Supervision supervision) => CallAsync("setPerson", new { PersonId = personId, Supervision = supervision });
        public Task SetTeamPermissionsAsync(Permissions permissions) => CallAsync("permissions", permissions);
        public Task SetOwnPasswordAsync(string oldPassword, string newPassword) => CallAsync("ownPassword", new { OldPassword = oldPassword, NewPassword = newPassword });
        public async Task<PairedClientDescription[]> GetPairedClientsAsync() => (await CallAsync("pairedClients").ConfigureAwait(false)).To<PairedClientDescription[]>();
        public Task DeletePairedClientAsync(Guid pairedClientId) => CallAsync("deletePairedClient", new { Id = pairedClientId });

        /// <summary>
        /// Deleting this device's pairing ends its session; the device must pair again. The session
        /// is marked inactive before the server drops it, so a poll answered in between is not taken
        /// for a superseding session.
        /// </summary>
        public async Task DeleteOwnPairedClientAsync(Guid pairedClientId)
        {
            IsSessionActive = false;
            await DeletePairedClientAsync(pairedClientId).ConfigureAwait(false);
            parameters.PairedClientId = null;
        }

        public async Task<ApiAccessGrantDescription[]> GetApiAccessGrantsAsync() => (await CallAsync("apiAccessGrants").ConfigureAwait(false)).To<ApiAccessGrantDescription[]>();
        public Task CreateApiAccessGrantAsync(Guid apiAccessGrantId, string name) => CallAsync("createApiAccessGrant", new { Id = apiAccessGrantId, Name = name });
        public Task RenameApiAccessGrantAsync(Guid apiAccessGrantId, string name) => CallAsync("renameApiAccessGrant", new { Id = apiAccessGrantId, Name = name });
        public Task DeleteApiAccessGrantAsync(Guid apiAccessGrantId) => CallAsync("deleteApiAccessGrant", new { Id = apiAccessGrantId });
        #endregion
    }
}
