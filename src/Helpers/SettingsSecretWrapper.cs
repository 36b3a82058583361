/*
 * Reads the auth token from the plug-in's default application settings.
 */
using Resto.Front.Api.FoodCardPlugin.Properties;

namespace Resto.Front.Api.FoodCardPlugin.Helpers
{
	internal static class SettingsSecretWrapper
	{
		public static string AuthToken => Settings.Default.authToken;
	}
}
