/*
 * Keeps barcodes awaiting synchronisation for Session.SelectedEvent, which every method reads, so
 * an event must be selected first. Saves attach a pending ticket to the event's overwatch,
 * creating it on demand. DB_RequestPendingGuests loads the tickets and reports whether any exist.
 * Deletes remove one barcode and may drop the overwatch.
 */
using System;
using System.Collections.Generic;
using CheckIn.DatabaseModels;
using CheckIn.Models;

namespace CheckIn.Data
{
    /// <summary>
    /// Pending check-ins of the selected event in the local database. An event has an overwatch
    /// only while it has pending check-ins.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>Set while refused guests of a restore remain, so their overwatch stays.</summary>
        public bool m_remainingAsyncs;

        /// <summary>
        /// Replaced as a whole by DB_RequestPendingGuests; empty until that first runs, or when the
        /// event has no overwatch.
        /// </summary>
        public List<PendingTicketData> UnsyncedOfflineTickets { get; private set; } = new List<PendingTicketData>();

        private static DatabaseManager Db => DatabaseManager.Instance;

        public void DB_SaveGuestData(BarcodeItem item)
        {
            var overwatch = Db.GetOverwatchByID(Session.SelectedEvent.UniqueId);
            // Only the first pending save of an event creates its overwatch, so
            // TimestempPendingSync holds the time of that first save.
            if (overwatch == null)
            {
                overwatch = new EventOverwatch
                {
                    EventID = Session.SelectedEvent.UniqueId,
                    EventName = Session.SelectedEvent.Name,
                    PendingSynchronisations = true,
                    TimestempPendingSync = DateTime.Now
                };
                Db.SetOverwatch(overwatch);
            }
            Db.AddPendingGuest(new PendingTicketData { OverwatchID = overwatch.ID, Barcode = item.Barcode });
        }

        public bool DB_RequestPendingGuests()
        {
            var overwatch = Db.GetOverwatchByID(Session.SelectedEvent.UniqueId);
            UnsyncedOfflineTickets = overwatch == null
                ? new List<PendingTicketData>()
                : Db.GetAllPendingGuestsOfEvent(overwatch);
            return UnsyncedOfflineTickets.Count > 0;
        }

        public void DB_DeleteGuestData(BarcodeItem item, bool last = true)
        {
            DB_DeleteGuestData(item.Barcode, last);
        }

        public void DB_DeleteGuestData(string barcode, bool last = true)
        {
            Db.RemovePendingGuest(new PendingTicketData { Barcode = barcode });
            // The overwatch is removed only when last is true and m_remainingAsyncs is false; a
            // caller removing several barcodes keeps it by passing false until the final one.
            if (last && !m_remainingAsyncs)
                Db.RemoveOverwatch(Session.SelectedEvent.UniqueId);
        }
    }
}
