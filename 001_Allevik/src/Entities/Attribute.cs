using System;

namespace Allevik.Entities
{
	/// <summary>
	/// A property that items can hold a value for; an enumerated one takes its values from a list.
	/// </summary>
	public class Attribute : Entity<Attribute>
	{
		public Attribute(String name, String notes = null, Boolean isEnumeration = false)
		{
			this.Name = name;
			this.Notes = notes;
			this.IsEnumeration = isEnumeration;
		}

		public String Name { get; set; }

		public String Notes { get; set; }

		/// <summary>
		/// Fixed once the attribute exists: Core rejects a change to it.
		/// </summary>
		public Boolean IsEnumeration { get; }
	}
}
