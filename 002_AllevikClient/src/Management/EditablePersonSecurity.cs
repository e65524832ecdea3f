/*
 * Loads one person's security settings (login, password, admin flag, enabled flag, supervisors and
 * supervisees) from an active team session, lets them be edited through bindable properties, and
 * writes back only what differs. CreateAsync builds the instance through the private constructor
 * and InitializeAsync. InitializeAsync requires multiple-user mode and an active session, fetches
 * the stored values in parallel and copies them into the editable fields and collections. The
 * Loaded* properties keep that snapshot so CommitChangesAsync can compare against it.
 * CommitChangesAsync validates, writes the login first, then sends the remaining changes
 * concurrently.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Transport;

namespace Allevik.Client.Management
{
    public class EditablePersonSecurity : IEditablePersonSecurity, INotifyPropertyChanged
    {
        #region Constructors: EditablePersonSecurity

        /// <summary>
        /// Steps run in order, and each check throws before later state is set. PersonName is read
        /// before the user-mode check, so it is looked up even when that check then fails.
        /// </summary>
        private async Task InitializeAsync(IClientProxy clientProxy, Guid personId)
        {
            ClientProxy = clientProxy.WrapTarget;
            PersonId = personId;

            _PersonName = ClientProxy.PeopleById[PersonId].Name;

            if (ClientProxy.UserMode != UserMode.Multiple)
            {
                throw new FunctionalException(Text.TeamRequiredMessage, Text.TeamRequiredCaption);
            }

            // A null ManagedPersonIds gives an empty list. Supervisors and Supervisees are later
            // filtered from this set, so only managed people can appear in them.
            _AvailablePeople = new SynchronizedObservableCollection<IBindableGuidEntity>(
                ClientProxy.Owner,
                (ClientProxy.ManagedPersonIds ?? Enumerable.Empty<Guid>()).Select(id => ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(id, ClientProxy.PeopleById[id].Name))),
                SynchronizationMode.Send);

            // Because of ConfigureAwait(false), the rest of the method may continue off the
            // caller's context. The collections therefore get ClientProxy.Owner and Send mode
            // rather than relying on the current context.
            var teamAgentTransactor = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false);

            if (!teamAgentTransactor.IsSessionActive)
            {
                throw new FunctionalException(Text.EditablePersonSecurityTeamConnectionRequiredMessage, Text.EditablePersonSecurityTeamConnectionRequiredCaption);
            }

            // The admin flag comes from the session's AdminIds at load time. The stored per-person
            // reads below do not include it.
            _IsAdmin = teamAgentTransactor.AdminIds.Contains(PersonId);

            // Any failure in the three reads becomes a FunctionalException. PermissionRequired
            // client errors get the team-permission message, and anything else gets the
            // load-failure message, with the original kept as the inner exception.
            try
            {
                // All three requests start before any await, so they run concurrently. Awaiting
                // each task after WhenAll only unwraps a result that is already complete.
                var loadedIsEnabled = teamAgentTransactor.GetPersonIsEnabledAsync(PersonId);
                var loadedLogin = teamAgentTransactor.GetPersonLoginAsync(PersonId);
                var loadedSupervision = teamAgentTransactor.GetPersonSupervisionAsync(PersonId);

                await Task.WhenAll(loadedIsEnabled, loadedLogin, loadedSupervision);

                LoadedIsEnabled = await loadedIsEnabled;
                LoadedLogin = await loadedLogin;
                LoadedSupervision = await loadedSupervision;
            }
            catch (ClientErrorException ex) when (ex.ClientError == ClientError.PermissionRequired)
            {
                throw new FunctionalException(Text.TeamPermissionRequiredMessage, Text.TeamPermissionRequiredCaption, ex);
            }
            catch (Exception ex)
            {
                throw new FunctionalException(Text.EditablePersonSecurityGetFailedMessage, Text.EditablePersonSecurityGetFailedCaption, ex);
            }

            // The editable fields start as copies of the loaded values. CommitChangesAsync sends
            // login and enabled changes only when the fields differ from these snapshots.
            _IsEnabled = LoadedIsEnabled;
            _Login = LoadedLogin;

            _Supervisors = new SynchronizedObservableCollection<IBindableGuidEntity>(
                ClientProxy.Owner,
                _AvailablePeople.Where(p => LoadedSupervision.SupervisorIds.Contains(p.Id)),
                SynchronizationMode.Send);

            _Supervisees = new SynchronizedObservableCollection<IBindableGuidEntity>(
                ClientProxy.Owner,
                _AvailablePeople.Where(p => LoadedSupervision.SuperviseeIds.Contains(p.Id)),
                SynchronizationMode.Send);

            // A login that parses as a Guid is cleared, and the password becomes mandatory. For
            // example, a stored login "3f2504e0-4f89-11d3-9a0c-0305e82c3301" gives Login "",
            // SetPassword true and SetPasswordOptional false. Commit then rejects the blank login
            // until one is entered. Any other login leaves SetPassword false and lets the user opt
            // in.
            if (Guid.TryParse(_Login, out var loginAsId))
            {
                _Login = string.Empty;
                SetPassword = true;
                SetPasswordOptional = false;
            }
            else
            {
                SetPasswordOptional = true;
            }
        }

        /// <summary>
        /// Private, so instances come only from CreateAsync, which runs the asynchronous setup.
        /// </summary>
        private EditablePersonSecurity()
        {
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Returns only after InitializeAsync finishes. Any FunctionalException it throws
        /// propagates, so callers never receive a partly loaded object.
        /// </summary>
        public static async Task<IEditablePersonSecurity> CreateAsync(IClientProxy clientProxy, Guid personId)
        {
            var editablePersonSecurity = new EditablePersonSecurity();

            await editablePersonSecurity.InitializeAsync(clientProxy, personId);

            return editablePersonSecurity;
        }

        #endregion

        #region Events: Default

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Properties: EditablePersonSecurity

        private ClientProxy ClientProxy { get; set; }
        private bool LoadedIsEnabled { get; set; }
        private string LoadedLogin { get; set; }
        private Supervision LoadedSupervision { get; set; }
        private Guid PersonId { get; set; }

        /// <summary>
        /// Each read creates a new read-only wrapper over the same collection. The contents stay
        /// live, but the returned reference differs on every call.
        /// </summary>
        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople => new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailablePeople);

        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailablePeople;

        public string ConfirmPassword { get => _ConfirmPassword; set { _ConfirmPassword = value; OnPropertyChanged(nameof(ConfirmPassword)); } }

        private string _ConfirmPassword;

        public bool IsAdmin { get => _IsAdmin; set { _IsAdmin = value; OnPropertyChanged(nameof(IsAdmin)); } }

        private bool _IsAdmin;

        public bool IsEnabled { get => _IsEnabled; set { _IsEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }

        private bool _IsEnabled;

        public string Login { get => _Login; set { _Login = value; } }

        private string _Login;

        public string Password { get => _Password; set { _Password = value; OnPropertyChanged(nameof(Password)); } }

        private string _Password;

        public string PersonName => _PersonName;

        private string _PersonName;

        public bool SetPassword { get => _SetPassword; set { _SetPassword = value; OnPropertyChanged(nameof(SetPassword)); } }

        private bool _SetPassword;

        /// <summary>
        /// Only InitializeAsync sets this, from the kind of login that was loaded.
        /// </summary>
        public bool SetPasswordOptional { get => _SetPasswordOptional; private set { _SetPasswordOptional = value; OnPropertyChanged(nameof(SetPasswordOptional)); } }

        private bool _SetPasswordOptional;

        /// <summary>
        /// Exposed as mutable collections; CommitChangesAsync reads their Ids to build the new
        /// supervision.
        /// </summary>
        public SynchronizedObservableCollection<IBindableGuidEntity> Supervisees => _Supervisees;

        private SynchronizedObservableCollection<IBindableGuidEntity> _Supervisees;

        public SynchronizedObservableCollection<IBindableGuidEntity> Supervisors => _Supervisors;

        private SynchronizedObservableCollection<IBindableGuidEntity> _Supervisors;

        #endregion

        #region Methods: Internal

        /// <summary>
        /// The session is fetched and checked again here. All validation runs before any write is
        /// sent.
        /// </summary>
        public async Task CommitChangesAsync()
        {
            var teamAgentTransactor = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false);

            if (!teamAgentTransactor.IsSessionActive)
            {
                throw new FunctionalException(Text.TeamConnectionRequiredMessage, Text.TeamConnectionRequiredCaption);
            }

            if (string.IsNullOrWhiteSpace(_Login))
            {
                throw new FunctionalException(Text.EditablePersonSecurityLoginBlankMessage, Text.EditablePersonSecurityLoginBlankCaption);
            }

            // The password is checked only when SetPassword is true. It uses IsNullOrEmpty, unlike
            // the whitespace check on the login, so a password of " " passes if the confirmation
            // matches.
            if (_SetPassword)
            {
                if (string.IsNullOrEmpty(_Password))
                {
                    throw new FunctionalException(Text.EditablePersonSecurityPasswordBlankMessage, Text.EditablePersonSecurityPasswordBlankCaption);
                }

                if (_Password != _ConfirmPassword)
                {
                    throw new FunctionalException(Text.EditablePersonSecurityPasswordMismatchMessage, Text.EditablePersonSecurityPasswordMismatchCaption);
                }
            }

            try
            {
                // The login change is awaited on its own before any other write starts. A
                // DuplicateLogin failure therefore stops the commit before password, admin,
                // enabled or supervision changes are sent.
                if (LoadedLogin != _Login)
                {
                    await teamAgentTransactor.SetPersonLoginAsync(PersonId, _Login);
                }

                var setPersonSecurityTasks = new System.Collections.Generic.List<Task>();

                if (_SetPassword)
                {
                    setPersonSecurityTasks.Add(teamAgentTransactor.SetPersonPasswordAsync(PersonId, _Password));
                }

                // Admin status is compared with the session's current AdminIds, not with a copy
                // taken at load.
                if (teamAgentTransactor.AdminIds.Contains(PersonId) != _IsAdmin)
                {
                    setPersonSecurityTasks.Add(teamAgentTransactor.SetPersonIsAdminAsync(PersonId, _IsAdmin));
                }

                if (LoadedIsEnabled != _IsEnabled)
                {
                    setPersonSecurityTasks.Add(teamAgentTransactor.SetPersonIsEnabledAsync(PersonId, _IsEnabled));
                }

                // Both id lists are sorted before comparing, so order does not matter but
                // duplicates do. Loaded [B, A] against edited [A, B] is equal and sends nothing.
                // [A, A] against [A] differs and sends the whole new supervision.
                if (!(LoadedSupervision.SuperviseeIds.OrderBy(id => id).SequenceEqual(_Supervisees.Select(e => e.Id).OrderBy(id => id))
                    && LoadedSupervision.SupervisorIds.OrderBy(id => id).SequenceEqual(_Supervisors.Select(e => e.Id).OrderBy(id => id))))
                {
                    setPersonSecurityTasks.Add(teamAgentTransactor.SetPersonSupervisionAsync(PersonId, new Supervision { SuperviseeIds = _Supervisees.Select(e => e.Id).ToArray(), SupervisorIds = _Supervisors.Select(e => e.Id).ToArray() }));
                }

                // When nothing changed, no write after the login step is sent.
                if (setPersonSecurityTasks.Any())
                {
                    // A failed write is only translated, not undone. Writes that already
                    // completed, such as the login change, stay in place. DuplicateLogin and
                    // PermissionRequired get specific messages, with the attempted login formatted
                    // into the duplicate message. Anything else gets the save-failed message.
                    await Task.WhenAll(setPersonSecurityTasks);
                }
            }
            catch (ClientErrorException ex) when (ex.ClientError == ClientError.DuplicateLogin)
            {
                throw new FunctionalException(string.Format(Text.EditablePersonSecurityLoginAlreadyInUseMessage, _Login), Text.EditablePersonSecurityLoginAlreadyInUseCaption, ex);
            }
            catch (ClientErrorException ex) when (ex.ClientError == ClientError.PermissionRequired)
            {
                throw new FunctionalException(Text.TeamPermissionRequiredMessage, Text.TeamPermissionRequiredCaption, ex);
            }
            catch (Exception ex)
            {
                throw new FunctionalException(Text.EditablePersonSecuritySaveFailedMessage, Text.EditablePersonSecuritySaveFailedCaption, ex);
            }
        }

        #endregion

        #region Methods: Private

        private IBindableGuidEntity _GetPerson(Guid id)
        {
            return ClientProxy.WrapBindableGuidEntity(new BindableGuidEntity(id, ClientProxy.PeopleById[id].Name));
        }

        private bool _IsSupervisor(IBindableGuidEntity p)
        {
            return LoadedSupervision.SupervisorIds.Contains(p.Id);
        }

        private bool _IsSupervisee(IBindableGuidEntity p)
        {
            return LoadedSupervision.SuperviseeIds.Contains(p.Id);
        }

        #endregion
    }
}
