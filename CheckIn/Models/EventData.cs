/*
 * Holds an event's sync parameters and exposes some of them as string pairs.
 */
using System.Collections.Generic;

namespace CheckIn.Models
{
    public class EventData
    {
        // Properties

        public int UniqueID { get; set; }
        public int Chunksize { get; set; }
        public int GuestCount { get; set; }
        public bool EventFound { get; set; }
        public bool CanExecuteIntensiveAction { get; set; }

        /// <summary>
        /// EventFound and CanExecuteIntensiveAction are left out; only the three integer fields are
        /// converted with ToString.
        /// </summary>
        public Dictionary<string, string> GetProperties()
        {
            return new Dictionary<string, string>
            {
                {"UniqueID", UniqueID.ToString() },
                {"Chunksize", Chunksize.ToString() },
                {"GuestCount", GuestCount.ToString() },
            };
        }
    }
}
