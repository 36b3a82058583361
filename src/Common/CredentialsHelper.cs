using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
	public static class CredentialsHelper
	{
		/// <summary>
		/// Credentials of the terminal's current user, under which the plugin edits payments.
		/// </summary>
		public static ICredentials GetCredentials()
		{
			return PluginContext.Operations.GetCredentials();
		}
	}
}
