/*
 * Carries entities added to a view, copying the given sequence into a list once, when the event
 * args are constructed.
 */
using System.Collections.Generic;
using System.Linq;

using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
	public class EntitiesAddedEventArgs<TEntity> : System.EventArgs where TEntity : IViewEntityBase
	{
		public IReadOnlyList<TEntity> Entities { get; private set; }

		public EntitiesAddedEventArgs(IEnumerable<TEntity> entities)
		{
			Entities = entities.ToList();
		}
	}
}
