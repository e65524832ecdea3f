// Stand-in for the maker's web API client (Photon.Web.Api.Client): no network; licences and subscriptions are always refused.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Photon.Web.Api.Client
{
	public class ApiErrorException : Exception
	{
		public ApiErrorException(string message) : base(message) { }
	}

	public class Proxy : IDisposable
	{
		public Proxy(Uri baseUri) { }

		public T GetService<T>() where T : new() => new T();

		public void Dispose() { }
	}

	public class Account
	{
		// Accounts signed up in this process (email -> password).
		private static readonly ConcurrentDictionary<string, string> accounts = new ConcurrentDictionary<string, string>();

		public Guid ApiKey { get; set; }

		public Task PostAccountAsync(NewAccount newAccount) =>
			accounts.TryAdd(newAccount.Email, newAccount.Password) ? Task.CompletedTask : throw new ApiErrorException("An account with this email already exists.");

		public Task<Guid> GetRememberTokenAsync(string email, string password) =>
			accounts.TryGetValue(email, out var known) && known == password ? Task.FromResult(Guid.NewGuid()) : throw new ApiErrorException("The email or password is incorrect.");

		public Task<IEnumerable<GrindstoneTeamCloudSubscription>> GetGrindstoneTeamCloudSubscriptionsAsync() =>
			Task.FromResult(Enumerable.Empty<GrindstoneTeamCloudSubscription>());

		public Task<DateTime?> GetBillingStartGrindstoneTeamCloudSubscriptionAsync() => Task.FromResult<DateTime?>(null);

		public Task PostGrindstoneTeamCloudSubscriptionAsync(GrindstoneTeamCloudSubscription subscription) =>
			throw new ApiErrorException("No paid subscription is available.");

		public Task<(string, bool)> Licensing_Devices_EnrollDevice(string email, string password, Guid deviceLicenseTypeId, string hardwareSignature) =>
			throw new ApiErrorException("Device licences cannot be issued.");
	}

	public class NewAccount
	{
		public string Company { get; set; }
		public string Email { get; set; }
		public string Name { get; set; }
		public string Password { get; set; }
	}

	public class GrindstoneTeamCloudSubscription
	{
		public string Name { get; set; }
		public string Login { get; set; }
		public List<GrindstoneTeamCloudSubscriptionAdmin> Admins { get; set; }
	}

	public class GrindstoneTeamCloudSubscriptionAdmin
	{
		public string Name { get; set; }
		public string Login { get; set; }
		public string Password { get; set; }
		public bool IsEnabled { get; set; }
	}

	public class Support
	{
		public Task BugAsync(CustomerCaseDetails details) => Task.CompletedTask;
		public Task FeatureAsync(CustomerCaseDetails details) => Task.CompletedTask;
		public Task InquiryAsync(CustomerCaseDetails details) => Task.CompletedTask;
	}

	public class CustomerCaseDetails
	{
		public string CustomerEmail { get; set; }
		public string CustomerName { get; set; }
		public string Platform { get; set; }
		public string Project { get; set; }
		public string Version { get; set; }
		public string UserComment { get; set; }
	}
}
