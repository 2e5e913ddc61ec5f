/*
 * Per-event summary with a count in UnsyncAmmount and optional end and pending-sync times.
 */
using CheckIn.DatabaseModels;
using System;

namespace CheckIn.Models
{
	public class UnsynchronisedEvents
	{
		public string EventName { get; set; }
		public string EventCode { get; set; }
		public int UnsyncAmmount { get; set; }
		public DateTime? EventEnd { get; set; }
		public DateTime? TimestempPendingSync { get; set; }
		public int ID { get; set; }

		/// <summary>
		/// A public field, unlike the properties, holding an EventOverwatch reference.
		/// </summary>
		public EventOverwatch linkedOverwatch;
    }
}
