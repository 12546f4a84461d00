/*
 * Implements blob delete, reference and folder listing against Azure storage. Each method takes a
 * storage id of the form "sessionPart@storageName". It splits the id, looks up the StorageInfo for
 * the storage name through AzureDbService, and throws if none is found. It then works on the
 * container or path prefixed "session-" plus the session part, using the AzureStorageHelper
 * resolved from ServiceCollection.
 */
using System;
using Melmedex.Application.Azure;
using Melmedex.Storage.Core;
using PrivateAzureTools;
using MongoDb;
using Melmedex.Tools.Common;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure
{
    public class AzureBlobStorageApi : StorageApi
    {
        public AzureBlobStorageApi(AzureBlobStorageApiSettings settings) : base(settings)
        {

        }

        public override void DeleteFile(string storageId, string file)
        {
            AzureStorageHelper storageHelper =
                ServiceCollection.Instance.GetService<AzureStorageHelper>();

            // The part before '@' becomes tab[0] and the part after becomes tab[1]. For
            // "abc@main", the storage is "main" and the blob path is "session-abc/file". An id
            // with no '@' makes tab[1] throw IndexOutOfRangeException.
            string[] tab = storageId.Split('@');

            // The method is synchronous, so .Result blocks until the storage lookup finishes.
            StorageInfo infoStorage = ServiceCollection.Instance.GetService<AzureDbService>().GetStorageByName(tab[1]).Result;

            if (infoStorage == null)
            {
                throw new Exception("Can't find storage.");
            }

            // Wait() blocks until the delete completes, and any failure surfaces wrapped in an
            // AggregateException.
            storageHelper.DeleteBlobAsync(infoStorage, "session-" + tab[0] + "/" + file).Wait();
        }

        public override async Task<string> GetReferenceAsync(string storageId, string file)
        {
            AzureStorageHelper storageHelper =
                ServiceCollection.Instance.GetService<AzureStorageHelper>();

            string[] tab = storageId.Split('@');

            StorageInfo infoStorage = await ServiceCollection.Instance.GetService<AzureDbService>().GetStorageByName(tab[1]);

            if (infoStorage == null)
            {
                throw new Exception("Can't find storage.");
            }
            
            // The helper receives the bare session part and builds its own path from it. The SAS
            // Uri it returns is handed back as a string.
            return (await storageHelper.GetSessionBlobSasUriAsync(infoStorage, tab[0], file)).ToString();
        }

        public override async Task<FolderContent> ListFolderAsync(string storageId, string folder)
        {
            AzureStorageHelper storageHelper =
                ServiceCollection.Instance.GetService<AzureStorageHelper>();

            string[] tab = storageId.Split('@');

            StorageInfo infoStorage = await ServiceCollection.Instance.GetService<AzureDbService>().GetStorageByName(tab[1]);

            if (infoStorage == null)
            {
                throw new Exception("Can't find storage.");
            }

  

            // Lists the folder inside the "session-<part>" container and writes each progress
            // message from the helper to the console.
            return await AzureHelper.ListFolderContentAsync(
                await storageHelper.GetContainerAsync(infoStorage, "session-" + tab[0]), 
                folder,
                 null,
                 null,
                false,
                 (string msg) => {
                     Console.Out.WriteLine(msg); 
                 });
        }

    }
}
