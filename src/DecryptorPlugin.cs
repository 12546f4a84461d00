/*
 * Base for decryptor plugins that turn a stored key text into an Aes instance. Subclasses
 * implement how that happens for session blobs and for user blobs. The public wrappers parse the
 * key text as JSON holding a key and IV byte-array pair and call the subclass. They cache the
 * result per key text for the plugin's lifetime, and log messages go to the owning Decryptor.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;

namespace Melmedex.Application.Azure
{
  public abstract class DecryptorPlugin
  {
    protected Decryptor _decryptor;
    public DecryptorPlugin(Decryptor decryptor)
    {
      _decryptor = decryptor;
    }

    public Task LogMessageAsync(string message)
    {
      return _decryptor.LogMessageAsync(message);
    }

    /// <summary>
    /// Keyed only by the raw key text and shared by session and user lookups, so equal text returns
    /// the same Aes whatever the session, region, blob or key name.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Aes> _cache = new System.Collections.Generic.Dictionary<string, Aes>();

    public async Task<Aes> GetSessionBlobKeyAsync(AzureSession session, string blob, string keyName, string keyTxt)
    {
      Aes aes = null;
      if (_cache.TryGetValue(keyTxt, out aes)) return aes;

      // The key text is a JSON-serialized Tuple, with Item1 and Item2 holding the two byte arrays.
      Tuple<byte[], byte[]> keyiv = JsonConvert.DeserializeObject<Tuple<byte[], byte[]>>(keyTxt);
      aes = await InternalGetSessionBlobKeyAsync(session, blob, keyName, keyiv);
      // Caches only after the subclass call succeeds, so a failed lookup is retried on the next
      // call.
      _cache.Add(keyTxt, aes);
      return aes;
    }

    public async Task<Aes> GetUserBlobKeyAsync(string region, string blob, string keyName, string keyTxt)
    {
      Aes aes = null;
      if (_cache.TryGetValue(keyTxt, out aes))
        return aes;

      Tuple<byte[], byte[]> keyiv = JsonConvert.DeserializeObject<Tuple<byte[], byte[]>>(keyTxt);
      aes = await InternalGetUserBlobKeyAsync(region, blob, keyName, keyiv);
      _cache.Add(keyTxt, aes);
      return aes;
    }

    protected abstract Task<Aes> InternalGetSessionBlobKeyAsync(AzureSession session, string blob, string keyName, Tuple<byte[], byte[]> keyiv);
    protected abstract Task<Aes> InternalGetUserBlobKeyAsync(string region, string blob, string keyName, Tuple<byte[], byte[]> keyiv);
  }
}
