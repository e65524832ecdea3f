using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Allevik.Client.Windows
{
	public class EngineStartingEventArgs : EventArgs
	{

		/// <summary>
		/// Collects transactors from event handlers; only AddTransactor adds to it, and it rejects
		/// null.
		/// </summary>
		private readonly List<Transactor> transactors = new List<Transactor>();

		public EngineStartingEventArgs(string databasePath, IExtensionStorage readOnlyDatabaseStorage)
		{
			this.DatabasePath = databasePath;
			this.ReadOnlyDatabaseStorage = readOnlyDatabaseStorage;
		}

		public void AddTransactor(Transactor transactor)
		{
			if (transactor == null)
			{
				throw new ArgumentNullException(nameof(transactor));
			}

			this.transactors.Add(transactor);
		}

		/// <summary>
		/// Each read returns a new snapshot, so handlers adding later do not change a list already
		/// read.
		/// </summary>
		public IReadOnlyList<Transactor> AddedTransactors => this.transactors.ToImmutableArray();

		/// <summary>
		/// The path to the current database on disk, or <c>$Memory$</c> if it is an in-memory database.
		/// </summary>
		public string DatabasePath { get; }

		public IExtensionStorage ReadOnlyDatabaseStorage { get; }
	}
}
