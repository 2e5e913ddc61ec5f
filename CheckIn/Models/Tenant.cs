/*
 * Pairs a tenant's unique identifier string with its display name.
 */
namespace CheckIn.Models
{
	public class Tenant
	{
		public string UniqueId { get; set;  }
		public string Name { get; set; }
    }
}
