using System;

namespace Allevik.Entities
{
	/// <summary>
	/// A person's assignment to an item. Times are UTC on whole seconds.
	/// </summary>
	public class Interest : Entity<Interest>
	{
		public Interest(DateTime? complete = null, DateTime? due = null, TimeSpan? estimate = null)
		{
			this.Complete = complete;
			this.Due = due;
			this.Estimate = estimate;
		}

		public DateTime? Complete { get; set; }

		public DateTime? Due { get; set; }

		public TimeSpan? Estimate { get; set; }
	}
}
