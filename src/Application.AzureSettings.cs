/*
 * Settings for the blob storage API; the constructor records the AzureBlobStorageApi type and
 * assembly name in Type.
 */
using Melmedex.Storage.Core;
using Melmedex.Tools.Common;
using System;

namespace Melmedex.Application.Azure
{
    public class AzureBlobStorageApiSettings: StorageApiSettings
    {
        public AzureBlobStorageApiSettings()
        {
            this.Type = typeof(AzureBlobStorageApi).GetTypeAndAssemblyName();
        }
    }
}
