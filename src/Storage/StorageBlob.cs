using Microsoft.Azure.Storage.Blob;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure.Storage
{
    public class StorageBlobSizeInformation : ISizeInformation
    {
        public long Size { get; set; }
    }

    /// <summary>
    /// Represents a blob in Microsoft Azure Storage. 
    /// </summary>
    public class StorageBlob : ISizeProvider<StorageBlobSizeInformation>
    {
        private CloudBlob _cloudBlob;

        /// <summary>
        /// Creates new StorageBlob object that represent a blob in Azure Storage.
        /// </summary>
        /// <param name="cloudBlob">
        /// A <see cref="CloudBlob" /> object representing a reference to a blob in storage.
        /// </param>
        public StorageBlob(CloudBlob cloudBlob)
        {
            _cloudBlob = cloudBlob;
        }

        /// <summary>
        /// Computes the size of blob in bytes.
        /// </summary>
        public Task<StorageBlobSizeInformation> ComputeSizeAsync(ISizeLogger sizeLogger, CancellationToken cancellationToken)
        {          
            return Task.FromResult<StorageBlobSizeInformation>(new StorageBlobSizeInformation() { Size = _cloudBlob.Properties.Length });
        }
    }
}
