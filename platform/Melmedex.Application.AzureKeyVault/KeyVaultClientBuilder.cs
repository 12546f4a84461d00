using Microsoft.Azure.KeyVault;
using Microsoft.Azure.Services.AppAuthentication;

namespace Melmedex.Application.AzureKeyVault
{
    public static class KeyVaultClientBuilder
    {
        /// <summary>
        /// A Key Vault client that gets its tokens as the service's managed identity; the vault
        /// asks for one only when it answers 401.
        /// </summary>
        public static KeyVaultClient MakeKeyVaultClient()
        {
            var tokenProvider = new AzureServiceTokenProvider();
            return new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(tokenProvider.KeyVaultTokenCallback));
        }
    }
}
