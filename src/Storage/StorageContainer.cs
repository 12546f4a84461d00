using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure.Storage
{
    public class StorageContainerSizeInformation : ISizeInformation 
    {
        public string Name { get; set; }  
        public long Size { get; set; }

        public List<StorageBlobSizeInformation> BlobsSizes { get; set; }
    }

    /// <summary>
    /// Represents a container in Microsoft Azure Storage. 
    /// </summary>
    public class StorageContainer : ISizeProvider<StorageContainerSizeInformation>
    {
        private CloudBlobContainer _container;

        /// <summary>
        /// Gets the name of the container.
        /// </summary>
        /// <returns>A <see cref="System.String"/> object that represents the name of the container.</returns>
        public string Name
        {
            get
            {
                return _container.Name;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageContainer"/> class. 
        /// </summary>
        /// <param name="blobContainer">A <see cref="CloudBlobContainer"/> object representing a reference to a container.</param>
        /// <returns>A new instance of <see cref="StorageContainer"/>.</returns>
        public StorageContainer(CloudBlobContainer blobContainer)
        {
            _container = blobContainer;
        }

        /// <summary>
        /// Computes the size of the container in bytes. 
        /// </summary>
        public async Task<StorageContainerSizeInformation> ComputeSizeAsync(ISizeLogger sizeLogger, CancellationToken cancellationToken)
        {
            var result = new StorageContainerSizeInformation() { Name = Name, Size = 0, BlobsSizes = new List<StorageBlobSizeInformation>()};
            long page = 0;
            BlobContinuationToken continuationToken = null;
            do
            {
                BlobResultSegment blobsSegment = await _container.ListBlobsSegmentedAsync("", true, BlobListingDetails.All, 5000, continuationToken, null, null);
                var blobs = blobsSegment.Results.Cast<CloudBlob>().ToList();

                var blobsCount = blobs.Count();

                sizeLogger.LogInformation($"Got container blob page #{page} with {blobsCount} blobs.");

                foreach (var blob in blobs)
                {
                    var x = new StorageBlob(blob);
                    var blobSize = await x.ComputeSizeAsync(sizeLogger, cancellationToken);

                    result.BlobsSizes.Add(blobSize);
                    result.Size += blobSize.Size;
                }

                ++page;
                continuationToken = blobsSegment.ContinuationToken;
            } while (continuationToken != null);

            sizeLogger.LogInformation($"Container {_container.Name} size computed: {result.Size} bytes, {result.BlobsSizes.Count()} blobs.");

            return result;
        }

        public async Task DeleteAsync()
        {
            if (_container.Properties.LeaseState == LeaseState.Leased)
            {
                await _container.BreakLeaseAsync(null);
            }

            await _container.DeleteAsync();
        }

    }
}
