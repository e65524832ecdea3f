using Allevik.Entities;
using System.Linq;
using System.Threading.Tasks;

namespace Allevik
{
	/// <summary>
	/// A change application listener is invoked when a instance of type <see cref="Transactor"/> (e.g. a producer)
	/// is processing a logical change by updating its in-memory state.
	/// </summary>
	public class ChangeApplicationListener : Transactor
	{
		/// <summary>
		/// Occurs when the current instance has successfully processed a logical change.
		/// </summary>
		public event System.Func<object, ChangesAppliedEventArgs, Task> ChangesAppliedAsync;

		/// <summary>
		/// Called when changes have been applied.
		/// </summary>
		/// <param name="e">The <see cref="ChangesAppliedEventArgs"/> instance containing the event data.</param>
		protected virtual Task OnChangesApplied( ChangesAppliedEventArgs e )
		{
			// The invocation list is taken so that each handler's task is collected. Invoking the
			// multicast delegate directly would return only the last handler's task.
			var handlers = ChangesAppliedAsync?.GetInvocationList();
			// With no subscribers, WhenAll over an empty sequence completes at once. All handlers
			// are started before any is awaited, and a fault surfaces only after every task has
			// finished.
			return Task.WhenAll( ( handlers ?? Enumerable.Empty<System.Delegate>() ).Select( handler => ( (System.Func<object, ChangesAppliedEventArgs, Task>)handler ).Invoke( this, e ) ) );
		}

		protected override async Task<ChangeSet> ProcessAppliedChangesAsync(IndexedFrame originalState, ChangeSet changesApplied, ChangeSet inScopeChangesApplied)
		{
			// The base processing runs first, so subscribers are told only after it returns, and
			// they receive its result rather than the incoming in-scope set.
			inScopeChangesApplied = await base.ProcessAppliedChangesAsync( originalState, changesApplied, inScopeChangesApplied ).ConfigureAwait( false );
			await OnChangesApplied( new ChangesAppliedEventArgs( inScopeChangesApplied ) ).ConfigureAwait( false );
			return inScopeChangesApplied;
		}
	}
}
