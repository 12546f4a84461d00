/*
 * Runs three platform tests in the "Platform" collection: the storage helper's session links and
 * deletes, the database service's lookups, and the Batch helper's prefix deletes. The storage and
 * database tests share the service singletons of ServiceCollection.Instance, while the Batch test
 * builds its own helper against a new in-memory Batch account.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Microsoft.Azure.Batch;
using Microsoft.Azure.Batch.Auth;
using Microsoft.Azure.Storage.Blob;
using MongoDb;
using PrivateAzureTools;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    [Collection("Platform")]
    public class AzureToolsTests
    {
        private AzureDbService _db = ServiceCollection.Instance.GetService<AzureDbService>();

        /// <summary>
        /// The fixture parameter is unused, but taking it makes xUnit build the shared collection
        /// fixture before these tests run.
        /// </summary>
        public AzureToolsTests(PlatformFixture platform)
        {
        }

        [Fact]
        public async Task StorageHelper_SessionLinkWritesAndLists_BlobLinkReads()
        {
            var storage = await _db.GetStorageByName("east1");
            var helper = ServiceCollection.Instance.GetService<AzureStorageHelper>();
            // A fresh id gives a fresh container "session-<id>", so the single listed blob can
            // only be the one uploaded here.
            var sessionId = Guid.NewGuid().ToString("N");

            // The container is built from the link alone, so the upload and the listing succeed
            // only through the Write and List rights the link grants.
            var container = new CloudBlobContainer(await helper.GetSessionSasUriAsync(storage, sessionId, DateTimeOffset.UtcNow.AddHours(1)));
            await container.GetBlockBlobReference("dir/a.txt").UploadTextAsync("hello");
            var listed = await container.ListBlobsSegmentedAsync("dir/", true, BlobListingDetails.None, null, null, null, null);
            Assert.Equal("dir/a.txt", ((CloudBlob)listed.Results.Single()).Name);

            // The blob link carries only Read rights, so this checks that reading through it
            // returns the uploaded text.
            var blob = new CloudBlockBlob(await helper.GetSessionBlobSasUriAsync(storage, sessionId, "dir/a.txt"));
            Assert.Equal("hello", await blob.DownloadTextAsync());

            await helper.DeleteBlobAsync(storage, "session-" + sessionId + "/dir/a.txt");
            Assert.False(await container.GetBlockBlobReference("dir/a.txt").ExistsAsync());
            // True because GetSessionSasUriAsync created the container and only its blob has been
            // deleted, so the container still exists.
            Assert.True(await helper.DeleteContainer(storage, "session-" + sessionId));
        }

        [Fact]
        public async Task AzureDb_AnswersFromItsRecords_AndNullForUnknownNames()
        {
            Assert.Equal("east1", (await _db.GetAllStoragesForRegion("eastus")).Single().Name);
            Assert.Null(await _db.GetStorageByName("nope"));
            Assert.Null(await _db.GetQueueByName("nope", true));
            Assert.Null(await _db.GetImageByNameAsync("nope"));
            Assert.Equal("img1", (await _db.GetQueueByName("Q1", true)).ImageName);
            Assert.Null(await _db.GetQueueByName("Q1", false));
            Assert.Equal("eastus", _db.GetBatchAccountFromRegion("eastus").Region);

            Assert.Equal(EncryptionLevel.MandatoryClientsideEncryption, _db.GetUserRegionConfig("secure", "bob", null).EncryptionLevel);
            var stingy = await _db.GetUserRegionConfigAsync("eastus", "carol", "stingy");
            Assert.True(await _db.ShouldStopIfNoInternalCreditsAsync(await _db.GetUserConfigAsync("stingy"), stingy));
            Assert.False(await _db.ShouldStopIfNoInternalCreditsAsync(null, await _db.GetRegionConfig("eastus", "alice", "acme")));
            Assert.Equal("acme", _db.GetResourceUserId("alice", "acme"));
        }

        [Fact]
        public async Task BatchHelper_DeletesOnlyJobsAndPoolsStartingWithName()
        {
            // A random URL gives an empty account, because BatchClient.Open keeps one in-memory
            // account per URL and earlier runs can't leave ids here.
            var account = new BatchAccountInfo() { Url = "https://batch-" + Guid.NewGuid().ToString("N"), Name = "a", Key = "k" };
            var client = BatchClient.Open(new BatchSharedKeyCredentials(account.Url, account.Name, account.Key));
            foreach (var id in new[] { "run1-job", "run1-job2", "other-run1" })
            {
                await PlatformFixture.AddBatchItemAsync(client.JobOperations.CreateJob(), id);
                await PlatformFixture.AddBatchItemAsync(client.PoolOperations.CreatePool(), id);
            }

            var helper = new BatchHelper(account);
            // "run1" matches the jobs "run1-job" and "run1-job2" but not "other-run1", which only
            // contains it; the pool prefix "run1-job2" matches just that one pool.
            await helper.DeleteJobByNameStartAsync("run1");
            await helper.DeletePoolByNameStartAsync("run1-job2");

            Assert.Equal(new[] { "other-run1" }, client.JobOperations.ListJobs().Select(j => j.Id));
            // The pools are sorted before comparing, because listing reads the account's
            // concurrent dictionary in no fixed order.
            Assert.Equal(new[] { "other-run1", "run1-job" }, client.PoolOperations.ListPools().Select(p => p.Id).OrderBy(i => i));
        }
    }
}
