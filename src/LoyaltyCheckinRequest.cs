/*
 * JSON request shape that both the Checkin and Payment external operations deserialize.
 */
using System;

namespace Resto.Front.Api.FoodCardPlugin
{
	public class LoyaltyCheckinRequest
	{
		public string type { get; set; }
		public string identifier { get; set; }
		public Guid orderId { get; set; }
		public decimal sum { get; set; }
	}
}
