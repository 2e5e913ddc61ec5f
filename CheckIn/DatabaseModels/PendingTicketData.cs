/*
 * SQLite row storing one barcode together with an OverwatchID number.
 */
namespace CheckIn.DatabaseModels
{
    using SQLite;

	public class PendingTicketData
	{
		[AutoIncrement, PrimaryKey]
		public int ID { get; set; }
		public int OverwatchID { get; set; }
		public string Barcode { get; set; }
	}
}
