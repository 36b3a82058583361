namespace Resto.Front.Api.FoodCardPlugin.Models
{
	public class AddServicesDetail
	{
		public string id { get; set; }

		public string name { get; set; }

		public decimal currencyBalance { get; set; }

		public int priority { get; set; }
	}
}
