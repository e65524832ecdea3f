/*
 * Converts an account from a remote legacy web service into the client's own team data. It
 * downloads users, custom fields, tasks, assignments and time segments over HTTP and maps each
 * record to a new entity keyed by a fresh Guid. It then deletes the team's existing attributes,
 * items and other people and uploads the new data through a TeamAgentTransactor. ConvertAsync
 * drives the whole run on a thread-pool task and raises PropertyChanged for Status and Progress as
 * it goes, so a view can bind to them. Callers set the login and hosting properties before calling
 * ConvertAsync, and Create is the only way to build an instance.
 */
using Newtonsoft.Json;
using Allevik.Client.Legacy.GorgoObjects;
using Allevik.Client.Localization;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Allevik.Client.Legacy
{
	public class GorgoConverter : IGorgoConverter, INotifyPropertyChanged
	{
		private string _AccountLogin;
		private bool _IsPrivatelyHosted;
		private string _PrivateHostingUrl;
		private double? _Progress;
		private string _Status;
		private string _UserLogin;

		/// <summary>
		/// Private, so instances come only from Create; the checks throw FunctionalException with
		/// localized text, so a single-user or non-admin client never gets a converter.
		/// </summary>
		private GorgoConverter(ClientProxy clientProxy)
		{
			ClientProxy = clientProxy;
			if (ClientProxy.UserMode != UserMode.Multiple)
				throw new FunctionalException(Text.GorgoRequiresTeamMessage, Text.GorgoRequiresTeamCaption);
			if (!ClientProxy.IsAdmin)
				throw new FunctionalException(Text.GorgoRequiresAdminMessage, Text.GorgoRequiresAdminCaption);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
			=> PropertyChanged?.Invoke(this, e);

		protected void OnPropertyChanged(string propertyName)
			=> OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

		/// <summary>
		/// Wrapped proxy from Create; it supplies the current PersonId, the admin and user-mode
		/// flags, thread shutdown and the change-application registrar.
		/// </summary>
		private ClientProxy ClientProxy { get; }

		public string AccountLogin
		{
			get => _AccountLogin;
			set
			{
				_AccountLogin = value;
				OnPropertyChanged(nameof(AccountLogin));
			}
		}

		public bool IsPrivatelyHosted
		{
			get => _IsPrivatelyHosted;
			set
			{
				_IsPrivatelyHosted = value;
				OnPropertyChanged(nameof(IsPrivatelyHosted));
			}
		}

		public string PrivateHostingUrl
		{
			get => _PrivateHostingUrl;
			set
			{
				_PrivateHostingUrl = value;
				OnPropertyChanged(nameof(PrivateHostingUrl));
			}
		}

		/// <summary>
		/// A fraction below 1 during counted phases, or null while a phase has no count; only
		/// ConvertAsync sets it.
		/// </summary>
		public double? Progress
		{
			get => _Progress;
			private set
			{
				_Progress = value;
				OnPropertyChanged(nameof(Progress));
			}
		}

		/// <summary>
		/// Localized text of the current phase, set back to null when ConvertAsync ends, whether it
		/// succeeds or throws.
		/// </summary>
		public string Status
		{
			get => _Status;
			private set
			{
				_Status = value;
				OnPropertyChanged(nameof(Status));
			}
		}

		public string UserLogin
		{
			get => _UserLogin;
			set
			{
				_UserLogin = value;
				OnPropertyChanged(nameof(UserLogin));
			}
		}

		/// <summary>
		/// The password is passed per call and is not kept in a field. Background threads are shut
		/// down and view monitoring events are suppressed for the whole run, and the finally block
		/// lifts the suppression and clears Status and Progress even on failure. Errors reported by
		/// the service during downloads become FunctionalException carrying the service's message;
		/// errors while disabling, deleting or uploading become FunctionalException wrapping the
		/// original exception.
		/// </summary>
		public Task ConvertAsync(string password)
			=> Task.Run(async () =>
			{
				ClientProxy.ShutdownThreads();
				ClientProxy.SuppressViewMonitoringEvents = true;
				TeamAgentTransactor tat = null;
				try
				{
					Status = Text.GorgoConnecting;
					var assignments = new List<Assignment>();
					var timeSegments = new List<TimeSegment>();
					// Guards both lists, because the parallel loops below add to them from many
					// threads at once.
					var listLock = new object();
					// One HttpClient serves every request, and its one-day timeout replaces the
					// default 100-second limit for long list calls. A privately hosted server is
					// reached at PrivateHostingUrl; otherwise the fixed public address is used.
					using (var client = new HttpClient
					{
						BaseAddress = new Uri(_IsPrivatelyHosted ? _PrivateHostingUrl : "https://legacy-service.example"),
						Timeout = TimeSpan.FromDays(1)
					})
					{
						// A private host gets a null account login in every request; only the
						// public service is sent AccountLogin.
						var accountLogin = _IsPrivatelyHosted ? null : _AccountLogin;
						Status = Text.GorgoDownloadingUsers;
						AccountUser[] accountUsers;
						try
						{
							accountUsers = await ExecuteApiListCommandAsync<AccountUser>(client, "api/Users.aspx/ListAccountUsers", new { accountLogin, userLogin = _UserLogin, password });
						}
						catch (GorgoApiException ex)
						{
							throw new FunctionalException(string.Format(Text.GorgoDownloadingFailedMessage, ex.Message), Text.GorgoDownloadingFailedCaption);
						}
						// The user running the conversion must be among the downloaded users,
						// matched by login ignoring case, or First throws
						// InvalidOperationException.
						var thisPersonUserId = accountUsers.First(au => au.Login.Equals(_UserLogin, StringComparison.OrdinalIgnoreCase)).Id;
						Status = Text.GorgoDownloadingCustomFields;
						CustomField[] customFields;
						try
						{
							customFields = await ExecuteApiListCommandAsync<CustomField>(client, "api/CustomFields.aspx/ListCustomFields", new { accountLogin, userLogin = _UserLogin, password });
						}
						catch (GorgoApiException ex)
						{
							throw new FunctionalException(string.Format(Text.GorgoDownloadingFailedMessage, ex.Message), Text.GorgoDownloadingFailedCaption);
						}
						Status = Text.GorgoDownloadingTasks;
						GorgoObjects.Task[] tasks;
						try
						{
							tasks = await ExecuteApiListCommandAsync<GorgoObjects.Task>(client, "api/Tasks.aspx/ListTasks", new { accountLogin, userLogin = _UserLogin, password, acceptedResults = default(string), taskIds = default(object[]) });
						}
						catch (GorgoApiException ex)
						{
							throw new FunctionalException(string.Format(Text.GorgoDownloadingFailedMessage, ex.Message), Text.GorgoDownloadingFailedCaption);
						}

						Status = Text.GorgoDownloadingAssignments;
						Progress = null;
						var progressValue = 0;
						// The maximum is one more than the user count, so Progress stays below 1
						// within the phase: with 4 users the last download sets executed to 4 and
						// Progress to 4/5 = 0.8, while Status shows 4 of 4.
						var progressMax = accountUsers.Length + 1;
						// One request per user runs in parallel, each blocking on .Result inside
						// the loop body; Interlocked.Increment gives each finished request a
						// distinct count.
						Parallel.ForEach(accountUsers, accountUser =>
						{
							var results = ExecuteApiListCommandAsync<Assignment>(client, "api/Assignments.aspx/ListAssignments", new { accountLogin, userLogin = _UserLogin, password, acceptedResults = "All", acceptedStatuses = default(string), sortExpressions = default(object[]), userIds = new long[] { accountUser.Id } }).Result;
							var executed = Interlocked.Increment(ref progressValue);
							Status = string.Format(Text.GorgoDownloadedAssignments, executed, progressMax - 1);
							Progress = (double)executed / progressMax;
							lock (listLock)
								assignments.AddRange(results);
						});

						Status = Text.GorgoDownloadingTimeSegments;
						Progress = null;
						// Reset because the assignment loop left the counter at the user count.
						progressValue = 0;
						progressMax = accountUsers.Length + 1;
						// Same per-user parallel pattern as the assignments, with null range
						// bounds sent for the time segments.
						Parallel.ForEach(accountUsers, accountUser =>
						{
							var results = ExecuteApiListCommandAsync<TimeSegment>(client, "api/TimeSegments.aspx/ListTimeSegments", new { accountLogin, userLogin = _UserLogin, password, acceptedResults = default(object), acceptedStatuses = default(string), sortExpressions = default(object[]), rangeStart = default(DateTime?), rangeEnd = default(DateTime?), userIds = new long[] { accountUser.Id } }).Result;
							var executed = Interlocked.Increment(ref progressValue);
							Status = string.Format(Text.GorgoDownloadedTimeSegments, executed, progressMax - 1);
							Progress = (double)executed / progressMax;
							lock (listLock)
								timeSegments.AddRange(results);
						});

						Status = Text.GorgoConverting;
						Progress = null;
						// Each legacy numeric id gets a fresh Guid. A task, field or user id that
						// these maps lack makes the later lookups throw KeyNotFoundException.
						var attributeIdByCustomFieldId = customFields.ToDictionary(cf => cf.Id, cf => Guid.NewGuid());
						var itemIdByTaskId = tasks.ToDictionary(t => t.Id, t => Guid.NewGuid());
						// The current user is left out here and then added with
						// ClientProxy.PersonId, so their assignments and time segments attach to
						// the client's own person.
						var personIdByAccountUserId = accountUsers.Where(au => au.Id != thisPersonUserId).ToDictionary(u => u.Id, u => Guid.NewGuid());
						personIdByAccountUserId.Add(thisPersonUserId, ClientProxy.PersonId);

						var attributes = customFields.ToDictionary(cf => attributeIdByCustomFieldId[cf.Id], cf => new Entities.Attribute(cf.Name, cf.Notes, false));
						// Flattens each task's custom values (a null list counts as none) into one
						// value per attribute and item pair; two values for the same field on one
						// task would throw on the duplicate key.
						var attributeValues = tasks.SelectMany(t => (t.CustomValues ?? Enumerable.Empty<CustomValue>()).Select(cv => (TaskId: t.Id, CustomValue: cv))).ToDictionary(tcv => new AttributeObjectCompositeKey(attributeIdByCustomFieldId[tcv.CustomValue.CustomFieldId], itemIdByTaskId[tcv.TaskId]), tcv => (object)tcv.CustomValue.Value);
						// Each assignment becomes a correlation under a fresh Guid; Estimate is
						// read as seconds, so 5400 becomes 1.5 hours.
						var assignmentEfforts = assignments.ToDictionary(a => Guid.NewGuid(), a =>
						{
							var itemId = itemIdByTaskId[a.TaskId];
							var personId = personIdByAccountUserId[a.UserId];
							// An empty or unparseable Complete or Due text gives null.
							var complete = MightBeDateTime(a.Complete);
							var due = MightBeDateTime(a.Due);
							var estimate = a.Estimate == null ? (Nullable<TimeSpan>)null : TimeSpan.FromSeconds(a.Estimate.Value);
							return new ItemPersonCorrelation<Interest>(itemId, personId, new Interest(complete, due, estimate));
						});
						var items = tasks.ToDictionary(t => itemIdByTaskId[t.Id], t => new Entities.Item(t.Name, t.Notes));
						// The second Person argument is the current UTC time cut to whole seconds
						// by ApplyGranularity.
						var people = accountUsers.ToDictionary(u => personIdByAccountUserId[u.Id], u => new Entities.Person(u.Name, DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second)));
						// Only segments whose start parses strictly before their end are kept, so
						// zero-length and reversed segments are dropped. Text that does not match
						// the exact format makes ParseExact throw FormatException.
						var timeSegmentPeriods = timeSegments.Where(ts => DateTime.ParseExact(ts.Start, "M/d/yyyy h:mm:ss tt 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime() < DateTime.ParseExact(ts.End, "M/d/yyyy h:mm:ss tt 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime()).ToDictionary(ts => Guid.NewGuid(), ts =>
						{
							var itemId = itemIdByTaskId[ts.TaskId];
							var personId = personIdByAccountUserId[ts.UserId];
							var start = DateTime.ParseExact(ts.Start, "M/d/yyyy h:mm:ss tt 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
							var end = DateTime.ParseExact(ts.End, "M/d/yyyy h:mm:ss tt 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
							return new ItemPersonCorrelation<Period>(itemId, personId, new Period(end, start, ts.Notes));
						});
						// One change set carries all new attributes, values, efforts, items,
						// people and periods; the null slots are kinds this conversion does not
						// send.
						var changeSet = new ChangeSet(attributes, attributeValues, null, assignmentEfforts, items, people, timeSegmentPeriods, null, null, null, null, null, null, null, null, null);

						Status = Text.GorgoDeleting;
						Progress = null;
						// Resetting synchronization returns the current frame, whose attribute,
						// item and people keys list what the team already holds.
						tat = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false);
						var frame = await tat.ResetSynchronizationAsync().ConfigureAwait(false);
						// Existing attributes, items and every person except the current one are
						// queued for deletion, so the upload replaces the team's data instead of
						// merging with it.
						var existing = new ChangeSet(null, null, null, null, null, null, null, frame.Attributes.Keys.ToList(), null, null, null, frame.Items.Keys.ToList(), frame.People.Keys.Except(new[] { ClientProxy.PersonId }).ToList(), null, null, null);
						if (!existing.IsEmpty)
						{
							// Other people are disabled in parallel before any deletion batch is
							// sent, each call blocking on Wait.
							if (existing.DeletePeople?.Any() == true)
							{
								Status = Text.GorgoDisabling;
								Progress = null;
								try
								{
									progressValue = 0;
									progressMax = existing.DeletePeople.Count + 1;
									Parallel.ForEach(existing.DeletePeople, otherPersonId =>
									{
										tat.SetPersonIsEnabledAsync(otherPersonId, false).Wait();
										var executed = Interlocked.Increment(ref progressValue);
										Status = string.Format(Text.GorgoDisablingStatus, executed, progressMax - 1);
										Progress = (double)executed / progressMax;
									});
								}
								catch (Exception ex)
								{
									ex.ToString();
									throw new FunctionalException(Text.GorgoUploadingFailedMessage, Text.GorgoUploadingFailedCaption, ex);
								}
							}
							Status = Text.GorgoDeleting;
							Progress = null;
							try
							{
								// Split(100) gives the batches, sent one at a time in order; the
								// total is again one above the count so Progress stays below 1.
								var changeSets = existing.Split(100);
								var executed = 0;
								var total = changeSets.Length + 1;

								foreach (var cs in changeSets)
								{
									Status = string.Format(Text.GorgoDeletingStatus, ++executed, total - 1);
									Progress = (double)executed / total;
									await tat.SendChangeApplicationAsync(cs);
								}
							}
							catch (Exception ex)
							{
								throw new FunctionalException(Text.GorgoUploadingFailedMessage, Text.GorgoUploadingFailedCaption, ex);
							}
						}

						Status = Text.GorgoUploading;
						try
						{
							// The new data goes up in Split(100) batches, each awaited before the
							// next. After a batch that creates people, every one of them except
							// the current person is first made admin.
							var changeSets = changeSet.Split(100);
							var executed = 0;
							var total = changeSets.Length + 1;

							foreach (var cs in changeSets)
							{
								Status = string.Format(Text.GorgoUploadingStatus, ++executed, total - 1);
								Progress = (double)executed / total;
								await tat.SendChangeApplicationAsync(cs);
								if (cs.CreateOrUpdatePeople?.Any() == true)
								{
									var exe = 0;
									var tot = cs.CreateOrUpdatePeople.Count + 1;
									foreach (var otherPersonId in cs.CreateOrUpdatePeople.Keys)
									{
										Status = string.Format(Text.GorgoInitializing, ++exe, tot - 1);
										Progress = (double)exe / tot;
										if (otherPersonId != ClientProxy.PersonId)
											await tat.SetPersonIsAdminAsync(otherPersonId, true);
									}
								}
							}

							// Each other user's admin flag, enabled flag, login and supervision
							// links are then copied from the service, replacing the admin grant
							// made during the upload.
							Status = Text.GorgoSecurity;
							Progress = null;
							var nonThisAccountUsers = accountUsers.Where(au => au.Id != thisPersonUserId).ToList();
							executed = 0;
							total = nonThisAccountUsers.Count + 1;

							foreach (var accountUser in accountUsers.Where(au => au.Id != thisPersonUserId))
							{
								var personId = personIdByAccountUserId[accountUser.Id];

								await tat.SetPersonIsAdminAsync(personId, accountUser.Admin);
								await tat.SetPersonIsEnabledAsync(personId, accountUser.Enabled);
								await tat.SetPersonLoginAsync(personId, accountUser.Login);

								// Supervisee and supervisor ids are mapped through
								// personIdByAccountUserId, so an id outside the downloaded users
								// throws; a null list becomes an empty array.
								await tat.SetPersonSupervisionAsync(personId, new Supervision
								{
									SuperviseeIds = accountUser.SuperviseeIds?.Select(s => personIdByAccountUserId[s]).ToArray() ?? new Guid[0],
									SupervisorIds = accountUser.SupervisorIds?.Select(s => personIdByAccountUserId[s]).ToArray() ?? new Guid[0]
								});

								Status = string.Format(Text.GorgoSecurityStatus, ++executed, total - 1);
								Progress = (double)executed / total;
							}
						}
						catch (Exception ex)
						{
							ex.ToString();
							throw new FunctionalException(Text.GorgoUploadingFailedMessage, Text.GorgoUploadingFailedCaption, ex);
						}
					}
				}
				finally
				{
					Progress = null;
					Status = null;
					ClientProxy.SuppressViewMonitoringEvents = false;
				}
			});
		
		/// <summary>
		/// Serializes the value with a default Newtonsoft JsonSerializer and POSTs it with the
		/// application/scaffold+json media type; the caller owns and disposes the returned
		/// response.
		/// </summary>
		private static async Task<HttpResponseMessage> PostAsScaffoldJsonAsync<T>(HttpClient client, string requestUri, T value)
		{
			string content;
			var serializer = new JsonSerializer();
			using (var stringWriter = new StringWriter())
			using (var jsonWriter = new JsonTextWriter(stringWriter))
			{
				serializer.Serialize(jsonWriter, value);
				content = stringWriter.ToString();
			}
			using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
			{
				request.Content = new StringContent(content);
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/scaffold+json");
				return await client.SendAsync(request);
			}
		}

		/// <summary>
		/// A non-success status throws HttpRequestException. Otherwise the body is read as an
		/// ApiReturnValue wrapper: a non-empty Error becomes GorgoApiException, else Response is
		/// returned.
		/// </summary>
		private static async Task<T[]> ExecuteApiListCommandAsync<T>(HttpClient client, string relativeUri, object parameters)
		{
			using (var response = await PostAsScaffoldJsonAsync(client, relativeUri, parameters))
			{
				response.EnsureSuccessStatusCode();
				var returnValue = await response.Content.ReadAsAsync<ApiReturnValue<T[]>>();
				if (!string.IsNullOrEmpty(returnValue.Error))
					throw new GorgoApiException(returnValue.Error);
				return returnValue.Response;
			}
		}

		/// <summary>
		/// Reads the service's invariant-culture format ending in the literal text UTC, treats the
		/// value as universal and returns it with UTC kind.
		/// </summary>
		private static DateTime? MightBeDateTime(string str)
		{
			if (DateTime.TryParseExact(str, "M/d/yyyy h:mm:ss tt 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result))
				return result.ToUniversalTime();
			else
				return null;
		}

		/// <summary>
		/// Takes the proxy's wrapped target, builds the converter around it, and returns whatever
		/// that target's WrapGorgoConverter makes of it; the constructor's team and admin checks
		/// can throw here.
		/// </summary>
		public static IGorgoConverter Create(IClientProxy clientProxy)
		{
			var wrapped = clientProxy.WrapTarget;
			return wrapped.WrapGorgoConverter(new GorgoConverter(wrapped));
		}
	}
}
