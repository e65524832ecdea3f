using System;

namespace Allevik.Entities
{
	/// <summary>
	/// A work item that time is recorded against.
	/// </summary>
	public class Item : Entity<Item>
	{
		public Item(String name, String notes = null)
		{
			this.Name = name;
			this.Notes = notes;
		}

		public String Name { get; set; }

		public String Notes { get; set; }
	}
}
