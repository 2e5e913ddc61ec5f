/*
 * Maps one event as a SQLite row through sqlite-net attributes, holding its end time plus flags
 * with timestamps for pending synchronisation and guest-list availability.
 */
using SQLite;
using System;

namespace CheckIn.DatabaseModels
{
	public class EventOverwatch
	{
		[AutoIncrement, PrimaryKey]
		public int ID { get; set; }
		[MaxLength(15)]
		public string EventID { get; set; }
		public string EventName { get; set; }
		public DateTime EventEnd { get; set; }
		public bool PendingSynchronisations { get; set; }
		public DateTime TimestempPendingSync { get; set; }
		public bool GuestlistAvailable { get; set; }
		public DateTime TimestempGuestlist { get; set; }
	}
}
