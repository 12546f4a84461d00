/*
 * Azure session model that adds a region, a storage account name, SAS container URIs with their
 * expiry, a public key version and a dated storage-size record to the base Session.
 */
using System;

namespace Melmedex.Application.Azure
{
	public class AzureSessionStorageSizeInfo
	{
		public DateTime Date { get; set; }
		public Int64 Size { get; set; }

	}

	public class AzureSession : Application.Core.Session
	{
		public string Region { get; set; }

		public string StorageName { get; set; }


		public string ContainerUri { get; set; }
		public string UserContainerUri { get; set; }
		public DateTime? ContainerUriExpireTime { get; set; }

		public string PublicKeyVersion { get; set; }

		public AzureSessionStorageSizeInfo StorageSize { get; set; }
	}
}
