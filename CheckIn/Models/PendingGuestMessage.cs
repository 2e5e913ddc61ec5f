/*
 * Plain data holder pairing a guest's name and code with a message text.
 */
namespace CheckIn.Models
{
	public class PendingGuestMessage
	{
		public string GuestName { get; set; }
		public string GuestCode { get; set; }
		public string Message { get; set; }

    }

}
