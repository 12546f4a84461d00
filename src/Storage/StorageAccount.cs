/*
 * Computes the total blob size of an Azure storage account by paging through its containers,
 * having StorageContainer size each one, and summing the results. StorageAccountSizeInformation
 * holds the total and one entry per container, in listing order. Progress goes to the supplied
 * ISizeLogger.
 */
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure.Storage
{
    public class StorageAccountSizeInformation : ISizeInformation
    {
        public long Size { get; set; }
        public List<StorageContainerSizeInformation> ContainersSizes { get; set; }
    }

    /// <summary>
    /// Represents an Azure storage account, enabling management operations at the
    /// scope of the storage account.
    /// </summary>
    public class StorageAccount : ISizeProvider<StorageAccountSizeInformation>
    {
        private CloudBlobClient _cloudBlobClient;

        public StorageAccount(CloudBlobClient cloudBlobClient)
        {
            _cloudBlobClient = cloudBlobClient;
        }

        /// <summary>
        /// Computes the size of the storage account in bytes.
        /// </summary>
        public async Task<StorageAccountSizeInformation> ComputeSizeAsync(ISizeLogger sizeLogger, CancellationToken cancellationToken)
        {
            sizeLogger.LogInformation($"Computing size of storage {_cloudBlobClient.StorageUri.PrimaryUri}...");

            // Starts at zero with an empty list, so an account with no containers reports 0 bytes
            // and 0 containers.
            var result = new StorageAccountSizeInformation() { Size = 0, ContainersSizes = new List<StorageContainerSizeInformation>() };
            int page = 0;

            BlobContinuationToken continuationToken = null;

            // A do-while loop, since the first request uses a null continuation token; the loop
            // ends when the service returns none.
            do
            {
                sizeLogger.LogInformation($"Getting page: {page}...");

                var containersSegment = await _cloudBlobClient.ListContainersSegmentedAsync(continuationToken);

                var containers = containersSegment.Results.ToList();

                sizeLogger.LogInformation($"Got page: {page} with {containers.Count} containers.");

                int cc = 0;
                foreach (var containerBlob in containers)
                {
                    ++cc;
                    var container = new StorageContainer(containerBlob);

                    sizeLogger.LogInformation($"Computing size of container #{cc}: {containerBlob.Name}...");

                    // Containers are sized one at a time, each awaited before the next; the
                    // cancellation token is passed on and not checked in this method.
                    var containerSize = await container.ComputeSizeAsync(sizeLogger, cancellationToken);

                    // For example, containers of 100 and 250 bytes give a Size of 350 and two list
                    // entries.
                    result.Size += containerSize.Size;
                    result.ContainersSizes.Add(containerSize);
                }

                ++page;
                continuationToken = containersSegment.ContinuationToken;

            } while (continuationToken != null);


            sizeLogger.LogInformation($"Storage {_cloudBlobClient.StorageUri.PrimaryUri} size computed: {result.Size} bytes, {result.ContainersSizes.Count()} containers.");

            return result;
        }
    }
}
