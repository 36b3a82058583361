using Resto.Front.Api.FoodCardPlugin.Properties;

namespace Resto.Front.Api.FoodCardPlugin.Models
{
	public class ApiRequest
	{
		public int partnerId { get; set; } = Settings.Default.partner_id;

		public string authToken { get; set; } = Settings.Default.authToken;

		public string langId { get; set; } = "ru";
	}
}
