/*
 * Holds an order's id, its state and whether it adds to a contingent.
 */
namespace CheckIn.Models
{
    public class Order
    {
        // Properties
        public string UniqueId {get;set;}
        public string OrderState { get; set; }
        public bool AddsToContigent { get; set; }

        public Order() { }
    }
}
