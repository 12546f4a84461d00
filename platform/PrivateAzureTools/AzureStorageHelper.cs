using System;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using MongoDb;

namespace PrivateAzureTools
{
    public class AzureStorageHelperSettings : ServiceSettings
    {
        public AzureStorageHelperSettings()
        {
            Type = typeof(AzureStorageHelper).GetTypeAndAssemblyName();
            ServiceType = Type;
        }
    }

    /// <summary>
    /// Containers and shared access links on the storage account a StorageInfo's connection string
    /// names. A session's container is "session-" + its id.
    /// </summary>
    public class AzureStorageHelper : Service
    {
        public AzureStorageHelper(AzureStorageHelperSettings settings) : base(settings)
        {
        }

        private static CloudBlobClient GetClient(StorageInfo storage)
        {
            return CloudStorageAccount.Parse(storage.ConnectionString).CreateCloudBlobClient();
        }

        /// <summary>
        /// The container, created when missing.
        /// </summary>
        public async Task<CloudBlobContainer> GetContainerAsync(StorageInfo storage, string containerName)
        {
            var container = GetClient(storage).GetContainerReference(containerName);
            await container.CreateIfNotExistsAsync();
            return container;
        }

        /// <summary>
        /// A link that lists, reads, writes and deletes the container's blobs until the expiry.
        /// </summary>
        public string GetContainerSasUri(CloudBlobContainer container, DateTimeOffset expireTime)
        {
            var policy = new SharedAccessBlobPolicy()
            {
                Permissions = SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write
                    | SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Delete,
                SharedAccessExpiryTime = expireTime
            };
            return container.Uri + container.GetSharedAccessSignature(policy);
        }

        public async Task<Uri> GetContainerSasUriAsync(StorageInfo storage, string containerName, DateTimeOffset expireTime)
        {
            return new Uri(GetContainerSasUri(await GetContainerAsync(storage, containerName), expireTime));
        }

        public Task<Uri> GetSessionSasUriAsync(StorageInfo storage, string sessionId, DateTimeOffset expireTime)
        {
            return GetContainerSasUriAsync(storage, "session-" + sessionId, expireTime);
        }

        /// <summary>
        /// A link that reads one blob of the session's container for a day.
        /// </summary>
        public Task<Uri> GetSessionBlobSasUriAsync(StorageInfo storage, string sessionId, string file)
        {
            var blob = GetClient(storage).GetContainerReference("session-" + sessionId).GetBlockBlobReference(file);
            var policy = new SharedAccessBlobPolicy()
            {
                Permissions = SharedAccessBlobPermissions.Read,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddDays(1)
            };
            return Task.FromResult(new Uri(blob.Uri + blob.GetSharedAccessSignature(policy)));
        }

        /// <summary>
        /// Deletes "container/blob/name", if it is there.
        /// </summary>
        public Task DeleteBlobAsync(StorageInfo storage, string blobPath)
        {
            var slash = blobPath.IndexOf('/');
            return GetClient(storage).GetContainerReference(blobPath.Substring(0, slash)).GetBlockBlobReference(blobPath.Substring(slash + 1)).DeleteIfExistsAsync();
        }

        /// <summary>
        /// False when there was no such container.
        /// </summary>
        public Task<bool> DeleteContainer(StorageInfo storage, string containerName)
        {
            return GetClient(storage).GetContainerReference(containerName).DeleteIfExistsAsync();
        }
    }
}
