/*
 * Defines the attendance states of a guest and the synchronisation states of a record.
 */
namespace CheckIn.Models
{
    public enum EnumAttendanceState
    {
        None,
        Present,
        Substitute,
        NoShow
    }

    public enum EnumSyncState
    {
        Pending,
        Synced,
        Conflict,
        Error
    }
}
