/*
 * Card lookup response: fio, a sum, a confirm-code flag and a card string, on top of the base
 * status and message.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.FoodCardPlugin
{
	public class CardResponse : ResponseBase
	{
		public string fio { get; set; }
		public decimal sum { get; set; }
		public bool needConfirmCode { get; set; }
		public string card { get; set; }
	}
}
