using System;

namespace Allevik.Entities
{
	/// <summary>
	/// A span of recorded time. Note that the constructor takes the end before the start.
	/// </summary>
	public class Period : Entity<Period>
	{
		public Period(DateTime end, DateTime start, String notes = null)
		{
			this.End = end;
			this.Start = start;
			this.Notes = notes;
		}

		public DateTime Start { get; set; }

		public DateTime End { get; set; }

		public String Notes { get; set; }
	}
}
