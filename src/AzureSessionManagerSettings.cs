/*
 * Settings for AzureSessionManager, which are registered as a service type; KeyVaultUrl names the
 * vault for user keys.
 */
namespace Melmedex.Application.Azure
{
	public class AzureSessionManagerSettings : Application.Core.SessionManagerSettings
	{
		public AzureSessionManagerSettings()
		{
			Type = Tools.Common.TypeExtensions.GetTypeAndAssemblyName(typeof(AzureSessionManager));
			AddServiceType(Type);
		}

		public string KeyVaultUrl { get; set; }
	}
}
