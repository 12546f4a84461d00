/*
 * Provides an extension method that encrypts a symmetric key for an Azure session. It looks up the
 * session manager in the service collection, gets the session's RSA public key from it and
 * encrypts the key bytes with that key.
 */
using Melmedex.Application.Core;
using Melmedex.Tools.Common;

using MongoDB.Bson;

using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.WebKey;

namespace Melmedex.Application.Azure
{
  public static class CryptographyHelper
  {
    /// <summary>
    /// Encrypts the key with the session's public key (RSA-OAEP, SHA-1), the padding
    /// AzureSessionManager.DecryptSymmetricKeyAsync undoes.
    /// </summary>
    public static byte[] EncryptSymmetricKey(this AzureSession session, byte[] key)
    {
      var sm = ServiceCollection.Instance.GetService<SessionManager>() as AzureSessionManager;
      // Blocks the calling thread until the public key has been fetched.
      var p = sm.GetPublicKeyAsync(session).Result;
      RSA r = RSA.Create();
      r.ImportParameters(p);

      // The output is as long as the RSA modulus, 256 bytes for a 2048-bit key. With OAEP-SHA1 the
      // input may be at most the modulus length minus 42 bytes, which is 214 bytes there.
      return r.Encrypt(key, RSAEncryptionPadding.OaepSHA1);
    }
  }
}
