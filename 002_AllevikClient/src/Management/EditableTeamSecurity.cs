using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Transport;

namespace Allevik.Client.Management
{
    /// <summary>
    /// The editable team security.
    /// </summary>
    public class EditableTeamSecurity : IEditableTeamSecurity, INotifyPropertyChanged
    {
        private TimeSpan? _MemberPeriodWindow;

        private bool _MembersCanCreateAttributes;

        private bool _MembersCanCreateItems;

        private bool _MembersCanDeleteAttributes;

        private bool _MembersCanDeleteItems;

        private bool _MembersCanReadAllItems;

        private bool _MembersCanUpdateAttributes;

        private bool _MembersCanUpdateItems;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditableTeamSecurity"/> class.
        /// </summary>
        private EditableTeamSecurity()
        {
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for the specified instance.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The null-conditional call reads the delegate once, so a handler removed between the
            // check and the call does not cause a null reference.
            this.PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the PropertyChanged event for the specified instance.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets or sets the client proxy.
        /// </summary>
        /// <value>
        /// The client proxy.
        /// </value>
        private ClientProxy ClientProxy { get; set; }

        /// <summary>
        /// Gets or sets the loaded permissions.
        /// </summary>
        private Permissions LoadedPermissions { get; set; }

        /// <summary>
        /// Gets or sets the member period window.
        /// </summary>
        /// <value>
        /// The member period window.
        /// </value>
        public TimeSpan? MemberPeriodWindow
        {
            get
            {
                return this._MemberPeriodWindow;
            }

            // PropertyChanged is raised on every assignment, even when the value is the same.
            // Whether anything changed is decided only at commit.
            set
            {
                this._MemberPeriodWindow = value;
                this.OnPropertyChanged(nameof(this.MemberPeriodWindow));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can create item attributes.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can create item attributes, <c>false</c> otherwise.
        /// </value>
        public bool MembersCanCreateAttributes
        {
            get
            {
                return this._MembersCanCreateAttributes;
            }

            set
            {
                this._MembersCanCreateAttributes = value;
                this.OnPropertyChanged(nameof(this.MembersCanCreateAttributes));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can create items.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can create items, <c>false</c> otherwise.
        /// </value>
        public bool MembersCanCreateItems
        {
            get
            {
                return this._MembersCanCreateItems;
            }

            set
            {
                this._MembersCanCreateItems = value;
                this.OnPropertyChanged(nameof(this.MembersCanCreateItems));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can delete item attributes.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can delete item attributes, <c>false</c>
        /// otherwise.
        /// </value>
        public bool MembersCanDeleteAttributes
        {
            get
            {
                return this._MembersCanDeleteAttributes;
            }

            set
            {
                this._MembersCanDeleteAttributes = value;
                this.OnPropertyChanged(nameof(this.MembersCanDeleteAttributes));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can delete items.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can delete items, <c>false</c> otherwise.
        /// </value>
        public bool MembersCanDeleteItems
        {
            get
            {
                return this._MembersCanDeleteItems;
            }

            set
            {
                this._MembersCanDeleteItems = value;
                this.OnPropertyChanged(nameof(this.MembersCanDeleteItems));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can read every item.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can read every item, <c>false</c> if members
        /// can only read the items they created.
        /// </value>
        public bool MembersCanReadAllItems
        {
            get
            {
                return this._MembersCanReadAllItems;
            }

            set
            {
                this._MembersCanReadAllItems = value;
                this.OnPropertyChanged(nameof(this.MembersCanReadAllItems));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can update item attributes.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can update item attributes, <c>false</c>
        /// otherwise.
        /// </value>
        public bool MembersCanUpdateAttributes
        {
            get
            {
                return this._MembersCanUpdateAttributes;
            }

            set
            {
                this._MembersCanUpdateAttributes = value;
                this.OnPropertyChanged(nameof(this.MembersCanUpdateAttributes));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the team's members can update items.
        /// </summary>
        /// <value>
        /// <c>true</c> if the team's members can update items, <c>false</c> otherwise.
        /// </value>
        public bool MembersCanUpdateItems
        {
            get
            {
                return this._MembersCanUpdateItems;
            }

            set
            {
                this._MembersCanUpdateItems = value;
                this.OnPropertyChanged(nameof(this.MembersCanUpdateItems));
            }
        }

        /// <summary>
        /// Commits the changes in this instance.
        /// </summary>
        public async Task CommitChangesAsync()
        {
            // The registrar is looked up again on every commit. This lookup and the cast run
            // outside the try below, so their exceptions are not wrapped as save failures.
            TeamAgentTransactor teamAgentTransactor = await
                (this.ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false));
            // The session is checked again at commit because it may have ended since the object
            // was loaded.
            if (!teamAgentTransactor.IsSessionActive)
            {
                throw new FunctionalException(Text.TeamConnectionRequiredMessage, Text.TeamConnectionRequiredCaption);
            }

            // Only the save sits inside the try. The connection check above therefore surfaces its
            // own message instead of being rewrapped as a general save failure.
            try
            {
                // Compares against the snapshot taken at load or last save, so nothing is sent when every value
                // still matches it. Setting a value and then restoring it counts as no change. The
                // nullable window compares as lifted equality: null equals null, and null differs
                // from any set TimeSpan.
                if ((this._MemberPeriodWindow != this.LoadedPermissions.MemberPeriodWindow)
                    || (this._MembersCanCreateAttributes
                        != this.LoadedPermissions.MembersCanCreateAttributes)
                    || (this._MembersCanCreateItems
                        != this.LoadedPermissions.MembersCanCreateItems)
                    || (this._MembersCanDeleteAttributes
                        != this.LoadedPermissions.MembersCanDeleteAttributes)
                    || (this._MembersCanDeleteItems
                        != this.LoadedPermissions.MembersCanDeleteItems)
                    || (this._MembersCanReadAllItems
                        != this.LoadedPermissions.MembersCanReadAllItems)
                    || (this._MembersCanUpdateAttributes
                        != this.LoadedPermissions.MembersCanUpdateAttributes)
                    || (this._MembersCanUpdateItems
                        != this.LoadedPermissions.MembersCanUpdateItems))
                {
                    // All eight values are sent, not only the changed ones, so the server receives
                    // the whole permission set.
                    Permissions sentPermissions =
                        new Permissions
                        {
                            MemberPeriodWindow = this._MemberPeriodWindow,
                            MembersCanCreateAttributes = this._MembersCanCreateAttributes,
                            MembersCanCreateItems = this._MembersCanCreateItems,
                            MembersCanDeleteAttributes = this._MembersCanDeleteAttributes,
                            MembersCanDeleteItems = this._MembersCanDeleteItems,
                            MembersCanReadAllItems = this._MembersCanReadAllItems,
                            MembersCanUpdateAttributes = this._MembersCanUpdateAttributes,
                            MembersCanUpdateItems = this._MembersCanUpdateItems
                        };
                    await teamAgentTransactor.SetTeamPermissionsAsync(sentPermissions);
                    this.LoadedPermissions = sentPermissions;
                }
            }
            catch (ClientErrorException x)
                when (x.ClientError == ClientError.PermissionDenied)
            {
                // The filter lets only PermissionDenied reach this handler. Every other
                // ClientErrorException falls through to the general handler below, so the order of
                // these two catches matters.
                throw new FunctionalException(
                    Text.TeamPermissionRequiredMessage,
                    Text.TeamPermissionRequiredCaption,
                    x);
            }
            catch (Exception x)
            {
                // Any other failure from the save becomes a save-failed message, with the original
                // exception kept as the inner exception.
                throw new FunctionalException(
                    Text.EditableTeamSecuritySaveFailedMessage,
                    Text.EditableTeamSecuritySaveFailedCaption,
                    x);
            }
        }

        /// <summary>
        /// Creates the editable team security asynchronously based on current configuration.
        /// </summary>
        /// <param name="clientProxy">
        /// The <see cref="ClientProxy"/>.
        /// </param>
        /// <returns>
        /// The task object representing the asynchronous operation.
        /// </returns>
        public static async Task<IEditableTeamSecurity> CreateAsync(IClientProxy clientProxy)
        {
            // The constructor is private, so every instance goes through here, and its fields and
            // snapshot are always loaded before a caller can see it.
            EditableTeamSecurity editableTeamSecurity = new EditableTeamSecurity();
            await editableTeamSecurity.InitializeAsync(clientProxy);
            // The caller receives whatever WrapEditableTeamSecurity returns for this instance, not
            // necessarily this object itself.
            return clientProxy.WrapTarget.WrapEditableTeamSecurity(editableTeamSecurity);
        }

        private async Task InitializeAsync(IClientProxy clientProxy)
        {
            // Only the wrap target is kept. All later calls in this class go through it, not
            // through the proxy that was passed in.
            this.ClientProxy = clientProxy.WrapTarget;
            // Team permissions exist only in multiple-user mode. This fails before any registrar
            // lookup or network call is made.
            if (this.ClientProxy.UserMode != UserMode.Multiple)
            {
                throw new FunctionalException(
                    Text.TeamRequiredMessage,
                    Text.TeamRequiredCaption);
            }

            // Without an active session there is nothing to read permissions from, so loading
            // stops here with the connection message.
            TeamAgentTransactor teamAgentTransactor = await
                (this.ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false));
            if (!teamAgentTransactor.IsSessionActive)
            {
                throw new FunctionalException(Text.TeamConnectionRequiredMessage, Text.TeamConnectionRequiredCaption);
            }

            // Fields are assigned directly rather than through the properties, so loading raises
            // no PropertyChanged events.
            this._MemberPeriodWindow = teamAgentTransactor.MemberPeriodWindow;
            this._MembersCanCreateAttributes = teamAgentTransactor.MembersCanCreateAttributes;
            this._MembersCanCreateItems = teamAgentTransactor.MembersCanCreateItems;
            this._MembersCanDeleteAttributes = teamAgentTransactor.MembersCanDeleteAttributes;
            this._MembersCanDeleteItems = teamAgentTransactor.MembersCanDeleteItems;
            this._MembersCanReadAllItems = teamAgentTransactor.MembersCanReadAllItems;
            this._MembersCanUpdateAttributes = teamAgentTransactor.MembersCanUpdateAttributes;
            this._MembersCanUpdateItems = teamAgentTransactor.MembersCanUpdateItems;

            // A separate object holding the values just loaded. Later property sets change only
            // the fields, so this stays the baseline for the change check in CommitChangesAsync.
            this.LoadedPermissions = new Permissions
            {
                MemberPeriodWindow = this._MemberPeriodWindow,
                MembersCanCreateAttributes = this._MembersCanCreateAttributes,
                MembersCanCreateItems = this._MembersCanCreateItems,
                MembersCanDeleteAttributes = this._MembersCanDeleteAttributes,
                MembersCanDeleteItems = this._MembersCanDeleteItems,
                MembersCanReadAllItems = this._MembersCanReadAllItems,
                MembersCanUpdateAttributes = this._MembersCanUpdateAttributes,
                MembersCanUpdateItems = this._MembersCanUpdateItems
            };
        }
    }
}
