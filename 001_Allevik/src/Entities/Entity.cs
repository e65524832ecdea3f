namespace Allevik.Entities
{
	/// <summary>
	/// Base of the entities Core stores.
	/// </summary>
	public abstract class Entity<T> where T : Entity<T>
	{
		/// <summary>
		/// Copies the entity. Its members are values or strings, so the copy shares nothing that
		/// can change.
		/// </summary>
		public T Clone()
		{
			return (T)this.MemberwiseClone();
		}
	}
}
