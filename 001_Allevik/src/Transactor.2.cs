/*
 * Maintains a tree of Transactor nodes, where each node has one registrar (its parent) and a list
 * of registrants (its children). Registration copies the parent's data lock, flow-stack lock and
 * their modes onto the child, so a registered child uses the same lock objects as its registrar.
 * Lookups walk up through registrars or down through registrants, matching by type and an optional
 * predicate. Disconnecting tears down children before detaching the node from its parent, and
 * change notifications fan out in parallel through the subtree. The registrant list is guarded by
 * a per-node sync object, and every traversal iterates over a copy taken under that lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Entities;

namespace Allevik
{
	public abstract partial class Transactor
	{
		public event EventHandler<DisconnectingEventArgs> Disconnecting;
		public event EventHandler<DisconnectedEventArgs> Disconnected;
		public event EventHandler<ChangeApplicationRejectedEventArgs> ChangeApplicationRejected;
		public event EventHandler<ChangesAppliedEventArgs> ChangesApplied;

		public Transactor Registrar
		{
			get
			{
				return this._Registrar;
			}
		}

		internal Transactor _Registrar { get; set; }

		public IImmutableSet<Transactor> Registrants
		{
			get
			{
				// Built from a snapshot, so later registrations or disconnections do not change a
				// set already returned.
				return this.RegistrantsSnapshot().ToImmutableHashSet();
			}
		}

		internal List<Transactor> _Registrants
		{
			get
			{
				// The list is created lazily inside the lock so two threads cannot each create and
				// keep a separate list.
				lock (this._RegistrantsSync)
					if (this.__Registrants == null)
						this.__Registrants = new List<Transactor>();

				return this.__Registrants;
			}

			set
			{
				this.__Registrants = value;
			}
		}

		private List<Transactor> __Registrants;

		private readonly object _RegistrantsSync = new object();

		/// <summary>
		/// Traversals and disconnects iterate this copy, so children removing themselves from the
		/// live list during a loop cannot break the enumeration.
		/// </summary>
		private List<Transactor> RegistrantsSnapshot()
		{
			lock (this._RegistrantsSync)
				return this._Registrants.ToList();
		}


		public bool IsConnected
		{
			get
			{
				return this._IsConnected;
			}
		}

		internal bool _IsConnected { get; set; }


		internal virtual AsyncContextReaderWriterLock DataLock
		{
			get
			{
				// A node with no lock of its own takes its registrar's lock, and only the root
				// creates a new one. The value is then cached, although RegisterAsync overwrites
				// it explicitly.
				if (this._DataLock == null)
					this._DataLock = ((this.Registrar != null) ?
						this.Registrar.DataLock : new AsyncContextReaderWriterLock());

				return this._DataLock;
			}

			set
			{
				this._DataLock = value;
			}
		}

		private AsyncContextReaderWriterLock _DataLock;


		internal virtual AccessMode DataLockAccessMode
		{
			get
			{
				return _DataLockAccessMode;
			}

			set
			{
				this._DataLockAccessMode = value;
			}
		}

		private AccessMode _DataLockAccessMode;


		internal virtual Acquisition DataLockAcquisition
		{
			get
			{
				return this._DataLockAcquisition;
			}

			set
			{
				this._DataLockAcquisition = value;
			}
		}

		private Acquisition _DataLockAcquisition;


		internal virtual AsyncContextLock FlowStackLock
		{
			get
			{
				// Resolved the same way as DataLock: inherited from the registrar if there is one,
				// otherwise created at the root.
				if (this._FlowStackLock == null)
					this._FlowStackLock = ((this.Registrar != null) ?
						this.Registrar.FlowStackLock : new AsyncContextLock());

				return this._FlowStackLock;
			}

			set
			{
				this._FlowStackLock = value;
			}
		}

		private AsyncContextLock _FlowStackLock;


		internal virtual AccessMode FlowStackAccessMode
		{
			get
			{
				return _FlowStackAccessMode;
			}

			set
			{
				this._FlowStackAccessMode = value;
			}
		}

		private AccessMode _FlowStackAccessMode;


		internal virtual Acquisition FlowStackLockAcquisition
		{
			get
			{
				return this._FlowStackLockAcquisition;
			}

			set
			{
				this._FlowStackLockAcquisition = value;
			}
		}

		private Acquisition _FlowStackLockAcquisition;


		internal ImmutableList<IChange> _ActiveChanges
		{
			get
			{
				return this.__ActiveChanges;
			}

			private set
			{
				this.__ActiveChanges = value;
			}
		}

		private ImmutableList<IChange> __ActiveChanges;


		/// <summary>
		/// Appends this node and then each ancestor that matches, nearest first. For a chain A
		/// &lt;- B &lt;- C queried from C with a null predicate, the list ends as C, B, A. At the
		/// root, the null registrar yields an already completed task, which ends the recursion.
		/// </summary>
		internal virtual Task GetRegistrarsAsync<T>(IList<T> list,
			Func<T, bool> predicate) where T : Transactor
		{
			return Task.Run(async () =>
				{
					var t = this;


					if (t is T)
					{
						if (predicate == null ||
							predicate((T)t))
						{
							list.Add((T)t);
						}
					}

					await (this.Registrar?.GetRegistrarsAsync<T>(list, predicate)
						?? Task.FromResult(default(T))).ConfigureAwait(false);
				});
		}


		/// <summary>
		/// Returns the nearest matching node, starting with the node itself and moving toward the
		/// root.
		/// </summary>
		internal virtual Task<T> GetRegistrarAsync<T>(Func<T, bool> predicate,
			bool require) where T : Transactor
		{
			return Task.Run(async () =>
				{
					var t = this;


					if (t is T)
					{
						if (predicate == null ||
							predicate((T)t))
						{
							return (T)t;
						}
					}


					// The require flag is passed up the chain, so the root throws when no part
					// matches.
					if (require && this.Registrar == null)
						throw new TransactorNotFoundException<T>();

					return await (this.Registrar?.GetRegistrarAsync<T>(predicate, require)
						?? Task.FromResult(default(T))).ConfigureAwait(false);
				});
		}


		/// <summary>
		/// Pre-order depth-first walk of the subtree. Each child is awaited before the next, so
		/// appends to the shared list happen one at a time.
		/// </summary>
		internal virtual Task GetRegistrantsAsync<T>(IList<T> list,
			Func<T, bool> predicate) where T : Transactor
		{
			return Task.Run(async () =>
				{
					var t = this;


					if (t is T)
					{
						if (predicate == null ||
							predicate((T)t))
						{
							list.Add((T)t);
						}
					}

					foreach (Transactor r in this.RegistrantsSnapshot())
					{
						await r.GetRegistrantsAsync<T>(list, predicate).ConfigureAwait(false);
					}
				});
		}


		/// <summary>
		/// Returns the first match in pre-order, starting with the node itself.
		/// </summary>
		internal virtual Task<T> GetRegistrantAsync<T>(Func<T, bool> predicate,
			bool require) where T : Transactor
		{
			return Task.Run(async () =>
				{
					var t = this;


					if (t is T)
					{
						if (predicate == null ||
							predicate((T)t))
						{
							return (T)t;
						}
					}

					foreach (Transactor r in this.RegistrantsSnapshot())
					{
						T r_t;
						// Children are searched with require set to false, so only this call
						// throws, and only after the whole subtree has been searched.
						if ((r_t = await r.GetRegistrantAsync<T>(predicate, false).ConfigureAwait(false)) != null)
							return r_t;
					}


					if (require)
						throw new TransactorNotFoundException<T>();

					return null;
				});
		}


		/// <summary>
		/// All inherited state is set before the child is added to the list, so the child already
		/// uses the parent's locks when it appears among the registrants. OnConnectedAsync runs
		/// last.
		/// </summary>
		internal Task RegisterAsync<T>(T registrant) where T : Transactor
		{
			return Task.Run(async () =>
				{
					registrant._Registrar = this;
					registrant._IsConnected = true;
					registrant.DataLock = this.DataLock;
					registrant.DataLockAccessMode = this.DataLockAccessMode;
					registrant.DataLockAcquisition = this.DataLockAcquisition;

					registrant.FlowStackLock = this.FlowStackLock;
					registrant.FlowStackAccessMode = this.FlowStackAccessMode;
					registrant.FlowStackLockAcquisition = this.FlowStackLockAcquisition;

					lock (this._RegistrantsSync)
						this._Registrants.Add(registrant);

					await registrant.OnConnectedAsync().ConfigureAwait(false);
				});
		}


		public Task ConnectAsync(Transactor registrar)
		{
			// Entry point from the child's side that simply registers this node with the given
			// registrar.
			return registrar.RegisterAsync(this);
		}


		/// <summary>
		/// Calling this twice on the same node throws, because the second call sees IsConnected as
		/// false.
		/// </summary>
		public Task DisconnectAsync(DisconnectReason reason)
		{
			return Task.Run(async () =>
				{
					if (!this.IsConnected)
						throw new InvalidOperationException("Already disconnected");

					await this.OnDisconnectingAsync(new DisconnectingEventArgs(reason)).
						ConfigureAwait(false);


					// Children are disconnected one at a time, each removing itself from this
					// node's live list, so the subtree is torn down from the leaves upward.
					foreach (var registrant in this.RegistrantsSnapshot())
					{
						await registrant.DisconnectAsync(reason).ConfigureAwait(false);
					}


					// The node leaves its registrar's list only after its own subtree is gone.
					if (this.Registrar != null)
						lock (this.Registrar._RegistrantsSync)
							this.Registrar._Registrants.Remove(this);

					this._IsConnected = false;

					await this.OnDisconnectedAsync(new DisconnectedEventArgs(reason)).
						ConfigureAwait(false);
				});
		}


		/// <summary>
		/// This node's handlers run synchronously first. The returned task then completes only
		/// after every registrant's subtree has been notified, and those subtrees run in parallel.
		/// </summary>
		protected async Task ChangeApplicationRejectedAsync(ChangeSetRejectedException ex)
		{
			this.OnChangeApplicationRejected(new ChangeApplicationRejectedEventArgs(ex));

			await Task.WhenAll(this.RegistrantsSnapshot().
				Select(r => Task.Run(async () =>
					{
						await r.ChangeApplicationRejectedAsync(ex).
							ConfigureAwait(false);
					}))
			).ConfigureAwait(false);
		}


		/// <summary>
		/// The same three arguments are passed unchanged to every registrant, so all nodes in the
		/// subtree see the same original state and change sets.
		/// </summary>
		protected Task ChangesAppliedAsync(IndexedFrame originalState, ChangeSet changeSet,
			ChangeSet inScopeChangeSet)
		{
			this.OnChangesApplied(new ChangesAppliedEventArgs(inScopeChangeSet));

			return Task.WhenAll(this.RegistrantsSnapshot().
				Select(r => Task.Run(async () =>
					{
						await r.ChangesAppliedAsync(originalState, changeSet, inScopeChangeSet).
							ConfigureAwait(false);
					}))
			);
		}


		protected virtual void OnDisconnecting(DisconnectingEventArgs e)
		{
			// The handler is copied to a local first, so an unsubscription between the null check
			// and the call cannot leave a null delegate to invoke.
			var handle = this.Disconnecting;
			if (handle != null)
			{
				handle(this, e);
			}
		}

		protected virtual void OnDisconnected(DisconnectedEventArgs e)
		{
			var handle = this.Disconnected;
			if (handle != null)
			{
				handle(this, e);
			}
		}

		protected virtual void OnChangeApplicationRejected(ChangeApplicationRejectedEventArgs e)
		{
			var handle = this.ChangeApplicationRejected;
			if (handle != null)
			{
				handle(this, e);
			}
		}

		protected virtual void OnChangesApplied(ChangesAppliedEventArgs e)
		{
			var handle = this.ChangesApplied;
			if (handle != null)
			{
				handle(this, e);
			}
		}
	}
}
