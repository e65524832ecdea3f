using System;

namespace Allevik.Entities
{
	/// <summary>
	/// An entity that belongs to an attribute.
	/// </summary>
	public class AttributeCorrelation<T> where T : Entity<T>
	{
		public AttributeCorrelation(Guid attributeId, T correlatedEntity)
		{
			this.AttributeId = attributeId;
			this.CorrelatedEntity = correlatedEntity;
		}

		public Guid AttributeId { get; set; }

		public T CorrelatedEntity { get; set; }

		/// <summary>
		/// Copies the correlation and its entity.
		/// </summary>
		public AttributeCorrelation<T> Clone()
		{
			return new AttributeCorrelation<T>(this.AttributeId, this.CorrelatedEntity.Clone());
		}
	}
}
