/*
 * Exercises the Azure blob transfer helpers end to end against the shared platform fixture. Each
 * test opens its own session, builds local folders or blobs, runs an upload, download, listing,
 * delete or metadata call through AzureHelper, and then checks the transfer counts, file contents,
 * progress reports or blob metadata. The encryption tests also wrap AES keys for each key plugin,
 * store key data through the platform API, and check that the decryptor service restores the
 * plaintext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    /// <summary>
    /// Joining the "Platform" collection makes xUnit inject one shared PlatformFixture and keeps
    /// these tests from running in parallel with others in that collection.
    /// </summary>
    [Collection("Platform")]
    public class TransferTests
    {
        private PlatformFixture _platform;

        public TransferTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        /// <summary>
        /// Builds a container client straight from the session's container URI, so tests can place
        /// or inspect blobs without going through AzureHelper.
        /// </summary>
        private static CloudBlobContainer Container(AzureSession session) => new CloudBlobContainer(new Uri(session.ContainerUri));

        [Fact]
        public async Task FolderUploadAndDownload_ChooseFiles_AndReachFullProgress()
        {
            var session = _platform.NewSession();
            var source = PlatformFixture.NewFolder("a.txt", "b.log", "main/c.txt", "old.txt");
            File.SetLastWriteTimeUtc(Path.Combine(source, "old.txt"), DateTime.UtcNow.AddDays(-2));
            var progress = new List<double>();
            ByteSize reported = default, total = default;

            // Of a.txt, b.log, main/c.txt and old.txt, only main/c.txt matches the .txt filter, is
            // not the excluded a.txt, and is newer than the one-day cutoff (old.txt was backdated
            // two days). The assertion below expects the other three to be counted as skipped.
            var up = await AzureHelper.UploadFolderToAzureAsync(session, session.ContainerUri, source, "in", true, @".*\.txt", "a.txt", DateTime.UtcNow.AddDays(-1),
                publishState: (m, v) => { progress.Add(v); return Task.CompletedTask; }, progressReportFct: (d, t, s) => (reported, total) = (t, s));
            Assert.Equal((1, 3), (up.TransCount, up.SkipCount));
            Assert.Equal(100, progress.Last());
            // The byte callback's last report must reach the total size, so progress ends at
            // exactly 100 percent.
            Assert.Equal(total.Bytes, reported.Bytes);
            // An explicit file list is used here instead of filters; a.txt exists and is sent,
            // while nope.txt does not exist and counts as one skip.
            var listed = AzureHelper.UploadFolderToAzure(session, session.ContainerUri, source, "in", false, fileList: new List<string>() { "a.txt", "nope.txt" });
            Assert.Equal((1, 1), (listed.TransCount, listed.SkipCount));

            var target = PlatformFixture.NewFolder();
            progress.Clear();
            // The filter holds two semicolon-separated patterns. Under "in" the blobs are
            // main/c.txt and a.txt, and the exclusion then drops a.txt, giving one transfer and
            // one skip.
            var down = await AzureHelper.DownloadFolderFromAzureAsync(session, session, new Uri(session.ContainerUri), false, "in", target, true, filter: "main/.*;a.txt", exclude: "a.txt",
                publishState: (m, v) => { progress.Add(v); return Task.CompletedTask; });
            Assert.Equal((1, 1), (down.TransCount, down.SkipCount));
            Assert.Equal("content of main/c.txt", File.ReadAllText(Path.Combine(target, "main", "c.txt")));
            Assert.Equal(100, progress.Last());
            // b.log was never uploaded, because the first upload's filter rejected it, so only
            // a.txt arrives.
            var some = AzureHelper.DownloadFolderFromAzure(session, session, new Uri(session.ContainerUri), false, "in", target, false, fileList: new List<string>() { "a.txt", "b.log" });
            Assert.Equal((1, 1), (some.TransCount, some.SkipCount));
            Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public async Task Download_InflatesGz_AndRefusesNamesOutsideTarget()
        {
            var session = _platform.NewSession();
            using (var gz = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposing the GZipStream. That
                // disposal has to happen before ToArray, because it writes the gzip trailer.
                using (var zip = new GZipStream(gz, CompressionLevel.Fastest, true))
                    zip.Write(Encoding.UTF8.GetBytes("inflated"));
                await Container(session).GetBlockBlobReference("z/data.txt.gz").UploadFromByteArrayAsync(gz.ToArray(), 0, (int)gz.Length);
            }
            var target = PlatformFixture.NewFolder();
            // With the fourth argument set to true, the test expects the .gz blob to be inflated
            // and saved without its .gz extension.
            await AzureHelper.DownloadFolderFromAzureAsync(session, session, new Uri(session.ContainerUri), true, "z", target, false);
            Assert.Equal(new[] { "data.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
            Assert.Equal("inflated", File.ReadAllText(Path.Combine(target, "data.txt")));

            // Below the "bad" prefix this blob's relative name is "/tmp/escaped.txt", a rooted
            // path. The download must throw rather than write outside the target folder.
            await Container(session).GetBlockBlobReference("bad//tmp/escaped.txt").UploadTextAsync("x");
            await Assert.ThrowsAsync<IOException>(() => AzureHelper.DownloadFolderFromAzureAsync(session, session, new Uri(session.ContainerUri), false, "bad", target, false));
        }

        [Fact]
        public async Task EncryptedFolders_AreDecryptedByEachPlugin()
        {
            var session = _platform.NewSession("alice", "secure");
            // The self-signed certificate is valid from one day ago to one day ahead, which covers
            // the test run.
            var certificate = new CertificateRequest("CN=batch", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var certificates = PlatformFixture.NewFolder();
            File.WriteAllBytes(Path.Combine(certificates, "sha1-" + certificate.Thumbprint.ToLowerInvariant() + ".pfx"), certificate.Export(X509ContentType.Pfx, "<pfx-password>"));
            // The PFX is named "sha1-" plus the lowercase thumbprint, and this process-wide
            // variable points at its folder so code that reads it can find the private key.
            Environment.SetEnvironmentVariable("AZ_BATCH_CERTIFICATES_DIR", certificates);
            var certKey = certificate.GetRSAPublicKey();

            // Maps each key-metadata name to a function that wraps the AES key and IV. The first
            // uses the session's vault key, the second RSA-OAEP-SHA1 with the certificate's public
            // key, and the third leaves them unwrapped.
            var wrappers = new Dictionary<string, Func<Aes, Tuple<byte[], byte[]>>>()
            {
                ["accek_Vault_" + session.PublicKeyVersion] = aes => Tuple.Create(session.EncryptSymmetricKey(aes.Key), session.EncryptSymmetricKey(aes.IV)),
                ["accek_cert_" + certificate.Thumbprint] = aes => Tuple.Create(certKey.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA1), certKey.Encrypt(aes.IV, RSAEncryptionPadding.OaepSHA1)),
                ["accek_remote_k1"] = aes => Tuple.Create(aes.Key, aes.IV),
            };
            var source = PlatformFixture.NewFolder("secret.txt");
            foreach (var wrapper in wrappers)
            {
                var aes = Aes.Create();
                // The second underscore-separated part of the key name, "Vault", "cert" or
                // "remote", becomes the blob folder, so each plugin works on its own blob.
                var folder = wrapper.Key.Split('_')[1];
                var keys = new Dictionary<string, Tuple<byte[], byte[]>>() { [wrapper.Key] = wrapper.Value(aes) };
                await AzureHelper.UploadFolderToAzureAsync(session, session.ContainerUri, source, folder, false, aes: aes, keys: keys);
                var blob = Container(session).GetBlockBlobReference(folder + "/secret.txt");
                Assert.NotEqual("content of secret.txt", await blob.DownloadTextAsync());
                Assert.True(blob.Metadata.ContainsKey(wrapper.Key));
                // Stores the raw key and IV for this blob through the platform API before the
                // download.
                await PlatformFixture.PutToApiAsync("storage/sessionblobkey?session=" + session.GetId() + "&blob=" + folder + "/secret.txt",
                    JsonConvert.SerializeObject(Tuple.Create(aes.Key, aes.IV)));

                var target = PlatformFixture.NewFolder();
                var decryptor = ServiceCollection.Instance.GetService<DecryptorService>().CreateDecryptor();
                await AzureHelper.DownloadFolderFromAzureAsync(session, session, new Uri(session.ContainerUri), false, folder, target, false, decryptor: decryptor);
                Assert.Equal("content of secret.txt", File.ReadAllText(Path.Combine(target, "secret.txt")));
                // For the certificate plugin, the wrapped value is also passed directly to
                // GetUserBlobKeyAsync, which must return a key.
                if (folder == "cert")
                    Assert.NotNull(await decryptor.GetUserBlobKeyAsync(blob.Name, new Dictionary<string, string>() { ["accek_Cert_" + certificate.Thumbprint] = blob.Metadata[wrapper.Key] }));
            }
        }

        [Fact]
        public async Task CertificatePlugin_MissingCertificate_GivesNoKeyWithoutLogFunction()
        {
            var decryptor = ServiceCollection.Instance.GetService<DecryptorService>().CreateDecryptor();
            var keyiv = JsonConvert.SerializeObject(Tuple.Create(new byte[] { 1 }, new byte[] { 2 }));

            // No certificate with thumbprint 00ff exists and no log function is passed, so the
            // expected result is null rather than an exception.
            Assert.Null(await decryptor.GetSessionBlobKeyAsync(_platform.NewSession(), "f", new Dictionary<string, string>() { ["accek_cert_00ff"] = keyiv }));
        }

        [Fact]
        public async Task FileUploadAndDownload_ReplaceTheTarget()
        {
            var session = _platform.NewSession();
            var dir = PlatformFixture.NewFolder("short.txt");
            var target = Path.Combine(dir, "target.txt");
            // The existing target is longer than the downloaded content. The exact-content
            // assertion shows the file is replaced, not overwritten in place with leftover
            // trailing text.
            File.WriteAllText(target, "a much longer text than the blob");

            Assert.True(await AzureHelper.UploadFileToAzure(session, Path.Combine(dir, "short.txt"), "f/short.txt"));
            Assert.True(await AzureHelper.DownloadFileFromAzure(session, "f/short.txt", target));
            Assert.Equal("content of short.txt", File.ReadAllText(target));
        }

        [Fact]
        public async Task ListFolderContent_GivesFoldersFilesAndEncryption_AndDeleteFolderEmptiesIt()
        {
            var session = _platform.NewSession();
            var container = Container(session);
            foreach (var name in new[] { "l/a.txt", "l/b.log", "l/all/c.txt" })
                await container.GetBlockBlobReference(name).UploadTextAsync(name);
            var encrypted = container.GetBlockBlobReference("l/a.txt");
            // This metadata name marks a.txt as encrypted in the listing.
            encrypted.Metadata["accek_acc_v1"] = "[]";
            await encrypted.SetMetadataAsync();

            var content = await AzureHelper.ListFolderContentAsync(new Uri(session.ContainerUri), "l", @".*\.txt", null, false, m => { });
            Assert.Equal(new[] { "all" }, content.Folders);
            var file = content.Files.Single();
            // The size is 7 because each blob's text is its own name, and "l/a.txt" has seven
            // characters.
            Assert.Equal(("a.txt", 7L, true), (file.Name, file.Size, file.Encrypted));
            // The flat listing includes nested blobs under their relative paths; b.log is removed
            // by the exclusion argument.
            var flat = await AzureHelper.ListFolderContentAsync(container, "l", null, "b.log", true, m => { });
            Assert.Equal(new[] { "a.txt", "all/c.txt" }, flat.Files.Select(f => f.Name));
            Assert.Equal(3, (await AzureHelper.GetBlobItemsAsync(container, "l", false)).Count);

            await AzureHelper.DeleteFolderFromAzure(new Uri(session.ContainerUri), "l");
            Assert.Empty(await AzureHelper.GetBlobItemsAsync(container, "l", true));
        }

        [Fact]
        public async Task Heartbeats_AreListedAndRead_AndBlobMetadataIsReadThroughItsLink()
        {
            var session = _platform.NewSession();
            var container = Container(session);
            // Only web1 sits directly in the heartbeat folder; deeper/web2 is nested and must not
            // appear in the heartbeat names.
            var folder = AzureHelper.GetHeartbeatFolderBlobName();
            Assert.StartsWith("master_", folder);
            await container.GetBlockBlobReference(folder + "/web1").UploadTextAsync("alive");
            await container.GetBlockBlobReference(folder + "/deeper/web2").UploadTextAsync("hidden");

            Assert.Equal(new[] { "web1" }, await AzureHelper.ListHeartbeatsNamesAsync(container));
            Assert.Equal("alive", (await AzureHelper.ListHeartbeatsAsync(container))["web1"]);

            var blob = container.GetBlockBlobReference("meta.txt");
            await blob.UploadTextAsync("m");
            blob.Metadata["owner"] = "alice";
            await blob.SetMetadataAsync();
            var storage = await ServiceCollection.Instance.GetService<MongoDb.AzureDbService>().GetStorageByName("east1");
            // The metadata is read through a link for the "east1" storage rather than the
            // session's container URI.
            var link = await ServiceCollection.Instance.GetService<PrivateAzureTools.AzureStorageHelper>().GetSessionBlobSasUriAsync(storage, session.GetId(), "meta.txt");
            Assert.Equal("alice", (await AzureHelper.GetBlobMetaDataAsync(link.ToString()))["owner"]);
        }
    }
}
