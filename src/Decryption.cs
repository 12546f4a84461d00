/*
 * Picks an AES key and IV for a blob by scanning its metadata for entries whose key has the form
 * accek_<plugin>_<keyname> and handing each one to the plugin registered under that name.
 * DecryptorService builds a Decryptor from its settings. The Decryptor creates one plugin per
 * configured type name and passes itself to each plugin's constructor. Plugins get the key by
 * unwrapping it with a certificate's RSA private key, by asking the session manager to decrypt it,
 * or by fetching it from the Azure API. The first non-null key wins: a plugin returning null lets
 * the scan continue, while an exception ends it.
 */
using Melmedex.Application.AzureKeyVault;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System;
using System.IO;
using System.Net.Http;
using IdentityModel.Client;
using Newtonsoft.Json;
using Melmedex.HPC.Users;
using Melmedex.Resource.Core;
using System.Net;
using Melmedex.Application.Core;

namespace Melmedex.Application.Azure
{
    /// <summary>
    /// Service wrapper that declares no dependencies and hands out Decryptor instances built from
    /// its settings.
    /// </summary>
    public class DecryptorService : Service
    {
        DecryptorServiceSettings _settings;
        public DecryptorService(DecryptorServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

        /// <summary>
        /// Each call builds a new Decryptor with new plugin instances, and the caller owns and
        /// disposes it. If logFct is null, logging does nothing.
        /// </summary>
        public Decryptor CreateDecryptor(Func<string, Task> logFct = null)
        {
            return new Decryptor(_settings, logFct);
        }
    }

    public class Decryptor : IDisposable
    {
        string _region;
        /// <summary>
        /// Keyed by lowercased plugin ID, and lookups lowercase too, so plugin names in metadata
        /// match in any casing.
        /// </summary>
        Dictionary<string, DecryptorPlugin> _plugins = new Dictionary<string, DecryptorPlugin>();
        Func<string, Task> _logFct;
        public Decryptor(DecryptorServiceSettings settings, Func<string, Task> logFct)
        {
            _logFct = logFct;
            foreach (KeyValuePair<string, string> pl in settings.Plugins)
            {
                // The type must be resolvable by Type.GetType, which in practice needs an
                // assembly-qualified name. It must also have a public constructor taking a
                // Decryptor, which receives this instance. An unresolvable name makes
                // Activator.CreateInstance throw, so construction fails.
                var plugin = Activator.CreateInstance(Type.GetType(pl.Value), this) as DecryptorPlugin;
                // Two plugin IDs that differ only in case collide here, and Add throws
                // ArgumentException.
                _plugins.Add(pl.Key.ToLowerInvariant(), plugin);
            }
        }
        /// <summary>
        /// Returns a completed task when no log function was given.
        /// </summary>
        public Task LogMessageAsync(string message)
        {
            return _logFct?.Invoke(message) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Only drops the plugin references. After this, both key methods find no plugin and return
        /// null.
        /// </summary>
        public void Dispose()
        {
            _plugins.Clear();
        }

        /// <summary>
        /// The region is read only by GetUserBlobKeyAsync, so set it before calling that method;
        /// until then the plugins receive null.
        /// </summary>
        public void SetRegion(string region)
        {
            _region = region;
        }

        /// <summary>
        /// Scans the metadata in enumeration order and returns the first non-null key. Returns null
        /// for empty metadata, when no entry names a registered plugin, or when every matching
        /// plugin returns null. Plugin exceptions are not caught and end the scan. The caller owns
        /// the returned Aes.
        /// </summary>
        public async Task<Aes> GetSessionBlobKeyAsync(AzureSession session, string blob, IDictionary<string, string> metadata)
        {
            foreach (KeyValuePair<string, string> de in metadata)
            {
                // The greedy first group takes everything up to the last underscore.
                // accek_azurebatch_AB12 gives plugin azurebatch and key AB12, while accek_a_b_c
                // gives plugin a_b and key c. The pattern is unanchored, so it can also match
                // inside a longer metadata key.
                Regex regex = new Regex("accek_(.*)_([^_]*)");
                var match = regex.Match(de.Key);
                if (match.Success && match.Groups != null && match.Groups.Count == 3)
                {
                    var plugidname = match.Groups[1].Value;
                    var keyname = match.Groups[2].Value;
                    DecryptorPlugin plugin = null;
                    if (_plugins.TryGetValue(plugidname.ToLowerInvariant(), out plugin))
                    {
                        // The raw metadata value goes to the plugin together with the key name
                        // taken from the metadata key.
                        var aes = await plugin.GetSessionBlobKeyAsync(session, blob, keyname, de.Value);
                        if (aes != null)
                        {
                            return aes;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as the session variant, but it passes the region set through SetRegion instead
        /// of a session.
        /// </summary>
        public async Task<Aes> GetUserBlobKeyAsync(string blob, IDictionary<string, string> metadata)
        {
            foreach (KeyValuePair<string, string> de in metadata)
            {
                Regex regex = new Regex("accek_(.*)_([^_]*)");
                var match = regex.Match(de.Key);
                if (match.Success && match.Groups != null && match.Groups.Count == 3)
                {
                    var plugidname = match.Groups[1].Value;
                    var keyname = match.Groups[2].Value;
                    DecryptorPlugin plugin = null;
                    if (_plugins.TryGetValue(plugidname.ToLowerInvariant(), out plugin))
                    {
                        var aes = await plugin.GetUserBlobKeyAsync(_region, blob, keyname, de.Value);
                        if(aes!=null)
                        {
                            return aes;
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Treats the key name as a certificate thumbprint and unwraps the stored key and IV with that
    /// certificate's RSA private key; subclasses supply only the certificate lookup.
    /// </summary>
    public abstract class CertificateDecryptorPlugin : DecryptorPlugin
    {
        public CertificateDecryptorPlugin(Decryptor decryptor) : base(decryptor)
        {
        }

        public abstract Task<X509Certificate2> GetCertificateAsync(string thumbprint);

        protected override async Task<Aes> InternalGetSessionBlobKeyAsync(AzureSession session, string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            var cert = await GetCertificateAsync(keyName);
            // A missing certificate returns null, so the Decryptor moves on to the next metadata
            // entry.
            if(cert==null)
            {
                return null;
            }
            var rsaKey = cert.PrivateKey as RSA;
            if (rsaKey == null)
            {
                // A certificate without an RSA private key throws instead, which ends the
                // Decryptor's scan.
                throw new Exception("No private key available in the certificate.");
            }
            // Key and IV are wrapped separately, each as its own RSA-OAEP-SHA1 ciphertext. The
            // decrypted key must be 16, 24 or 32 bytes and the IV 16 bytes, or the Aes setters
            // throw CryptographicException.
            var key = rsaKey.Decrypt(keyiv.Item1, RSAEncryptionPadding.OaepSHA1);
            var iv = rsaKey.Decrypt(keyiv.Item2, RSAEncryptionPadding.OaepSHA1);
            var aes = Aes.Create();
            aes.IV = iv;
            aes.Key = key;
            return aes;
        }

        /// <summary>
        /// Same unwrapping steps as the session variant.
        /// </summary>
        protected override async Task<Aes> InternalGetUserBlobKeyAsync(string region,string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            var cert = await GetCertificateAsync(keyName);
            if (cert == null)
            {
                return null;
            }
            var rsaKey = cert.PrivateKey as RSA;
            if (rsaKey == null)
            {
                throw new Exception("No private key available in the certificate.");
            }
            var key = rsaKey.Decrypt(keyiv.Item1, RSAEncryptionPadding.OaepSHA1);
            var iv = rsaKey.Decrypt(keyiv.Item2, RSAEncryptionPadding.OaepSHA1);
            var aes = Aes.Create();
            aes.IV = iv;
            aes.Key = key;
            return aes;
        }
    }

    /// <summary>
    /// Finds the certificate on disk on Unix and in certificate stores on other platforms. Any
    /// failure is logged and yields null.
    /// </summary>
    public class AzureBatchCertificateDecryptorPlugin : CertificateDecryptorPlugin
    {
        public AzureBatchCertificateDecryptorPlugin(Decryptor decryptor) : base(decryptor)
        {
        }

        public override async Task<X509Certificate2> GetCertificateAsync(string thumbprint)
        {
            try
            {
                if (Environment.OSVersion.Platform == System.PlatformID.Unix)
                {
                    var dir = Environment.GetEnvironmentVariable("AZ_BATCH_CERTIFICATES_DIR");
                    // The file name comes from the lowercased thumbprint: AB12 maps to
                    // sha1-ab12.pfx in the directory named by AZ_BATCH_CERTIFICATES_DIR. If that
                    // variable is unset, Path.Combine throws and the catch below returns null.
                    var realpath = Path.Combine(dir, "sha1-" + thumbprint.ToLowerInvariant() + ".pfx");
                    var cert = new X509Certificate2(realpath, "<pfx-password>");
                    return cert;
                }
                else
                {
                    await LogMessageAsync("Search certificate " + thumbprint);
                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is true, so only certificates that pass chain validation are
                    // returned.
                    var certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                    var enumerator = certs.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        await LogMessageAsync("Found.");
                        return enumerator.Current;
                    }
                    // Falls back to the local machine root store when the current user's personal
                    // store has no valid match.
                    var store2 = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    store2.Open(OpenFlags.ReadOnly);
                    certs = store2.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                    enumerator = certs.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        await LogMessageAsync("Found.");
                        return enumerator.Current;
                    }
                    await LogMessageAsync("Not found.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Every exception, such as a missing file or a failed store access, is logged and
                // turned into null so that the Decryptor tries the next entry.
                await LogMessageAsync(ex.ToString());
                return null;
            }
        }
    }

    /// <summary>
    /// Decrypts the wrapped key through the registered AzureSessionManager using the session
    /// owner's ID; only the session path is supported.
    /// </summary>
    public class ACCKeyDecryptorPlugin : DecryptorPlugin
    {
        public ACCKeyDecryptorPlugin(Decryptor decryptor) : base(decryptor)
        {
        }

        protected override async Task<Aes> InternalGetSessionBlobKeyAsync(AzureSession session, string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            var mng = ServiceCollection.Instance.GetService<SessionManager>() as AzureSessionManager;
            // The manager returns the key as Item1 and the IV as Item2.
            var key = await mng.DecryptSymmetricKeyAsync(session._ownerId,keyName,keyiv);
            var aes = Aes.Create();
            aes.Key = key.Item1;
            aes.IV = key.Item2;
            return aes;
        }
        protected override Task<Aes> InternalGetUserBlobKeyAsync(string region, string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            // The Decryptor does not catch this. A user-key metadata entry naming this plugin
            // therefore aborts GetUserBlobKeyAsync instead of moving on to the next entry.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Fetches the key from the Azure API endpoint. Only the session ID or region, plus the blob
    /// name, is sent, and the key and IV come from the server's reply.
    /// </summary>
    public class RemoteAccKeyDecryptorPlugin : DecryptorPlugin
    {
        public RemoteAccKeyDecryptorPlugin(Decryptor decryptor) : base(decryptor)
        {
        }

        protected override async Task<Aes> InternalGetSessionBlobKeyAsync(AzureSession session, string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            var api = ServiceConfigurations.Instance.GetApiEndPoint("Azure");
            if (api == null)
            {
                throw new Exception("Can't find Azure api.");
            }
            // Set up for at most 10 attempts at a fixed one-second interval.
            FailsafeCaller failCaller = new FailsafeCaller();
            failCaller.MaxAttemptCount = 10;
            failCaller.RetryInterval = TimeSpan.FromSeconds(1);
            failCaller.RandomRetryInterval = false;
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(api);
            // Authenticates with the token configured for Azure as the bearer token.
            client.SetBearerToken(ServiceConfigurations.Instance.GetToken("Azure"));

            string keystr = null;
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(session.GetId(), System.Text.Encoding.UTF8), "session");
                content.Add(new StringContent(blob, System.Text.Encoding.UTF8), "blob");
                var result = await failCaller.Do(() =>
                {
                    return client.PostAsync("storage/sessionblobkey", content);
                });

                // A null result or any status other than 200 OK throws, which ends the Decryptor's
                // scan.
                if (result == null || result.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("Can't connect to server.");
                }

                keystr = await result.Content.ReadAsStringAsync();
            }
            // The body is Newtonsoft's form of a Tuple<byte[],byte[]>, for example
            // {"Item1":"<base64 key>","Item2":"<base64 IV>"}, with the byte arrays as base64
            // strings. Item1 becomes the key and Item2 the IV.
            var key = JsonConvert.DeserializeObject<Tuple<byte[], byte[]>>(keystr);
            var aes = Aes.Create();
            aes.Key = key.Item1;
            aes.IV = key.Item2;
            return aes;
        }

        /// <summary>
        /// Same request flow as the session variant, posting region and blob to
        /// storage/userblobkey.
        /// </summary>
        protected override async Task<Aes> InternalGetUserBlobKeyAsync(string region,string blob, string keyName, Tuple<byte[],byte[]> keyiv)
        {
            var api = ServiceConfigurations.Instance.GetApiEndPoint("Azure");
            if (api == null)
            {
                throw new Exception("Can't find Azure api.");
            }
            FailsafeCaller failCaller = new FailsafeCaller();
            failCaller.MaxAttemptCount = 10;
            failCaller.RetryInterval = TimeSpan.FromSeconds(1);
            failCaller.RandomRetryInterval = false;
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(api);
            client.SetBearerToken(ServiceConfigurations.Instance.GetToken("Azure"));

            string keystr = null;
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(region, System.Text.Encoding.UTF8), "region");
                content.Add(new StringContent(blob, System.Text.Encoding.UTF8), "blob");
                var result = await failCaller.Do(() =>
                {
                    return client.PostAsync("storage/userblobkey", content);
                });

                if (result == null || result.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("Can't connect to server.");
                }

                keystr = await result.Content.ReadAsStringAsync();
            }
            var key = JsonConvert.DeserializeObject<Tuple<byte[], byte[]>>(keystr);
            var aes = Aes.Create();
            aes.Key = key.Item1;
            aes.IV = key.Item2;
            return aes;
        }
    }


    /// <summary>
    /// Configures DecryptorService; both Type and ServiceType name DecryptorService itself.
    /// </summary>
    public class DecryptorServiceSettings : ServiceSettings
    {
        public DecryptorServiceSettings()
        {
            Type = typeof(DecryptorService).GetTypeAndAssemblyName();
            ServiceType = typeof(DecryptorService).GetTypeAndAssemblyName();
        }

        /// <summary>
        /// Maps each plugin ID to a plugin type name. For example, metadata key
        /// accek_azurebatch_AB12 selects the entry whose ID is azurebatch in any casing.
        /// </summary>
        public Dictionary<string, string> Plugins { get; set; } = new Dictionary<string, string>();
    }
}
