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
    /// Creates an RSA instance from the session's public key, but always returns null.
    /// </summary>
    public static byte[] EncryptSymmetricKey(this AzureSession session, byte[] key)
    {
      var sm = ServiceCollection.Instance.GetService<SessionManager>() as AzureSessionManager;
      var p = sm.GetPublicKeyAsync(session).Result;
      RSA r = RSA.Create();
      r.ImportParameters(p);



      return null;
    }
  }
}
