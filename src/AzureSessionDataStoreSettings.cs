/*
 * Settings for AzureSessionDataStore: Type names that store, and Token and Uri supply its bearer
 * token and base address.
 */
namespace Melmedex.Application.Azure
{
	public class AzureSessionDataStoreSettings : DataModel.Core.DataStoreSettings
	{
		public AzureSessionDataStoreSettings()
		{
			Type = Tools.Common.TypeExtensions.GetTypeAndAssemblyName(typeof(AzureSessionDataStore));
		}
		public string Token { get; set; }
		public string Uri { get; set; }
	}
}
