/*
 * Tests the Azure session manager end to end through the fixture's shared services. Sessions are
 * created through ApplicationsService, with credit checks, key versions and SAS links on Azurite.
 * The tests also cover link renewal and deletion, per-session blob data stores, and cleanup of
 * Batch items, encryption metadata and analytics records. The rest cover key calls, a client
 * manager that reads sessions from the API server, the blob storage API, and container lookup with
 * user and company permissions. Permission entries and stored sessions persist across tests
 * because all share ServiceCollection.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Melmedex.Application.Analytics;
using Melmedex.Application.Azure.BlobAccess;
using Melmedex.Application.Azure.Storage;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.DataModel.Core.SearchFilterNodes;
using Melmedex.Permissions.Core;
using Melmedex.Storage.Core;
using Melmedex.Tools.Common;
using Microsoft.Azure.Batch;
using Microsoft.Azure.Batch.Auth;
using Microsoft.Azure.Storage.Blob;
using MongoDB.Bson;
using Newtonsoft.Json;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    [Collection("Platform")]
    public class SessionTests
    {
        private PlatformFixture _platform;
        /// <summary>
        /// The initializer runs when xUnit creates the test class, after the fixture has already
        /// registered PermissionsService.
        /// </summary>
        private PermissionsService _permissions = ServiceCollection.Instance.GetService<PermissionsService>();

        public SessionTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        /// <summary>
        /// Works like the fixture's NewSession but takes any application. It returns the task
        /// uncast so tests can await a thrown exception.
        /// </summary>
        private static Task<Session> StartAsync(string appId, string userId, string region)
        {
            var apps = ServiceCollection.Instance.GetService<ApplicationsService>();
            return apps.InitSessionAsync("run", apps.GetApplication(appId), userId, "tests", new Dictionary<string, object>() { ["region"] = region });
        }

        [Fact]
        public void RegisteredManager_GivesStorageIdOfSessionItCreated()
        {
            var manager = ServiceCollection.Instance.GetService<SessionManager>();
            var session = _platform.NewSession();

            // The storage id is "<session id>@<storage name>". For example "abc" in region
            // "eastus" gives "abc@east1", the storage the fixture gives that region.
            Assert.Equal(session.GetId() + "@east1", manager.GetStorageId(session));
        }

        [Fact]
        public async Task CreateSession_ChecksCredit_AndSetsKeyStorageLinksAndCustomer()
        {
            int Count() => _platform.Sessions.SessionStore.GetAllObjects(typeof(AzureSession)).Count();
            var before = Count();
            // This user maps to customer "stingy", which has 0 AEU credits in a region that stops
            // without credits. "paid" checks credits, so creation is refused and no session is
            // stored.
            await Assert.ThrowsAsync<NotEnoughCreditException>(() => StartAsync("paid", "carol", "eastus"));
            Assert.Equal(before, Count());
            Assert.NotNull(await StartAsync("paid", "alice", "eastus"));

            // Upload access to this container in "userfiles" is what lets the new session get a
            // user container link.
            _permissions.AddEntry("user-secure-frank", "userfiles", "frank", AccessType.UPLOAD, "frank", null);
            var session = (AzureSession)await StartAsync("app1", "frank", "secure");
            // Region "secure" maps to storage "secure1".
            Assert.Equal(("secure1", "secure"), (session.StorageName, session.Region));
            // The secure region requires client-side encryption, and the session records the
            // user's current public key version. An "eastus" session has none, as checked below.
            Assert.Equal(await _platform.Sessions.GetPublicCurrentKeyVersionAsync("frank"), session.PublicKeyVersion);
            Assert.Contains("127.0.0.1:10000/devstoreaccount1/session-" + session.GetId() + "?", session.ContainerUri);
            Assert.Contains("localhost:10000/devstoreaccount1/user-secure-frank?", session.UserContainerUri);
            Assert.True(session.ContainerUriExpireTime > DateTime.UtcNow.AddDays(6));
            Assert.Null(_platform.NewSession().PublicKeyVersion);
            // The customer comes from the fixture's UserManagerSettings mapping.
            Assert.Equal("acme", SessionSummary.Get(_platform.NewSession("alice").GetId()).CustomerId);
        }

        [Fact]
        public async Task GetSessionById_RenewsLinksNearExpiry_AndRunInputsGetFreshSessions()
        {
            var session = _platform.NewSession();
            session.ContainerUri = session.UserContainerUri = "stale";
            // The test sets an expiry 20 hours away, which counts as near enough that the next
            // lookup renews both links.
            session.ContainerUriExpireTime = DateTime.UtcNow.AddHours(20);

            // The lookup returns the same instance and rewrites its links and expiry.
            Assert.Same(session, _platform.Sessions.GetSessionById<AzureSession>(session.GetId()));
            Assert.Contains("/session-" + session.GetId() + "?", session.ContainerUri);
            Assert.Contains("/user-eastus-alice?", session.UserContainerUri);
            Assert.True(session.ContainerUriExpireTime > DateTime.UtcNow.AddDays(6));
            Assert.Null(_platform.Sessions.GetSessionById("unknown"));

            // A copy holding only the id is put in both references. Running the session swaps each
            // for the stored session instance.
            var stale = new AzureSession() { _id = session.GetId() };
            var inputs = new Dictionary<string, object>() { ["in"] = new SessionStorageReference() { Session = stale }, ["gen"] = new GenericStorageReference() { Session = stale } };
            var apps = ServiceCollection.Instance.GetService<ApplicationsService>();
            await apps.RunSessionAsync(session, apps.GetApplication("app1"), inputs);
            Assert.Same(session, ((SessionStorageReference)session.Inputs["in"]).Session);
            Assert.Same(session, ((GenericStorageReference)session.Inputs["gen"]).Session);
        }

        [Fact]
        public async Task DeleteSession_RemovesContainerAndRecord()
        {
            var session = _platform.NewSession();
            // The container is opened from its SAS link alone, so the upload also shows the link
            // allows writing.
            var container = new CloudBlobContainer(new Uri(session.ContainerUri));
            await container.GetBlockBlobReference("f.txt").UploadTextAsync("x");

            await _platform.Sessions.DeleteSessionAsync(session);
            Assert.Null(_platform.Sessions.GetSessionById(session.GetId()));
            var account = Microsoft.Azure.Storage.CloudStorageAccount.Parse(PlatformFixture.Azurite);
            Assert.False(await account.CreateCloudBlobClient().GetContainerReference("session-" + session.GetId()).ExistsAsync());
            // A session with no id or container reports false rather than throwing.
            Assert.False(await _platform.Sessions.DeleteSessionFilesAsync(new AzureSession()));
        }

        [Fact]
        public void SessionDataStore_KeepsEachObjectAsItsOwnBlob()
        {
            var session = _platform.NewSession();
            // The stored objects are read back through GetObjectById rather than from the Item
            // instances passed in.
            var store = _platform.Sessions.CreateDataStore(session, "results");
            store.StoreObject("a", new Item() { Id = "a", Name = "x", Version = "1", Tags = { new Tag() { Key = "t1" }, new Tag() { Key = "t2", Level = 2, Phase = Phase.Solve } }, Props = { ["p"] = "1", ["q"] = "2" } });
            store.StoreObject("b", new Item() { Id = "b", Name = "x", Version = "2", Main = { Phase = Phase.Solve } });
            // Updating the missing id "c" creates it, which is why the count without a filter is
            // 3.
            store.UpdateObject("c", new Item() { Id = "c", Name = "y" });

            Assert.Equal("x", store.GetObjectById<Item>("a").Name);
            Assert.Equal("b", store.Search<Item>("Name", "x", "Version", "2").Single().Id);
            var either = new SearchFilter(typeof(Item), new SearchFilterNodeOperator(OperatorType.Or, new SearchFilterNodeValue("Name", "y"), new SearchFilterNodeValue("Version", "1")));
            // The Or filter matches a (Version "1") and c (Name "y"). The ids are sorted because
            // the store's order is not relied on.
            Assert.Equal(new[] { "a", "c" }, store.Search(either, typeof(Item)).Cast<Item>().Select(i => i.Id).OrderBy(i => i));
            Assert.Equal(2, store.Count(either));
            Assert.Equal(3, store.Count(null));
            // Only b has Main.Phase Solve. Item a's tag t2 is Solve, but it is in Tags, not Main.
            var solving = new SearchFilter(typeof(Item), new SearchFilterNodeValue("Main.Phase", Phase.Solve));
            Assert.Equal((1, 1L), (store.Search(solving, typeof(Item)).Count(), store.Count(solving)));
            // Only a has a tag with Level 2.
            var tagged = new SearchFilter(typeof(Item), new SearchFilterNodeArrayMatch("Tags", new SearchFilterNodeValue("Level", 2)));
            Assert.Equal("a", store.Search(tagged, typeof(Item)).Cast<Item>().Single().Id);

            store.UpdateProperty("a", "Main.Key", "main");
            store.PushToPropertyList("a", "Labels", "l1");
            store.PushToPropertyList("a", "Labels", "l2");
            store.PullFromPropertyList("a", "Labels", "l1");
            store.PullFromPropertyListWithFilter<Tag>("a", "Tags", new SearchFilter(typeof(Tag), new SearchFilterNodeValue("Phase", Phase.Solve)));
            store.PullFromDictionary("a", "Props", "p");
            var a = store.GetObjectById<Item>("a");
            // Labels l1,l2 lose l1 and Tags t1,t2 lose the Solve tag t2. Props p,q lose p, leaving
            // l2, t1 and q.
            Assert.Equal(("main", "l2", "t1", "q"), (a.Main.Key, a.Labels.Single(), a.Tags.Single().Key, a.Props.Keys.Single()));

            store.DeleteObject("c");
            // c is deleted by id and b by Version "2", leaving a.
            store.DeleteObjects(new SearchFilter(typeof(Item), new SearchFilterNodeValue("Version", "2")));
            Assert.Equal("a", store.GetAllObjects(typeof(Item)).Cast<Item>().Single().Id);
            store.Clear();
            Assert.Empty(store.GetAllObjects(typeof(Item)));
        }

        [Fact]
        public async Task CleanResources_DeletesBatchItems_ClearsAccess_AndStoresStatistics()
        {
            var session = _platform.NewSession();
            // The client uses the account URL, name and key configured in the fixture's
            // BatchAccounts.
            var client = BatchClient.Open(new BatchSharedKeyCredentials("https://batch-east.test", "batch", "key"));
            // A job and pool are also created for "other" to show that cleanup removes only this
            // session's items.
            foreach (var id in new[] { session.GetId(), "other" })
            {
                await PlatformFixture.AddBatchItemAsync(client.JobOperations.CreateJob(), "job-" + id);
                await PlatformFixture.AddBatchItemAsync(client.PoolOperations.CreatePool(), "pool-" + id);
            }
            var clusterPool = client.PoolOperations.CreatePool();
            await PlatformFixture.AddBatchItemAsync(clusterPool, "cpool-" + session.GetId());
            var container = new CloudBlobContainer(new Uri(session.ContainerUri));
            // Each blob gets two encryption-key metadata entries. The resource below names service
            // key acc_k1 for folder "enc" and file "file.txt", so only acc_k2 should survive. That
            // includes the nested enc/sub/b.txt.
            foreach (var name in new[] { "enc/a.txt", "enc/sub/b.txt", "file.txt" })
            {
                var blob = container.GetBlockBlobReference(name);
                await blob.UploadTextAsync(name);
                blob.Metadata["accek_acc_k1"] = "[]";
                blob.Metadata["accek_acc_k2"] = "[]";
                await blob.SetMetadataAsync();
            }
            var vm = new VMResourceInfo() { Queue = "q1", JobName = "job-" + session.GetId(), PoolName = "pool-" + session.GetId() };
            var encryption = new EncryptionResourceInfo() { File = "file.txt", Folder = "enc", ServiceKeys = new List<string>() { "acc_k1" }, CertificateToDelete = "cert1" };
            _platform.Sessions.SessionSummaryStore.PushToPropertyList(session.GetId(), "Resources", vm);
            _platform.Sessions.SessionSummaryStore.PushToPropertyList(session.GetId(), "Resources", encryption);
            // This entry is on queue "cluster", which is marked IsCluster. The test expects its
            // pool to survive cleanup.
            _platform.Sessions.SessionSummaryStore.PushToPropertyList(session.GetId(), "Resources", new VMResourceInfo() { Queue = "cluster", JobName = "cjob", PoolName = clusterPool.Id });

            await _platform.Sessions.CleanResourcesAsync(session);

            // The session's job and pool are gone while "other" remains.
            Assert.Equal("job-other", client.JobOperations.ListJobs().Single(j => j.Id.StartsWith("job-")).Id);
            Assert.Equal("pool-other", client.PoolOperations.ListPools().Single(p => p.Id.StartsWith("pool-")).Id);
            Assert.Contains(client.PoolOperations.ListPools(), p => p.Id == clusterPool.Id);
            foreach (var name in new[] { "enc/a.txt", "enc/sub/b.txt", "file.txt" })
            {
                var blob = container.GetBlockBlobReference(name);
                await blob.FetchAttributesAsync();
                Assert.Equal(new[] { "accek_acc_k2" }, blob.Metadata.Keys);
            }
            var resources = SessionSummary.Get(session.GetId()).Resources;
            // The first resource is still the pushed instance.
            Assert.Same(vm, resources[0]);
            var certificate = resources.OfType<EncryptionResourceInfo>().Single();
            // After cleanup the encryption entry keeps its certificate name, while File is
            // cleared.
            Assert.Equal(("cert1", null), (certificate.CertificateToDelete, certificate.File));
            var stats = ServiceCollection.Instance.GetService<DataStoreService>().Create(StatsHelper.StoreName, new MemoryDataStoreSettings());
            // The analytics record takes its queue name from the session's VM resource.
            Assert.Equal("q1", stats.GetObjectById<AnalyticsSessionSummary>(session.GetId()).QueueName);
            var bare = _platform.NewSession();
            await _platform.Sessions.CleanResourcesAsync(bare);
            // A session with no resources still gets an analytics record, carrying the customer
            // mapped to its user.
            Assert.Equal("acme", stats.GetObjectById<AnalyticsSessionSummary>(bare.GetId()).CustomerId);
        }

        [Fact]
        public async Task KeyCalls_KeepTheCurrentVersion_AndDecryptWhatItsPublicKeyEncrypts()
        {
            // A new user per run starts with no key, so the first call fixes a fresh version.
            var user = "keys-" + Guid.NewGuid().ToString("N");
            var version = await _platform.Sessions.GetPublicCurrentKeyVersionAsync(user);
            Assert.Equal(version, await _platform.Sessions.GetPublicCurrentKeyVersionAsync(user));
            var session = new AzureSession() { _ownerId = user, PublicKeyVersion = version };
            // Looking up by (user, version) and by the session's owner and version give the same
            // key.
            Assert.Equal((await _platform.Sessions.GetPublicKeyAsync(user, version)).Modulus, (await _platform.Sessions.GetPublicKeyAsync(session)).Modulus);

            var rsa = RSA.Create(await _platform.Sessions.GetPublicKeyAsync(session));
            // Key {1,2} and IV {3} are encrypted separately with OAEP-SHA1. Decryption must return
            // them in the same tuple order, so their concatenation is {1,2,3}.
            var keyiv = Tuple.Create(rsa.Encrypt(new byte[] { 1, 2 }, RSAEncryptionPadding.OaepSHA1), rsa.Encrypt(new byte[] { 3 }, RSAEncryptionPadding.OaepSHA1));
            var plain = await _platform.Sessions.DecryptSymmetricKeyAsync(user, version, keyiv);
            Assert.Equal(new byte[] { 1, 2, 3 }, plain.Item1.Concat(plain.Item2));
        }

        [Fact]
        public async Task ClientSessionManager_FetchesSessionsFromPlatformApi()
        {
            // A separate collection holds just a data store service and the client-side manager,
            // so sessions come only from the API server.
            var platform = new ServiceCollection();
            await platform.AddServiceAsync(new DataStoreServiceSettings());
            var storeSettings = new AzureSessionDataStoreSettings() { Uri = PlatformFixture.StandIn + "/api", Token = PlatformFixture.ApiToken };
            var manager = (SessionManager)await platform.AddServiceAsync(new AzureClientSessionManagerSettings() { SessionStore = storeSettings });
            var session = new AzureSession() { _id = Guid.NewGuid().ToString("N"), StorageName = "east1" };
            await PlatformFixture.PutToApiAsync("session/" + session.GetId(),
                JsonConvert.SerializeObject(session, typeof(Session), new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto }));

            Assert.Equal("east1", manager.GetSessionById<AzureSession>(session.GetId()).StorageName);
            Assert.Null(manager.GetSessionById("unknown"));
            // With a wrong token, a store built from the changed settings returns null rather than
            // throwing.
            storeSettings.Token = "wrong";
            Assert.Null(new AzureSessionDataStore(storeSettings).GetObjectById(session.GetId(), typeof(AzureSession)));
        }

        [Fact]
        public async Task BlobStorageApi_ListsLinksAndDeletesSessionFiles()
        {
            var api = ServiceCollection.Instance.GetService<StorageApi>();
            var session = _platform.NewSession();
            await new CloudBlobContainer(new Uri(session.ContainerUri)).GetBlockBlobReference("docs/a.txt").UploadTextAsync("doc");
            var storageId = _platform.Sessions.GetStorageId(session);

            // Listing "docs" gives names relative to that folder.
            Assert.Equal("a.txt", (await api.ListFolderAsync(storageId, "docs")).Files.Single().Name);
            // The returned reference is a URL that can be read with no other credentials.
            Assert.Equal("doc", await new CloudBlockBlob(new Uri(await api.GetReferenceAsync(storageId, "docs/a.txt"))).DownloadTextAsync());
            api.DeleteFile(storageId, "docs/a.txt");
            Assert.Empty((await api.ListFolderAsync(storageId, "docs")).Files);
            // Text after "@" names the storage, and an unknown name fails with exactly this
            // message.
            Assert.Equal("Can't find storage.", (await Assert.ThrowsAsync<Exception>(() => api.GetReferenceAsync(session.GetId() + "@nope", "a"))).Message);
        }

        [Fact]
        public async Task BlobAccess_FindsSessionAndUserContainers_AndPermissionsIncludeTheCompany()
        {
            var session = _platform.NewSession("grace");
            // A reference holding the session resolves to the session's own container.
            Assert.EndsWith("/session-" + session.GetId(), (await BlobAccessHelper.GetContainerAsync(session, "a", null, new SessionStorageReference() { Session = session })).Uri.AbsolutePath);
            Assert.EndsWith("/user-eastus-grace", (await BlobAccessHelper.GetContainerAsync(session, "userazureblob://a", null, null)).Uri.AbsolutePath);
            var mine = new CurrentUserStorageReference() { Region = "eastus" };
            // Without an access entry on the personal container, the current-user reference finds
            // no container.
            Assert.Null(await BlobAccessHelper.GetContainerAsync(session, null, "f", mine));

            _permissions.AddEntry(UserContainersUtils.GetUserPersonalContainerName("grace", "eastus").Single(), "userfiles", "grace", AccessType.UPLOAD, "grace", null);
            // After upload access is granted in "userfiles", the call with true returns a
            // "localhost" container and also sets the session's user link.
            var container = await BlobAccessHelper.GetContainerAsync(session, null, "f", mine, true);
            Assert.Equal("localhost", container.Uri.Host);
            Assert.StartsWith("http://localhost:10000/devstoreaccount1/user-eastus-grace?", session.UserContainerUri);

            Assert.True(StorageReference.IsNullOrEmpty(new GenericStorageReference()));
            Assert.False(StorageReference.IsNullOrEmpty(mine));
            _permissions.AddEntry("res1", "Solver", "grace", AccessType.GET, "admin", null);
            _permissions.AddEntry("res2", "Solver", "company_acme", AccessType.GET, "admin", null);
            Assert.True(await _permissions.CanUserOrCompanyUseAsync("res1", "grace"));
            Assert.True(await _permissions.CanUserOrCompanyUseAsync("res2", "alice"));
            // res2 is granted to "company_acme". A user mapped to customer "acme" may use it, but
            // a user with no such mapping may not.
            Assert.False(await _permissions.CanUserOrCompanyUseAsync("res2", "grace"));
        }
    }
}
