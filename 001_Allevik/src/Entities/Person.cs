using System;

namespace Allevik.Entities
{
	/// <summary>
	/// A person; WentAway is the UTC time the person went away, or null while present.
	/// </summary>
	public class Person : Entity<Person>
	{
		public Person(String name, DateTime? wentAway = null)
		{
			this.Name = name;
			this.WentAway = wentAway;
		}

		public String Name { get; set; }

		public DateTime? WentAway { get; set; }
	}
}
