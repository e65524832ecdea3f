using Allevik.Entities;

namespace Allevik
{
	/// <summary>
	/// Event args representing a set of applied changes.
	/// </summary>
	public class ChangesAppliedEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ChangesAppliedEventArgs"/> class.
		/// </summary>
		/// <param name="changeSet">The applied changes.</param>
		public ChangesAppliedEventArgs( ChangeSet changeSet )
		{
			// The change set is kept as passed, and a null value is not rejected here.
			this.ChangeSet = changeSet;
		}

		/// <summary>
		/// Gets the applied changes.
		/// </summary>
		/// <value>
		/// The applied changes.
		/// </value>
		public ChangeSet ChangeSet { get; }
	}
}
