using System;

namespace Allevik.Entities
{
	/// <summary>
	/// An entity that belongs to an item and a person.
	/// </summary>
	public class ItemPersonCorrelation<T> where T : Entity<T>
	{
		public ItemPersonCorrelation(Guid itemId, Guid personId, T correlatedEntity)
		{
			this.ItemId = itemId;
			this.PersonId = personId;
			this.CorrelatedEntity = correlatedEntity;
		}

		public Guid ItemId { get; set; }

		public Guid PersonId { get; set; }

		public T CorrelatedEntity { get; set; }

		/// <summary>
		/// Copies the correlation and its entity, so Core's rollback can read the entity as it was.
		/// </summary>
		public ItemPersonCorrelation<T> Clone()
		{
			return new ItemPersonCorrelation<T>(this.ItemId, this.PersonId, this.CorrelatedEntity.Clone());
		}
	}
}
