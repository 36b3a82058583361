/*
 * Common body fields for every service request, with the cash box id and auth token taken from
 * settings.
 */
using Resto.Front.Api.FoodCardPlugin.Helpers;
using Resto.Front.Api.FoodCardPlugin.Properties;

namespace Resto.Front.Api.FoodCardPlugin
{
	public class RequestBase
	{
		public string cashBoxId { get; set; } = Settings.Default.cashBoxId;
		public string authToken { get; set; } = SettingsSecretWrapper.AuthToken;
	}
}
