using System;

namespace Allevik.Entities
{
	/// <summary>
	/// The key of an attribute value: the attribute and the item (object) holding the value. Keys
	/// with the same ids are equal.
	/// </summary>
	public sealed record AttributeObjectCompositeKey(Guid AttributeId, Guid ObjectId);
}
