/*
 * Marks the current person's interest in items as complete or incomplete, and changes that
 * person's password. Each completion method takes a snapshot from the change listener and looks up
 * existing interests by (item, PersonId). It then edits the snapshot's copy of each interest and
 * collects the edits keyed by interest id. All the edits go out in one ChangeSet, and only if at
 * least one was collected. The password change checks its inputs locally, then calls a registrar
 * and turns any failure into a FunctionalException with localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
	partial class ClientProxy
	{
		#region Shared Calls

		/// <summary>
		/// The completion time for each item is the latest End among the person's periods for it,
		/// and items with no periods are skipped.
		/// </summary>
		public async Task SetItemsCompleteAtLatestPeriodEndAsync ( params Guid[] itemIds )
		{
			var frame = await this.ChangeApplicationListener.SnapshotAsync ().ConfigureAwait ( false );
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>> ();
			foreach ( var itemId in itemIds ) {
				if ( this.PeriodsByItemPerson.TryGetValue ( new ValueTuple<Guid, Guid> ( itemId, this.PersonId ), out var periods ) && periods.Count > 0 ) {
					// Example: periods ending at 09:00 and 17:30 UTC give 17:30; the maximum is
					// taken over Ticks and rebuilt as a UTC DateTime.
					var complete = new DateTime ( periods.Values.Max ( p => p.End.Ticks ), DateTimeKind.Utc );
					if ( this.InterestsByItemPerson.TryGetValue ( new ValueTuple<Guid, Guid> ( itemId, this.PersonId ), out var viewInterest ) ) {
						// The interest is read from the snapshot, changed, and resubmitted under
						// its existing id, so the change replaces that interest.
						var interest = frame.Interests[ viewInterest.Id ];
						interest.CorrelatedEntity.Complete = complete;
						// Dictionary.Add throws if the same interest id is added twice, as happens
						// when itemIds repeats an item that already has an interest.
						interests.Add ( viewInterest.Id, interest );
					}
					else {
						// With no existing interest, a new id is made for an interest that carries
						// only the completion time.
						interests.Add ( Guid.NewGuid (), new ItemPersonCorrelation<Interest> ( itemId, this.PersonId, new Interest ( complete, null, null ) ) );
					}
				}
			}
			// An empty itemIds, or no item matching, means nothing is applied.
			if ( interests.Any () ) {
				// Interest changes go in the fourth ChangeSet slot, and every other slot is null.
				await this.ChangeApplicationListener.ApplyChangesAsync ( new ChangeSet ( null, null, null, interests, null, null, null, null, null, null, null, null, null, null, null, null ), false ).ConfigureAwait ( false );
			}
		}

		public async Task SetItemsCompleteAtNowAsync ( params Guid[] itemIds )
		{
			// One time at second granularity is shared by every item in this call.
			var now = DateTime.UtcNow.ApplyGranularity ( TemporalGranularity.Second );
			var frame = await this.ChangeApplicationListener.SnapshotAsync ().ConfigureAwait ( false );
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>> ();
			foreach ( var itemId in itemIds ) {
				if ( this.InterestsByItemPerson.TryGetValue ( new ValueTuple<Guid, Guid> ( itemId, this.PersonId ), out var viewInterest ) ) {
					var interest = frame.Interests[ viewInterest.Id ];
					interest.CorrelatedEntity.Complete = now;
					interests.Add ( viewInterest.Id, interest );
				}
				else {
					interests.Add ( Guid.NewGuid (), new ItemPersonCorrelation<Interest> ( itemId, this.PersonId, new Interest ( now, null, null ) ) );
				}
			}
			if ( interests.Any () ) {
				await this.ChangeApplicationListener.ApplyChangesAsync ( new ChangeSet ( null, null, null, interests, null, null, null, null, null, null, null, null, null, null, null, null ), false ).ConfigureAwait ( false );
			}
		}

		/// <summary>
		/// Only items that already have an interest are changed, with Complete cleared to null;
		/// other items are ignored.
		/// </summary>
		public async Task SetItemsIncompleteAsync ( params Guid[] itemIds )
		{
			var frame = await this.ChangeApplicationListener.SnapshotAsync ().ConfigureAwait ( false );
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>> ();
			foreach ( var itemId in itemIds ) {
				if ( this.InterestsByItemPerson.TryGetValue ( new ValueTuple<Guid, Guid> ( itemId, this.PersonId ), out var viewInterest ) ) {
					var interest = frame.Interests[ viewInterest.Id ];
					interest.CorrelatedEntity.Complete = null;
					interests.Add ( viewInterest.Id, interest );
				}
			}
			if ( interests.Any () ) {
				await this.ChangeApplicationListener.ApplyChangesAsync ( new ChangeSet ( null, null, null, interests, null, null, null, null, null, null, null, null, null, null, null, null ), false ).ConfigureAwait ( false );
			}
		}

		public async Task SetOwnPasswordAsync ( string oldPassword, string newPassword, string confirmPassword )
		{
			if ( string.IsNullOrWhiteSpace ( oldPassword ) ) {
				throw new FunctionalException ( Text.SetOwnPasswordOldPasswordBlankMessage, Text.SetOwnPasswordOldPasswordBlankCaption );
			}
			if ( string.IsNullOrWhiteSpace ( newPassword ) ) {
				throw new FunctionalException ( Text.SetOwnPasswordNewPasswordBlankMessage, Text.SetOwnPasswordNewPasswordBlankCaption );
			}
			// Checks run in order before any remote call, so the first failing one picks the
			// message; a null confirmPassword never matches a non-null new one.
			if ( newPassword != confirmPassword ) {
				throw new FunctionalException ( Text.SetOwnPasswordNewAndConfirmMismatchMessage, Text.SetOwnPasswordNewAndConfirmMismatchCaption );
			}
			try {
				var registrar = await this.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor> ().ConfigureAwait ( false );
				await registrar.SetOwnPasswordAsync ( oldPassword, newPassword ).ConfigureAwait ( false );
			}
			catch ( ClientErrorException ex ) {
				// Only WrongPassword gets its own message, and every other client error is
				// reported as unknown.
				switch ( ex.ClientError ) {
					case ClientError.WrongPassword:
						throw new FunctionalException ( Text.SetOwnPasswordOldPasswordIncorrectMessage, Text.SetOwnPasswordOldPasswordIncorrectCaption, ex );
					default:
						throw new FunctionalException ( Text.SetOwnPasswordUnknownErrorMessage, Text.SetOwnPasswordUnknownErrorCaption, ex );
				}
			}
			catch ( Exception ex ) {
				// Any other failure, including from getting the registrar, becomes the
				// unknown-error message; exceptions thrown by the earlier catch do not reach this
				// one.
				throw new FunctionalException ( Text.SetOwnPasswordUnknownErrorMessage, Text.SetOwnPasswordUnknownErrorCaption, ex );
			}
		}

		#endregion
	}
}
