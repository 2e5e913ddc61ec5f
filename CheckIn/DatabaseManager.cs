/*
 * Keeps a SQLite store of event overwatches and their pending ticket rows, reached through one
 * shared instance. The private constructor opens the database file in the documents folder and
 * creates each table only when sqlite_master has none of that name. The public constructor instead
 * takes a given connection and makes it the shared instance. Overwatches are replaced and deleted
 * by their EventID string, while pending rows link to an overwatch through its numeric ID. A
 * static list caches the overwatch table; only ReloadOverwatches assigns it, so the write methods
 * leave it as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CheckIn.DatabaseModels;
using Plugin.CheckIn.Logging;
using SQLite;
using Xamarin.Forms;

namespace CheckIn
{
	public class DatabaseManager
	{
        private SQLiteConnection db;
        /// <summary>
        /// Shared instance, set either lazily by Instance or by the connection-taking constructor,
        /// whichever runs first.
        /// </summary>
        static DatabaseManager instance;
        /// <summary>
        /// Static cache of the overwatch table, null until the first reload.
        /// </summary>
        static List<EventOverwatch> overviews;
        private static ILoggingService Logger => CrossLoggingService.Current;

        /// <summary>
        /// Builds the file-backed manager on first read unless the connection-taking constructor
        /// has already set an instance.
        /// </summary>
        public static DatabaseManager Instance
        {
            get 
            {
                if (instance == null)
                {
                    instance = new DatabaseManager();
                }
                return instance; 
            }
        }

        /// <summary>
        /// The first read loads the table; later reads return the same list, even after writes,
        /// until ReloadOverwatches runs again.
        /// </summary>
        public List<EventOverwatch> AllOverwatches 
        {
            get
            {
                if (overviews == null)
                {
                    ReloadOverwatches();
                }

                return overviews;
            }
        }

		private DatabaseManager()
		{
            var sqliteFilename = "CheckInDatabase.db3";
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); // Documents folder
            var path = Path.Combine(documentsPath, sqliteFilename);
            db = new SQLiteConnection(path);

            // Each table is created only when the check finds it missing, so existing rows are
            // kept across starts.
            if (!checkForTableExists("EventOverwatch"))
            {
                Logger.Debug("Create new Table\"EventOverwatch\"");
                db.CreateTable<EventOverwatch>();
            }
            if (!checkForTableExists("PendingTicketData"))
            {
                Logger.Debug("Create new Table\"PendingTicketData\"");
                db.CreateTable<PendingTicketData>();
            }
		}

        /// <summary>
        /// Uses the given connection as is, without the table checks, and replaces the shared
        /// instance, so later Instance reads return this object.
        /// </summary>
        public DatabaseManager(SQLiteConnection connection)
        {
            db = connection;
            instance = this;
        }

        #region PendingGuests

        /// <summary>
        /// Filters on the overwatch's numeric ID, not its EventID; with no matching rows the count
        /// is 0.
        /// </summary>
        public int GetPendingAmountOfEvent(EventOverwatch _event)
        {
            var command = "SELECT count(*) FROM PendingTicketData WHERE OverwatchID = ?;";
            var count = db.ExecuteScalar<int>(command, _event.ID);
            Logger.Debug($"Get pending guests of event {_event.EventID}, {count} entrys found");
            return count;
        }

        /// <summary>
        /// Uses the same numeric-ID filter as the count above, so both agree; no match gives an
        /// empty list.
        /// </summary>
        public List<PendingTicketData> GetAllPendingGuestsOfEvent(EventOverwatch _event)
        {
            var data = db.Query<PendingTicketData>("SELECT * FROM PendingTicketData WHERE OverwatchID = ?;", _event.ID);
            Logger.Debug($"Get pending guests of event {_event.EventID}, {data.Count} entrys found");
            return data;
        }

        #endregion


        #region Overwatches

        public List<EventOverwatch> ReloadOverwatches()
        {
            overviews = db.Query<EventOverwatch>("SELECT * FROM EventOverwatch;");
            Logger.Debug($"Found {overviews.Count} overwatches on reload");
            return overviews;
        }

        public void SetOverwatch(EventOverwatch _overwatch)
        {
            Logger.Debug($"SetOverwatch {_overwatch.EventID}");
            // Deleting by EventID before inserting replaces any stored overwatch for the same
            // event instead of adding a second row; a stored one keeps its ID, so its pending
            // guests stay with it.
            var result = db.Execute("DELETE FROM EventOverwatch WHERE EventID = ?;", _overwatch.EventID);
            Logger.Debug($"try to delete old one, {result} effected rows");
            // An ID of 0 marks an overwatch not yet stored, so it goes in as a plain insert; a
            // nonzero ID is written with InsertOrReplace under that ID.
            result = _overwatch.ID == 0 ? db.Insert(_overwatch) : db.InsertOrReplace(_overwatch);
            Logger.Debug($"Insert Overwatch,{result} effected rows");
        }

        public void RemoveOverwatch(EventOverwatch _overwatch)
        {
            this.RemoveOverwatch(_overwatch.EventID);
        }

        /// <summary>
        /// Every row with this EventID is deleted; its pending rows, which link by numeric ID, are
        /// left in place.
        /// </summary>
        public void RemoveOverwatch(string _uniqueID)
        {
            var result = db.Execute("DELETE FROM EventOverwatch WHERE EventID = ?;", _uniqueID);
            Logger.Debug($"try to delete overwatch {_uniqueID}, {result} effected rows");
        }

        /// <summary>
        /// The pending rows are matched by numeric ID and the overwatch by EventID, in two separate
        /// statements.
        /// </summary>
        public void RemoveOverwatchAndAllPendings(EventOverwatch _overwatch)
        {
            var data = db.Execute("DELETE FROM PendingTicketData WHERE OverwatchID = ?;", _overwatch.ID);
            var overw = db.Execute("DELETE FROM EventOverwatch WHERE EventID = ?;", _overwatch.EventID);
            Logger.Debug($"delete overwatch {_overwatch.EventID} with all pendings, {data} ticketData effected rows, {overw} overwatch effected rows");
        }

        public void AddPendingGuest(PendingTicketData _data)
        {
            // OverwatchID is the only link to an overwatch, so a row with 0 is rejected before
            // anything is inserted.
            if (_data.OverwatchID == 0)
            {
                throw new Exception("Missing OverwatchID on PendingTicketData!");
            }
            var result = db.Insert(_data);
            Logger.Debug($"Add pending guest {_data.Barcode}, {result} effected rows");
        }

        public void RemovePendingGuest(PendingTicketData _data)
        {
            // Matches on barcode alone, so every pending row with that barcode goes, whatever
            // overwatch it belongs to.
            var result = db.Execute("DELETE FROM PendingTicketData WHERE Barcode = ?;", _data.Barcode);
            Logger.Debug($"delete pending guest {_data.Barcode}, {result} effected rows");
        }

        public EventOverwatch GetOverwatchByID(string _id)
        {
            var res = db.Query<EventOverwatch>("SELECT * FROM EventOverwatch WHERE EventID = ?;", _id);
            Logger.Debug($"Try to get Overwatch via id {_id}, {res.Count} entrys found");
            // No match gives null; with several matches the first row is returned after a warning.
            if (res == null || res.Count == 0)
            {
                return null;
            }else if(res.Count > 1)
            {
                Logger.Warn($"Found multiple Overwatches with id {_id}, {res.Count} entrys found!");
            }

            return res[0];
        }

        #endregion

        private bool checkForTableExists(string _table)
        {
            var result = db.ExecuteScalar<Int32>("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?;", _table);
            Logger.Debug($"Check for Table\"{_table}\" exist, {result} entrys found!");
            return result > 0;
        }
	}
}
