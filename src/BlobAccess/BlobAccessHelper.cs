using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Application.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using PrivateAzureTools;
using System.Text.RegularExpressions;
using MongoDb;

namespace Melmedex.Application.Azure.BlobAccess
{
    public static class BlobAccessHelper
    {
        /// <summary>
        /// Update the azure session if the storage reference has a specified session defined
        /// </summary>
        /// <param name="storageReference"></param>
        /// <param name="refSession"></param>
        /// <returns></returns>
        public static AzureSession UpdateSessionIfNeeded(StorageReference storageReference, AzureSession refSession)
        {
            AzureSession ret = refSession;
            if (storageReference != null)
            {
                if (storageReference as SessionStorageReference is SessionStorageReference sRef)
                {
                    ret = sRef.Session;
                }
                else if (storageReference as GenericStorageReference is GenericStorageReference refGen && refGen.Session != null)
                {
                    ret = refGen.Session;
                }
            }

            return ret;
        }


        /// <summary>
        /// Get the container depending on the container reference
        /// </summary>
        /// <param name="session"></param>
        /// <param name="blobFile"></param>
        /// <param name="blobFolder"></param>
        /// <param name="storageReference"></param>
        /// <param name="updateUserContainerUri"></param>
        /// <returns></returns>
        public static async Task<CloudBlobContainer> GetContainerAsync(AzureSession session, string blobFile, string blobFolder, StorageReference storageReference, bool updateUserContainerUri = false)
        {
            CloudBlobContainer container;

            // Detect blob name containing the following pattern
            // When blob to delete is from another user, the blob name will be 
            // userazureblob://region/containerName/{blobName}
            // When we are talking about another user container, we look into the user-{region}-{userId}
            // Still, previously the user container uri was existing on the session in UserContainerUri property
            // Keep for compat

            // Detect storage reference 
            if (storageReference is CurrentUserStorageReference || 
                (storageReference is GenericStorageReference genericStorageReference && !string.IsNullOrEmpty(genericStorageReference.Region)))

            {
                // Should search the container uri of the current user
                string region = null;
                if (storageReference is CurrentUserStorageReference)
                {
                    region = (storageReference as CurrentUserStorageReference).Region;
                }
                else if (storageReference is GenericStorageReference)
                {
                    region = (storageReference as GenericStorageReference).Region;
                }

                string containerName = "user-" + region + "-"+ session._ownerId;
                var perm = ServiceCollection.Instance.GetService<PermissionsService>()
                    .SearchByResource(containerName).FirstOrDefault();

                // We didn't find the container of the current user
                // More than probably no blob was uploaded
                if (perm == null)
                {
                    return null;
                }

                var resTypeName = perm.ResourceType;
                MongoDb.StorageInfo storageInfo = await ServiceCollection.Instance.GetService<AzureDbService>().GetStorageByName(resTypeName);

                AzureStorageHelper storageHelper = ServiceCollection.Instance.GetService<AzureStorageHelper>();
                container = await storageHelper.GetContainerAsync(storageInfo, containerName);
                
                // This is use by full micro now, we need to create the uri if needed

                if (updateUserContainerUri)
                {
                    var sessionManager = ServiceCollection.Instance.GetService<SessionManager>();
                    sessionManager.SessionStore.UpdateProperty(session._id, nameof(session.UserContainerUri), 
                        storageHelper.GetContainerSasUri(container, DateTimeOffset.UtcNow.AddDays(2)));
                }
            }
            else
            {
                // Default behavior. We just need to take the container before
                string currentContainerUri = session.ContainerUri;
                if ((!string.IsNullOrEmpty(blobFile) && blobFile.StartsWith("userazureblob://")) ||
                    (!string.IsNullOrEmpty(blobFolder) && blobFolder.StartsWith("userazureblob://")))
                {
                    currentContainerUri = session.UserContainerUri;
                }
                container = new CloudBlobContainer(new Uri(currentContainerUri));
            }

            return container;
        }

        /// <summary>
        /// Trim the blob name if needed
        /// </summary>
        /// <param name="blobName"></param>
        /// <returns></returns>
        public static string TrimUserBlobNameIfNeeded(string blobName)
        {
            if (blobName.StartsWith("userazureblob://"))
                return blobName.Substring(16);
            return blobName;
        }

        /// <summary>
        /// Clear all access to a blob (file and folder)
        /// </summary>
        /// <param name="encryptionResourceInfo"></param>
        /// <param name="sessionRef"></param>
        /// <param name="logFct"></param>
        /// <returns></returns>
        public static async Task ClearAllAccessAsync(EncryptionResourceInfo encryptionResourceInfo,
            AzureSession sessionRef, Action<string> logFct = null)
        {
            await ClearAllAccessAsync(string.IsNullOrEmpty(encryptionResourceInfo.StorageReferenceString) ? null :
                    JsonConvert.DeserializeObject<StorageReference>(encryptionResourceInfo.StorageReferenceString,
                            new Newtonsoft.Json.JsonSerializerSettings() { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All }),
                encryptionResourceInfo.File,
                encryptionResourceInfo.Folder,
                encryptionResourceInfo.ServiceKeys,
                sessionRef,
                logFct);
        }

        /// <summary>
        /// Clear all access to a blob (file and folder)
        /// </summary>
        /// <param name="storageReference"></param>
        /// <param name="blobFile"></param>
        /// <param name="blobFolder"></param>
        /// <param name="serviceKeys"></param>
        /// <param name="sessionRef"></param>
        /// <param name="logFct"></param>
        /// <returns></returns>
        public static async Task ClearAllAccessAsync(StorageReference storageReference, string blobFile, string blobFolder, List<string> serviceKeys,
            AzureSession sessionRef, Action<string> logFct = null)
        {
            if (serviceKeys == null || serviceKeys.Count == 0)
            {
                // Nothing to do
                return;
            }

            CloudBlobContainer container = await GetContainerAsync(UpdateSessionIfNeeded(storageReference,sessionRef), blobFile, blobFolder, storageReference);

            if (container == null)
            {
                var logInfo = "Unable to clear access to this blob";
                logFct?.Invoke(logInfo);

                return;
            }

            if (storageReference as GenericStorageReference is GenericStorageReference gsRef)
            {
                blobFolder = gsRef.CurrentFolder;
            }

            if (!string.IsNullOrWhiteSpace(blobFile))
            {
                blobFile = TrimUserBlobNameIfNeeded(blobFile);
                var blockBlob = container.GetBlockBlobReference(blobFile);
                await blockBlob.FetchAttributesAsync();

                await ClearAccessAsync(blockBlob, serviceKeys);
            }

            if (!string.IsNullOrWhiteSpace(blobFolder))
            {
                blobFolder = TrimUserBlobNameIfNeeded(blobFolder);
                var folderIterator = new BlobFolderIterator(container, blobFolder, null, new Regex[0],
                    new Regex[0]) 
                {
                    DoWork = async (bBlob, ct) =>
                    {
                        await ClearAccessAsync(bBlob, serviceKeys);
                    }
                };

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                await folderIterator.Run(cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Clear all access to an azure blob
        /// </summary>
        /// <param name="blockBlob"></param>
        /// <param name="serviceKeys"></param>
        /// <returns></returns>
        private static async Task ClearAccessAsync(CloudBlob blockBlob, List<string> serviceKeys)
        {
            foreach (var sk in serviceKeys)
            {
                if (blockBlob.Metadata.ContainsKey("accek_" + sk))
                {
                    blockBlob.Metadata.Remove("accek_" + sk);
                }
            }

            await blockBlob.SetMetadataAsync();
        }
    }
}
