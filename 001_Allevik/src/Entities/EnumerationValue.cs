using System;

namespace Allevik.Entities
{
	/// <summary>
	/// One value in the list of an enumerated attribute.
	/// </summary>
	public class EnumerationValue : Entity<EnumerationValue>
	{
		public EnumerationValue(String name)
		{
			this.Name = name;
		}

		public String Name { get; set; }
	}
}
