/*
 * Drives an onboarding flow that moves a local single-user database into a team cloud
 * subscription. SignUpAsync or SignInAsync call the web account API and store the normalized email
 * and password. SignInAsync and CheckConfirmationAsync also store an API key, and
 * CreateSubscriptionAsync refuses to run until that key is set. CreateSubscriptionAsync posts the
 * new subscription and then loads the local flat file. It snapshots the file's data, pairs this
 * device with the team cloud, uploads the snapshot and rebuilds views and graph configurations.
 * Finally it saves the team-backed data over the same file. Each operation shows progress through
 * Status, and property changes raise change notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Entities;
using Allevik.Transport;
using Photon.Web.Api.Client;
using Allevik.Client.Localization;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client
{
	/// <summary>
	/// Instances come only from Create, because the constructor is private. All mutable state lives
	/// in the fields below and is shared across the operations, so the order of calls matters: sign
	/// up or sign in first, then confirm if needed, then create the subscription.
	/// </summary>
	public class BindableTeamOnboarding : IBindableTeamOnboarding, IWrapped<BindableTeamOnboarding>, INotifyPropertyChanged, INotifyPropertyChanging
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public event PropertyChangingEventHandler PropertyChanging;

		/// <summary>
		/// Stays at the default Guid until SignInAsync or CheckConfirmationAsync gets all three
		/// account calls through. CreateSubscriptionAsync uses that default as its "not ready"
		/// test.
		/// </summary>
		private Guid apiKey;
		private readonly Uri apiBaseUri;
		/// <summary>
		/// True when the account's subscription list had at least one entry at the last sign-in or
		/// confirmation.
		/// </summary>
		private bool arePrexistingSubscriptions;
		private DateTime? billingStart;
		private readonly ClientType clientType;
		/// <summary>
		/// Set only after a sign-in or sign-up call succeeds, and stored trimmed and lower-cased.
		/// CheckConfirmationAsync reuses it unchanged.
		/// </summary>
		private string email;
		private readonly FileAccessorBase fileAccessor;
		/// <summary>
		/// Kept exactly as entered, without trimming, so CheckConfirmationAsync can request a token
		/// again later.
		/// </summary>
		private string password;
		private readonly SerializationType serializationType;
		/// <summary>
		/// Non-null only while an operation is running; every operation clears it in a finally
		/// block.
		/// </summary>
		private string status;
		/// <summary>
		/// Passed to each ClientProxyConfiguration that CreateSubscriptionAsync builds, both for
		/// the local proxy and for the team proxy.
		/// </summary>
		private readonly SynchronizationContext synchronizationContext;
		/// <summary>
		/// Becomes the Url of the team agent transactor when this device is paired with the cloud.
		/// </summary>
		private string teamCloudUrl;

		/// <summary>
		/// Builds the instance and hands it to the supplied wrapping function. The caller receives
		/// whatever that function returns.
		/// </summary>
		public static IBindableTeamOnboarding Create(Func<BindableTeamOnboarding, IBindableTeamOnboarding> wrapBindableTeamOnboarding, Uri apiBaseUri, FileAccessorBase fileAccessor, SerializationType serializationType, SynchronizationContext synchronizationContext, string teamCloudUrl, ClientType clientType) => wrapBindableTeamOnboarding.Invoke(new BindableTeamOnboarding(apiBaseUri, fileAccessor, serializationType, synchronizationContext, teamCloudUrl, clientType));

		private BindableTeamOnboarding(Uri apiBaseUri, FileAccessorBase fileAccessor, SerializationType serializationType, SynchronizationContext synchronizationContext, string teamCloudUrl, ClientType clientType)
		{
			this.apiBaseUri = apiBaseUri;
			this.fileAccessor = fileAccessor;
			this.serializationType = serializationType;
			this.synchronizationContext = synchronizationContext;
			this.teamCloudUrl = teamCloudUrl;
			this.clientType = clientType;
		}

		/// <summary>
		/// Requests the API key again with the stored credentials, which is how a sign-up flow
		/// obtains a key. It throws InvalidOperationException instead of FunctionalException when
		/// neither SignInAsync nor SignUpAsync has stored credentials.
		/// </summary>
		public async Task CheckConfirmationAsync()
		{
			if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
				throw new InvalidOperationException();

			// The outer try/finally clears Status even when the inner catch rethrows.
			Status = Text.TeamOnboardingConfirmingAccount;
			try
			{
				try
				{
					using (var proxy = new Proxy(apiBaseUri))
					{
						var account = proxy.GetService<Account>();
						// The token is set on the service before the next two calls, which depend
						// on it.
						var apiKey = await account.GetRememberTokenAsync(email, password).ConfigureAwait(false);
						account.ApiKey = apiKey;
						var grindstoneTeamCloudSubscriptions = await account.GetGrindstoneTeamCloudSubscriptionsAsync().ConfigureAwait(false);
						ArePrexistingSubscriptions = grindstoneTeamCloudSubscriptions.Any();
						BillingStart = await account.GetBillingStartGrindstoneTeamCloudSubscriptionAsync().ConfigureAwait(false);
						// The field is assigned last, so if either later call fails, the previous
						// key stays in place.
						this.apiKey = apiKey;
					}
				}
				catch (Exception exception)
				{
					// Every failure, API errors included, is wrapped with the original message
					// formatted into localized text.
					throw new FunctionalException(string.Format(Text.TeamOnboardingAccountConfirmationFailedMessage, exception.Message), Text.TeamOnboardingAccountConfirmationFailed, exception);
				}
			}
			finally
			{
				Status = null;
			}
		}

		/// <summary>
		/// Needs a key from SignInAsync or CheckConfirmationAsync. It works in two phases, each
		/// with its own Status: first it posts the subscription, then it uploads the local data. If
		/// the post fails, the upload never starts.
		/// </summary>
		public async Task CreateSubscriptionAsync(string subscriptionName, string subscriptionLogin, string adminName,
				string adminLogin, string adminPassword, string confirmAdminPassword, string deviceName)
		{
			if (this.apiKey == default)
				throw new InvalidOperationException();

			// The checks run in a fixed order, and only the first missing or mismatched field is
			// reported.
			if (string.IsNullOrWhiteSpace(subscriptionName))
				throw new FunctionalException(Text.TeamOnboardingSubscriptionNameRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(subscriptionLogin))
				throw new FunctionalException(Text.TeamOnboardingSubscriptionLoginRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(adminName))
				throw new FunctionalException(Text.TeamOnboardingAdminNameRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(adminLogin))
				throw new FunctionalException(Text.TeamOnboardingAdminLoginRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(adminPassword))
				throw new FunctionalException(Text.TeamOnboardingAdminPasswordRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(confirmAdminPassword))
				throw new FunctionalException(Text.TeamOnboardingConfirmAdminPasswordRequired, Text.RequiredFieldMissing);

			// An exact, untrimmed comparison, so "pass" and "pass " count as different.
			if (adminPassword != confirmAdminPassword)
				throw new FunctionalException(Text.TeamOnboardingAdminMatchingPasswordRequired, Text.PasswordsDoNotMatch);

			if (string.IsNullOrWhiteSpace(deviceName))
				throw new FunctionalException(Text.TeamOnboardingDeviceNameRequired, Text.RequiredFieldMissing);

			// Both logins are trimmed and lower-cased, so " TeamA " becomes "teama". The same
			// values are used for the post and for PairWithCloudAsync, which keeps the two calls
			// consistent.
			var lowerCaseSubscriptionLogin = subscriptionLogin.Trim().ToLowerInvariant();
			var lowerCaseAdminLogin = adminLogin.Trim().ToLowerInvariant();

			Status = Text.TeamOnboardingCreatingSubscription;
			try
			{
				try
				{
					using (var proxy = new Proxy(apiBaseUri))
					{
						var account = proxy.GetService<Account>();
						account.ApiKey = this.apiKey;
						await account.PostGrindstoneTeamCloudSubscriptionAsync(new GrindstoneTeamCloudSubscription
							{
								Name = subscriptionName.Trim(),
								Login = lowerCaseSubscriptionLogin,
								Admins = new List<GrindstoneTeamCloudSubscriptionAdmin>
								{
									new GrindstoneTeamCloudSubscriptionAdmin
									{
										Name = adminName.Trim(),
										Login = lowerCaseAdminLogin,
										Password = adminPassword,
										IsEnabled = true
									}
								}
							}).ConfigureAwait(false);
					}
				}
				catch (ApiErrorException exception)
				{
					throw new FunctionalException(exception.Message, Text.TeamOnboardingCreateSubscriptionFailed, exception);
				}
				catch (Exception exception)
				{
					throw new FunctionalException(string.Format(Text.TeamOnboardingCreateSubscriptionFailedMessage, exception.Message), Text.TeamOnboardingCreateSubscriptionFailed, exception);
				}
			}
			finally
			{
				Status = null;
			}

			// Runs only after the subscription post has succeeded.
			Status = Text.TeamOnboardingUploadingData;
			try
			{
				// The entire upload runs inside Task.Run, away from the caller's thread.
				await Task.Run(async () =>
				{
					// The first flow stack is used only to read the local file. It is disconnected
					// before the team connection opens.
					var transactor = await new Core().StartFlowStackAsync().ConfigureAwait(false);
					var clientProxyConfiguration = new ClientProxyConfiguration(this.synchronizationContext);
					// The file is read in the format named by serializationType. The same format
					// is used to save it at the end.
					var loadedClientProxy = this.serializationType == SerializationType.Xml ? (await FlatFile.LoadXmlAsync(this.fileAccessor, transactor, clientProxyConfiguration).ConfigureAwait(false)) : await FlatFile.LoadJsonAsync(this.fileAccessor, transactor, clientProxyConfiguration).ConfigureAwait(false);
					var clientProxy = loadedClientProxy.ClientProxy;
					// Only single-user files can be moved. A file that is already multi-user stops
					// here, before anything is uploaded.
					if (clientProxy.UserMode != UserMode.Single)
						throw new FunctionalException(Text.TeamOnboardingInvalidDatabaseTypeMessage, Text.TeamOnboardingInvalidDatabaseType);

					// The local person's id is kept so that ownership and predicates can be moved
					// to the paired person's id later.
					var originalPersonId = clientProxy.PersonId;
					// The snapshot holds the entity data that will be uploaded once the local
					// proxy is gone.
					var frame = await transactor.SnapshotAsync().ConfigureAwait(false);
					var wrappedClientProxy = clientProxy.WrapTarget;
					// Graph configurations and view settings are materialized into lists here
					// because the proxy they come from is disconnected next.
					var subscriptionEnumerationValueBindableGraphConfigurations = wrappedClientProxy.EnumerationValueBindableGraphConfigurations.ToList();
					var subscriptionInterestBindableGraphConfigurations = wrappedClientProxy.InterestBindableGraphConfigurations.ToList();
					var subscriptionItemBindableGraphConfigurations = wrappedClientProxy.ItemBindableGraphConfigurations.ToList();
					var subscriptionPeriodBindableGraphConfigurations = wrappedClientProxy.PeriodBindableGraphConfigurations.ToList();
					var subscriptionPersonBindableGraphConfigurations = wrappedClientProxy.PersonBindableGraphConfigurations.ToList();
					var subscriptionAttributeViews = clientProxy.AttributeViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition)).ToList();
					var subscriptionEnumerationValueViews = clientProxy.EnumerationValueViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
					var subscriptionInterestViews = clientProxy.InterestViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
					var subscriptionEntityViews = clientProxy.ItemViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
					var subscriptionPeriodViews = clientProxy.PeriodViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
					var subscriptionPersonViews = clientProxy.PersonViews.Select(v => (new ViewBaseSettings { Id = v.Id, Monitor = v.Monitor, Name = v.Name, SortColumnIndex = v.SortColumnIndex, SortDescending = v.SortDescending }, v.PredicateDefinition, v.LastBindableGraphConfiguration)).ToList();
					// DisconnectAsync yields a task, and that task is awaited as well, so
					// disconnection is complete before the transactor is shut down.
					await (await clientProxy.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
					await transactor.DisconnectAsync(default(DisconnectReason)).ConfigureAwait(false);
					clientProxy = null;

					// A new flow stack carries the team connection.
					transactor = await new Core().StartFlowStackAsync().ConfigureAwait(false);
					var teamAgentTransactor = await transactor.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters {Url = teamCloudUrl})).ConfigureAwait(false);
					// Pairing returns the PersonId this device uses on the team side. That id
					// replaces originalPersonId everywhere below.
					var clientPaired = await teamAgentTransactor.PairWithCloudAsync(lowerCaseSubscriptionLogin, lowerCaseAdminLogin, adminPassword, deviceName, clientType).ConfigureAwait(false);
					await teamAgentTransactor.StartSessionAsync(true).ConfigureAwait(false);
					// The team proxy runs in Multiple mode as the paired person, so the uploaded
					// data comes back into it.
					var teamClientProxy = await ClientProxy.CreateAsync(teamAgentTransactor, new ClientProxyConfiguration(synchronizationContext) { PersonId = clientPaired.PersonId, UserMode = UserMode.Multiple }).ConfigureAwait(false);
					// Interests and periods owned by the local person are reassigned to the paired
					// person, while those of other people are kept as they are. The local person
					// is left out of People, and the remaining slots are null.
					var changeSetToReconcile = new ChangeSet(
						frame.Attributes,
						frame.AttributeValues,
						frame.EnumerationValues,
						frame.Interests.ToDictionary(kv => kv.Key, kv => kv.Value.PersonId != originalPersonId ? kv.Value : new ItemPersonCorrelation<Interest>(kv.Value.ItemId, clientPaired.PersonId, kv.Value.CorrelatedEntity)),
						frame.Items,
						frame.People.Where(kv => kv.Key != originalPersonId).ToDictionary(kv => kv.Key, kv => kv.Value),
						frame.Periods.ToDictionary(kv => kv.Key, kv => kv.Value.PersonId != originalPersonId ? kv.Value : new ItemPersonCorrelation<Period>(kv.Value.ItemId, clientPaired.PersonId, kv.Value.CorrelatedEntity)),
						null, null, null, null, null, null, null, null, null
					);
					// The paired person is added with the name held by the team side and with the
					// WentAway value of the local person.
					var peopleToAdd = new Dictionary<Guid, Person>();
					peopleToAdd.Add(clientPaired.PersonId, new Person((await teamAgentTransactor.SnapshotAsync().ConfigureAwait(false)).People[clientPaired.PersonId].Name, frame.People[originalPersonId].WentAway));
					changeSetToReconcile = ChangeSet.Merge(changeSetToReconcile, new ChangeSet(null, null, null, null, null, peopleToAdd, null, null, null, null, null, null, null, null, null, null));
					// The merged change set is split with the argument 100. The pieces are sent
					// one at a time, and each send is awaited before the next.
					var changeSetsToReconcile = changeSetToReconcile.Split(100);
					for (var i = 0; i < changeSetsToReconcile.Length; i++)
						await teamAgentTransactor.SendChangeApplicationAsync(changeSetsToReconcile[i]).ConfigureAwait(false);
					// The next steps rely on the uploaded data having come back through the team
					// connection into teamClientProxy.
					await teamAgentTransactor.WaitForChangesRoundtripAsync().ConfigureAwait(false);

					// Graph configurations are added to the wrapped target of the team proxy, in
					// their original order.
					var teamClientProxyTarget = teamClientProxy.WrapTarget;
					foreach(var subscriptionEnumerationValueBindableGraphConfiguration in subscriptionEnumerationValueBindableGraphConfigurations)
						teamClientProxyTarget.EnumerationValueBindableGraphConfigurations.Add(subscriptionEnumerationValueBindableGraphConfiguration);
					foreach(var subscriptionInterestBindableGraphConfiguration in subscriptionInterestBindableGraphConfigurations)
						teamClientProxyTarget.InterestBindableGraphConfigurations.Add(subscriptionInterestBindableGraphConfiguration);
					foreach(var subscriptionItemBindableGraphConfiguration in subscriptionItemBindableGraphConfigurations)
						teamClientProxyTarget.ItemBindableGraphConfigurations.Add(subscriptionItemBindableGraphConfiguration);
					foreach(var subscriptionPeriodBindableGraphConfiguration in subscriptionPeriodBindableGraphConfigurations)
						teamClientProxyTarget.PeriodBindableGraphConfigurations.Add(subscriptionPeriodBindableGraphConfiguration);
					foreach(var subscriptionPersonBindableGraphConfiguration in subscriptionPersonBindableGraphConfigurations)
						teamClientProxyTarget.PersonBindableGraphConfigurations.Add(subscriptionPersonBindableGraphConfiguration);
					// Attribute views are recreated one after another with their original
					// predicate. Unlike the other view kinds, they have no last configuration and
					// no id replacement.
					foreach (var (settings, predicateDefinition) in subscriptionAttributeViews)
						await teamClientProxy.CreateAttributeViewAsync(settings, predicateDefinition).ConfigureAwait(false);

					// For each remaining view kind, the view is created and its last configuration
					// is restored. Its predicate is then rewritten to replace originalPersonId
					// with the paired id. Those predicate updates are collected here and awaited
					// together later.
					var tasks = new List<Task>();
					foreach (var (settings, predicateDefinition, lastBindableGraphConfiguration) in subscriptionEnumerationValueViews)
					{
						var view = await teamClientProxy.CreateEnumerationValueViewAsync(settings, predicateDefinition).ConfigureAwait(false);
						view.LastBindableGraphConfiguration = lastBindableGraphConfiguration;
						tasks.Add(view.SetPredicateDefinitionAsync(view.PredicateDefinition.ReplaceId(originalPersonId, clientPaired.PersonId)));
					}
					foreach (var (settings, predicateDefinition, lastBindableGraphConfiguration) in subscriptionInterestViews)
					{
						var view = await teamClientProxy.CreateInterestViewAsync(settings, predicateDefinition).ConfigureAwait(false);
						view.LastBindableGraphConfiguration = lastBindableGraphConfiguration;
						tasks.Add(view.SetPredicateDefinitionAsync(view.PredicateDefinition.ReplaceId(originalPersonId, clientPaired.PersonId)));
					}
					foreach (var (settings, predicateDefinition, lastBindableGraphConfiguration) in subscriptionEntityViews)
					{
						var view = await teamClientProxy.CreateItemViewAsync(settings, predicateDefinition).ConfigureAwait(false);
						view.LastBindableGraphConfiguration = lastBindableGraphConfiguration;
						tasks.Add(view.SetPredicateDefinitionAsync(view.PredicateDefinition.ReplaceId(originalPersonId, clientPaired.PersonId)));
					}
					foreach (var (settings, predicateDefinition, lastBindableGraphConfiguration) in subscriptionPeriodViews)
					{
						var view = await teamClientProxy.CreatePeriodViewAsync(settings, predicateDefinition).ConfigureAwait(false);
						view.LastBindableGraphConfiguration = lastBindableGraphConfiguration;
						tasks.Add(view.SetPredicateDefinitionAsync(view.PredicateDefinition.ReplaceId(originalPersonId, clientPaired.PersonId)));
					}
					foreach (var (settings, predicateDefinition, lastBindableGraphConfiguration) in subscriptionPersonViews)
					{
						var view = await teamClientProxy.CreatePersonViewAsync(settings, predicateDefinition).ConfigureAwait(false);
						view.LastBindableGraphConfiguration = lastBindableGraphConfiguration;
						tasks.Add(view.SetPredicateDefinitionAsync(view.PredicateDefinition.ReplaceId(originalPersonId, clientPaired.PersonId)));
					}
					// Runs on the team proxy before the collected predicate updates are awaited.
					await DatabaseInitializers.OnlyTeamAsync(teamClientProxy).ConfigureAwait(false);
					// The guard skips Task.WhenAll when no such views exist.
					if (tasks.Any())
						await Task.WhenAll(tasks).ConfigureAwait(false);
					// The team connection is dropped before the team proxy's data is written over
					// the local file, in the format it was loaded from.
					await teamAgentTransactor.DisconnectFromTeamAsync().ConfigureAwait(false);
					if (this.serializationType == SerializationType.Xml)
						await FlatFile.SaveAsXmlAsync(this.fileAccessor, teamClientProxy, false).ConfigureAwait(false);
					else
						await FlatFile.SaveAsJsonAsync(this.fileAccessor, teamClientProxy, false).ConfigureAwait(false);
					// Disconnects the proxy and then its transactor, in the same order as the
					// local teardown above.
					await (await teamClientProxy.DisconnectAsync(true).ConfigureAwait(false)).ConfigureAwait(false);
					await transactor.DisconnectAsync(default(DisconnectReason)).ConfigureAwait(false);
				}).ConfigureAwait(false);
			}
			finally
			{
				// Status is cleared even if the upload fails, though by that point the
				// subscription has already been created.
				Status = null;
			}
		}

		/// <summary>
		/// Raises PropertyChanged for any subscribers.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

		/// <summary>
		/// Raises PropertyChanging for any subscribers.
		/// </summary>
		protected virtual void OnPropertyChanging(PropertyChangingEventArgs e) => PropertyChanging?.Invoke(this, e);

		protected void OnPropertyChanging([CallerMemberName] string propertyName = null) => OnPropertyChanging(new PropertyChangingEventArgs(propertyName));

		/// <summary>
		/// Uses the default equality comparer, so assigning an equal value raises nothing and
		/// returns false; for example, setting Status to null when it is already null. When the
		/// value differs, Changing is raised before the assignment and Changed after it.
		/// </summary>
		protected bool SetBackedProperty<TValue>(ref TValue backingField, in TValue value, [CallerMemberName] string propertyName = null)
		{
			if (!EqualityComparer<TValue>.Default.Equals(backingField, value))
			{
				OnPropertyChanging(propertyName);
				backingField = value;
				OnPropertyChanged(propertyName);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Validates the input, normalizes the email and requests a remember token. With that token
		/// it reads the subscription list and the billing start. Credentials and the key are stored
		/// only if every call succeeds.
		/// </summary>
		public async Task SignInAsync(string email, string password)
		{
			if (string.IsNullOrWhiteSpace(email))
				throw new FunctionalException(Text.TeamOnboardingEmailRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(password))
				throw new FunctionalException(Text.TeamOnboardingPasswordRequired, Text.RequiredFieldMissing);

			Status = Text.TeamOnboardingSigningIn;
			try
			{
				try
				{
					// Trimmed and lower-cased before use, so the stored email matches what was
					// sent.
					var lowerCaseEmail = email.Trim().ToLowerInvariant();
					using (var proxy = new Proxy(apiBaseUri))
					{
						var account = proxy.GetService<Account>();
						var apiKey = await account.GetRememberTokenAsync(lowerCaseEmail, password).ConfigureAwait(false);
						account.ApiKey = apiKey;
						var grindstoneTeamCloudSubscriptions = await account.GetGrindstoneTeamCloudSubscriptionsAsync().ConfigureAwait(false);
						ArePrexistingSubscriptions = grindstoneTeamCloudSubscriptions.Any();
						BillingStart = await account.GetBillingStartGrindstoneTeamCloudSubscriptionAsync().ConfigureAwait(false);
						this.apiKey = apiKey;
					}
					// These are set after the using block, so a failure leaves the earlier
					// credentials in place.
					this.email = lowerCaseEmail;
					this.password = password;
				}
				catch (ApiErrorException exception)
				{
					throw new FunctionalException(exception.Message, Text.TeamOnboardingSigningInFailed, exception);
				}
				catch (Exception exception)
				{
					throw new FunctionalException(string.Format(Text.TeamOnboardingSigningInFailedMessage, exception.Message), Text.TeamOnboardingSigningInFailed, exception);
				}
			}
			finally
			{
				Status = null;
			}
		}

		/// <summary>
		/// Creates the account but does not request a key. CheckConfirmationAsync must succeed
		/// before CreateSubscriptionAsync will run.
		/// </summary>
		public async Task SignUpAsync(string name, string email, string company, string password, string confirmPassword)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new FunctionalException(Text.TeamOnboardingNameRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(email))
				throw new FunctionalException(Text.TeamOnboardingEmailRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(password))
				throw new FunctionalException(Text.TeamOnboardingPasswordRequired, Text.RequiredFieldMissing);

			if (string.IsNullOrWhiteSpace(confirmPassword))
				throw new FunctionalException(Text.TeamOnboardingConfirmPasswordRequired, Text.RequiredFieldMissing);

			if (password != confirmPassword)
				throw new FunctionalException(Text.TeamOnboardingMatchingPasswordRequired, Text.PasswordsDoNotMatch);

			Status = Text.TeamOnboardingSigningUp;
			try
			{
				try
				{
					var lowerCaseEmail = email.Trim().ToLowerInvariant();
					using (var proxy = new Proxy(apiBaseUri))
					{
						var account = proxy.GetService<Account>();
						var newAccount = new NewAccount
						{
							Company = company?.Trim(),
							Email = lowerCaseEmail,
							Name = name.Trim(),
							Password = password
						};
						await account.PostAccountAsync(newAccount).ConfigureAwait(false);
					}
					this.email = lowerCaseEmail;
					this.password = password;
				}
				catch (ApiErrorException exception)
				{
					throw new FunctionalException(exception.Message, Text.TeamOnboardingSigningUpFailed, exception);
				}
				catch (Exception exception)
				{
					throw new FunctionalException(string.Format(Text.TeamOnboardingSigningUpFailedMessage, exception.Message), Text.TeamOnboardingSigningUpFailed, exception);
				}
			}
			finally
			{
				Status = null;
			}
		}

		/// <summary>
		/// Set only by SignInAsync and CheckConfirmationAsync. Because those calls await with
		/// ConfigureAwait(false), change notifications may be raised off the caller's context.
		/// </summary>
		public bool ArePrexistingSubscriptions
		{
			get => arePrexistingSubscriptions;
			private set => SetBackedProperty(ref arePrexistingSubscriptions, in value);
		}

		/// <summary>
		/// Whatever the account API returned at the last sign-in or confirmation, null included.
		/// </summary>
		public DateTime? BillingStart
		{
			get => billingStart;
			private set => SetBackedProperty(ref billingStart, in value);
		}

		/// <summary>
		/// Holds the localized text for the running step, and null when no step is running.
		/// </summary>
		public string Status
		{
			get => status;
			private set => SetBackedProperty(ref status, in value);
		}

		/// <summary>
		/// Returns the instance itself, the same object that Create passed to the wrapping
		/// function.
		/// </summary>
		public BindableTeamOnboarding WrapTarget => this;
	}
}
