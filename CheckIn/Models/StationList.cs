/*
 * Groups Station entries with an optional timestamp; Stations stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace CheckIn.Models
{
	public class StationList
	{
		public DateTime? Timestamp { get; set; }
		public List<Station> Stations { get; set; }

    }
}
