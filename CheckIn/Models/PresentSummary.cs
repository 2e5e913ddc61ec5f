/*
 * Holds two integer present sums, for event and ticket, which start at zero.
 */
namespace CheckIn.Models
{
	public class PresentSummary
	{
		public int EventPresentSum { get; set; }
		public int TicketPresentSum { get; set; }

		public PresentSummary()
		{
		}
	}
}
