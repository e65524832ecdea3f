using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Allevik.Entities;
using Photon.Web.Api.Client.Account;

namespace Allevik.Client
{
	/// <summary>
	/// Interface that acts as a proxy to the Transactor instance, to which it provides
	/// a frontend to business data interaction.
	///
	/// All access to business data from client applications should be made through
	/// this interface.
	/// </summary>
	public interface IClientProxy : IAsyncDisposable
	{
		/// <summary>
		/// Asynchronously moves the given Periods to the given item and applies the resulting changes.
		/// When timing changes are merged automatically, Periods of the same person that touch or overlap
		/// are consolidated, their notes are combined, and each person's current Timing is moved
		/// to the consolidated Period.
		/// </summary>
		Task MergePeriodsAsync(
			Guid itemId,
			IEnumerable<Guid> periodIds
		);
	}
}
