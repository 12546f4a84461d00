/*
 * Manages Azure-backed sessions. Creation checks internal credit, picks a random storage account
 * in the region, prepares a per-user Key Vault RSA key when encryption is mandatory, and issues
 * seven-day SAS URIs for the session container and the user's container. Each lookup by id renews
 * those URIs once fewer than 24 hours remain and writes them back to the session store. Deletion
 * removes the session container before the base record, and cleanup tears down Batch jobs, pools
 * and encryption access listed in the session summary. InitializeAsync must run first, because it
 * resolves the permissions service used on creation and renewal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Melmedex.Application.AzureKeyVault;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.HPC.Users;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using MongoDb;
using PrivateAzureTools;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Storage.Blob;
using Melmedex.Application.Analytics;

namespace Melmedex.Application.Azure
{
	public class AzureSessionManager : SessionManager
	{
		/// <summary>
		/// Picks the storage account for a new session uniformly among the region's accounts.
		/// </summary>
		private Random _rnd = new Random();

		private PermissionsService _permissionsManager;

		/// <summary>
		/// Supplies KeyVaultUrl to every Key Vault call in this class.
		/// </summary>
		private AzureSessionManagerSettings _azureSettings = null;
		public AzureSessionManager(AzureSessionManagerSettings settings) : base(settings)
		{
			// Registers AzureSession as the session type for the base manager; the AzureSession
			// casts in this class rely on that.
			SessionType = typeof(AzureSession);

			_azureSettings = settings;
		}

		public override async Task InitializeAsync()
		{
			await base.InitializeAsync();

			// Stays null until InitializeAsync has run, and CreateSessionAsync and
			// UpdateSessionContainerUrisIfNecessaryAsync dereference it.
			_permissionsManager = ServiceCollection.Instance.GetService<PermissionsService>();
		}
		public override IEnumerable<Type> GetServicesRequired()
		{
			Type[] requiredServices = {typeof(AzureDbService), typeof(AzureStorageHelper), typeof(UserManager), typeof(PermissionsService)};
			return base.GetServicesRequired().Concat(requiredServices);
		}

		/// <summary>
		/// The key is named by the user id. Any failure to read it counts as a missing key. An
		/// existing key is reused while it is at most one month old, so a key created 20 days ago
		/// is returned, while one created 45 days ago is replaced by a new 2048-bit RSA key.
		/// </summary>
		private async Task<KeyBundle> GetOrRenewKeyAsync(string userId)
		{
			using (var kv = KeyVaultClientBuilder.MakeKeyVaultClient())
			{
				KeyBundle keyBundle = null;

				try
				{
					keyBundle = await kv.GetKeyAsync(_azureSettings.KeyVaultUrl, userId);
				}
				catch
				{

				}
				if ((keyBundle != null) && (keyBundle.Attributes.Created.Value.AddMonths(1).CompareTo(DateTime.UtcNow) >= 0))
					return keyBundle;
				//key does not exist or key is not valid, recreates one
				var result = await kv.CreateKeyAsync(_azureSettings.KeyVaultUrl, userId, Microsoft.Azure.KeyVault.WebKey.JsonWebKeyType.Rsa, 2048);
				return result;
			}
		}

		/// <summary>
		/// Swaps the session on each generic or session storage reference for the AzureSession
		/// loaded by its id. The keys are copied first because the loop assigns into the dictionary
		/// while iterating it.
		/// </summary>
		public override void UpdateStorageReferenceInputs(Dictionary<string, object> inputValues)
		{
			base.UpdateStorageReferenceInputs(inputValues);

			foreach (var inpName in inputValues.Keys.ToList())
			{
				if (inputValues[inpName] is GenericStorageReference genStorRef && genStorRef.Session != null)
				{
					genStorRef.Session = GetSessionById<AzureSession>(genStorRef.Session.GetId());
					inputValues[inpName] = genStorRef;
				}
				if (inputValues[inpName] is SessionStorageReference sessStorRef && sessStorRef.Session != null)
				{
					sessStorRef.Session = GetSessionById<AzureSession>(sessStorRef.Session.GetId());
					inputValues[inpName] = sessStorRef;
				}
			}
		}
		
		/// <summary>
		/// Fetches the exact key version asked for; unlike the other overload, it never creates a
		/// key.
		/// </summary>
		private async Task<KeyBundle> GetOrRenewKeyAsync(string userId, string version)
		{
			using (var kv = KeyVaultClientBuilder.MakeKeyVaultClient())
			{
				return await kv.GetKeyAsync(_azureSettings.KeyVaultUrl, userId, version);
			}
		}


		/// <summary>
		/// Method to check if  user has Enough resources : UserConfig *  RegionConfig
		/// </summary>
		private async Task CheckUserHasEnoughResourcesAsync(string userId, string region, string applicationId)
		{
			// With no resource manager, or with an application that does not check internal
			// credits, creation goes ahead without any check.
			if (ResourceManager == null)
				return;

			var applicationsService = ServiceCollection.Instance.GetService<Core.ApplicationsService>();
			var application = applicationsService.GetApplication(applicationId);
			if (!application.ShouldCheckInternalCredits)
				return;

			var azureDb = ServiceCollection.Instance.GetService<AzureDbService>();
			var userManager = ServiceCollection.Instance.GetService<UserManager>();
			var customerId = await userManager.GetCustomerIdAsync(userId);
			var resourceUserId = azureDb.GetResourceUserId(userId, customerId);

			var userConfig = await azureDb.GetUserConfigAsync(customerId);

			var userRegionConfig = await azureDb.GetUserRegionConfigAsync(region, userId, customerId);
			
			// The user's customer-level and region-level configs decide whether missing credit
			// blocks the session at all.
			bool shouldCheck = await azureDb.ShouldStopIfNoInternalCreditsAsync(userConfig, userRegionConfig);
			if (!shouldCheck)
				return;

			// The solution that is checked; the same name is carried by the exception.
			var creditSolution = "AEU";

			var isNoMoreCreditSolution = ResourceManager.IsMissingCredit(resourceUserId, creditSolution);

			// The exception aborts CreateSessionAsync before the base session is created.
			if(isNoMoreCreditSolution)
				throw new NotEnoughCreditException(creditSolution);
		}

		public override async Task<Session> CreateSessionAsync(string name, string applicationId, string applicationName, string userId,  string submitter, Dictionary<string, object> options)
		{
			// The credit check runs only when an application id is given. Options must contain a
			// "region" key, or the dictionary indexer throws.
			if (applicationId != null)
				await CheckUserHasEnoughResourcesAsync(userId, options["region"] as string, applicationId);

			var session = await base.CreateSessionAsync(name, applicationId, applicationName, userId, submitter, options) as AzureSession;

			var region = options["region"] as string;
			session.Region = region;
			var userManager = ServiceCollection.Instance.GetService<UserManager>();
			var customerId = await userManager.GetCustomerIdAsync(session._ownerId);
			var db = ServiceCollection.Instance.GetService<AzureDbService>();
			StorageInfo blobStorage = null;
			// Under mandatory client-side encryption, the user's current key (rotated if older
			// than a month) is fetched, and its version is stored so GetPublicKeyAsync(session)
			// later returns that same key.
			if (db.GetUserRegionConfig(region, userId, customerId).EncryptionLevel == EncryptionLevel.MandatoryClientsideEncryption)
			{
				var keyBundle = this.GetOrRenewKeyAsync(userId).Result;
				session.PublicKeyVersion = keyBundle.KeyIdentifier.Version;
			}
			var storages = db.GetAllStoragesForRegion(region).Result;
			var cnt = storages.Count;
			// The upper bound is exclusive: with 3 storages the index is 0, 1 or 2. An empty list
			// makes the indexing throw.
			int index = _rnd.Next(0, cnt);
			blobStorage = storages[index];
			session.StorageName = blobStorage.Name;
			#region store user files
			var blobStorageUser = blobStorage;
			// A permission on the resource "user-{region}-{userId}" (for example
			// "user-westeurope-u1") redirects the user's files to the storage named by its
			// ResourceType; without one, the user container lives in the session's storage.
			var permissionsByResource = _permissionsManager.SearchByResource("user-" + region + "-" + userId);
			var permissionByResource = permissionsByResource.FirstOrDefault();
			if (permissionByResource != null)
			{
				var resourceType = permissionByResource.ResourceType;

				blobStorageUser = db.GetStorageByName(resourceType).Result;
			}
			#endregion
			var storageHeper = ServiceCollection.Instance.GetService<AzureStorageHelper>();


			// Seven days of validity; UpdateSessionContainerUrisIfNecessaryAsync renews once fewer
			// than 24 hours remain.
			var expireTime = DateTimeOffset.UtcNow.AddDays(7);
			var sessionUri = await storageHeper.GetSessionSasUriAsync(blobStorage, session._id.ToString(), expireTime);
			var userUri = await storageHeper.GetContainerSasUriAsync(blobStorageUser, "user-" + session.Region + "-" + session._ownerId, expireTime);
			// The UTC offset's DateTime is UTC wall time, which matches the DateTime.UtcNow
			// comparison used on renewal.
			session.ContainerUriExpireTime = expireTime.DateTime;

			session.ContainerUri = sessionUri.ToString();
			session.UserContainerUri = userUri.ToString();

			// Records the customer id on the session summary for this session.
			SessionSummary.UpdateProperty<string>(session.GetId(), x => x.CustomerId, customerId);


			return session;
		}

		/// <summary>
		/// Item1 (key) and Item2 (IV) are each decrypted with RSA-OAEP using the user's key at the
		/// given version, and they come back in the same order.
		/// </summary>
		public async Task<Tuple<byte[], byte[]>> DecryptSymmetricKeyAsync(string userId, string keyVersion, Tuple<byte[], byte[]> keyiv)
		{
			using (var kv = KeyVaultClientBuilder.MakeKeyVaultClient())
			{
				var decryptRes = await kv.DecryptAsync(_azureSettings.KeyVaultUrl, userId, keyVersion, Microsoft.Azure.KeyVault.WebKey.JsonWebKeyEncryptionAlgorithm.RSAOAEP, keyiv.Item1);
				var decryptedKey = decryptRes.Result;
				var decryptIv = await kv.DecryptAsync(_azureSettings.KeyVaultUrl, userId, keyVersion, Microsoft.Azure.KeyVault.WebKey.JsonWebKeyEncryptionAlgorithm.RSAOAEP, keyiv.Item2);

				return new Tuple<byte[], byte[]>(decryptedKey, decryptIv.Result);
			}
		}

		/// <summary>
		/// Uses the version stored at creation, so the key matches the one clients encrypted to;
		/// false exports only the public part.
		/// </summary>
		public async Task<System.Security.Cryptography.RSAParameters> GetPublicKeyAsync(AzureSession session)
		{
			return (await GetOrRenewKeyAsync(session._ownerId, session.PublicKeyVersion)).Key.ToRSAParameters(false);
		}


		/// <summary>
		/// May create a new key version as a side effect when the current key is older than a
		/// month.
		/// </summary>
		public async Task<string> GetPublicCurrentKeyVersionAsync(string userId)
		{
			return (await GetOrRenewKeyAsync(userId)).KeyIdentifier.Version;
		}
		public async Task<System.Security.Cryptography.RSAParameters> GetPublicKeyAsync(string userId, string version)
		{
			return (await GetOrRenewKeyAsync(userId, version)).Key.ToRSAParameters(false);
		}

		public async Task UpdateSessionContainerUrisIfNecessaryAsync(AzureSession session)
		{
			// Renews when no expiry is stored or when it falls within 24 hours. An expiry 10 hours
			// away is renewed; one 3 days away is kept.
			if (!session.ContainerUriExpireTime.HasValue || DateTime.UtcNow.AddHours(24).CompareTo(session.ContainerUriExpireTime) > 0)
			{
				var azureDb = ServiceCollection.Instance.GetService<AzureDbService>();
				var storageHeper = ServiceCollection.Instance.GetService<AzureStorageHelper>();

				var expireTime = DateTimeOffset.UtcNow.AddDays(7);

				var blobStorage = await azureDb.GetStorageByName(session.StorageName);

				// If the stored storage name is not found, the session URI is left as it was.
				if (blobStorage != null)
				{
					var sessionUri = await storageHeper.GetSessionSasUriAsync(blobStorage, session._id.ToString(), expireTime);
					session.ContainerUri = sessionUri.ToString();
					SessionStore.UpdateProperty(session._id, "ContainerUri", session.ContainerUri);
				}

				// Chooses the user's storage by the same permission rule as CreateSessionAsync.
				var blobStorageUser = blobStorage;
				var permissionsByResource = _permissionsManager.SearchByResource("user-" + session.Region + "-" + session._ownerId);
				var permissionByResource = permissionsByResource.FirstOrDefault();
				if (permissionByResource != null)
				{
					var resourceType = permissionByResource.ResourceType;

					blobStorageUser = await azureDb.GetStorageByName(resourceType);
				}
				if (blobStorageUser != null)
				{
					var userUri = await storageHeper.GetContainerSasUriAsync(blobStorageUser, "user-" + session.Region + "-" + session._ownerId, expireTime);
					session.UserContainerUri = userUri.ToString();
					SessionStore.UpdateProperty(session._id, "UserContainerUri", session.UserContainerUri);
				}


				// Each changed field is written to the store separately with UpdateProperty.
				session.ContainerUriExpireTime = expireTime.DateTime;
				SessionStore.UpdateProperty(session._id, "ContainerUriExpireTime", session.ContainerUriExpireTime);
			}
		}

		/// <summary>
		/// Returns null for a missing or non-Azure session. It blocks on URI renewal, so a lookup
		/// can write to the session store.
		/// </summary>
		public override Session GetSessionById(string sessionId)
		{
			var sessionObj = base.GetSessionById(sessionId);

			var session = sessionObj as AzureSession;

			if (session == null)
				return null;

			UpdateSessionContainerUrisIfNecessaryAsync(session).Wait();

			return session;

		}

		/// <summary>
		/// Deletes the container "session-" plus the session id from the session's storage, and
		/// returns false when the session has no storage name.
		/// </summary>
		public async Task<bool> DeleteSessionFilesAsync(Session s)
		{
			var session = s as AzureSession;

			var azureDb = ServiceCollection.Instance.GetService<AzureDbService>();

			if (session.StorageName != null)
			{

				var storageHeper = ServiceCollection.Instance.GetService<AzureStorageHelper>();

				var blobStorage = await azureDb.GetStorageByName(session.StorageName);
				
				return await storageHeper.DeleteContainer(blobStorage, "session-" + session.GetId());

			}
			return false;
		}

		public override async Task DeleteSessionAsync(Session s)
		{
			// Files go first, then the base session record.
			await this.DeleteSessionFilesAsync(s);

			await base.DeleteSessionAsync(s);
		}

		public override string GetStorageId(Session s)
		{
			var session = s as AzureSession;

			// Joins the id and the storage name with "@", for example "abc@store1".
			return session._id + "@" + session.StorageName;

		}

		public override DataStore CreateDataStore(Session session, string name)
		{
			var dataStoreSvc = ServiceCollection.Instance.GetService<DataStoreService>();
			// Each named data store is a blob directory inside the session container. For the name
			// "results" it gets directory "datastores/results" and id "{sessionId}-results".
			var settings = new BlobSessionDataStoreSettings()
			{
				ContainerUri = (session as AzureSession).ContainerUri,
				Directory = "datastores/" + name
			};

			return dataStoreSvc.Create(session.GetId() + "-" + name, settings);

		}

		public override async Task CleanResourcesAsync(Session session)
		{
			await base.CleanResourcesAsync(session);

			var ss = Application.Core.SessionSummary.Get(session.GetId());

			var azureDb = ServiceCollection.Instance.GetService<AzureDbService>();

			Monitor.Instance.LogDebugMessageAsync(session.DebugThread, "Clean session resources.","");

			// The queue and image of the first VM resource are passed to the analytics summary at
			// the end.
			AzureQueue azureQueue = null;
			AzureImage azureImage = null;

			foreach (var r in ss.Resources)
			{
				if(r is VMResourceInfo rVM)
				{
					Monitor.Instance.LogDebugMessageAsync(session.DebugThread, "Clean VM resources.", "");

					var queue = await azureDb.GetQueueByName(rVM.Queue, true);
					// An unknown queue ends the whole cleanup, skipping the remaining resources
					// and the analytics step.
					if (queue == null)
						return;
					var image = await azureDb.GetImageByNameAsync(queue.ImageName);

					// Batch calls go to the account that serves the image's region.
					BatchHelper batchHelper = new BatchHelper(azureDb.GetBatchAccountFromRegion(image.Region));

					if(azureQueue == null)
					{
						azureQueue = queue;
						azureImage = image;
					}

					Monitor.Instance.LogDebugMessageAsync(session.DebugThread, "Delete jobs.", "");

					await batchHelper.DeleteJobByNameStartAsync(rVM.JobName);

					// Jobs are deleted for every VM resource; pools only when the queue is not a
					// cluster.
					if(!queue.IsCluster)
					{
						Monitor.Instance.LogDebugMessageAsync(session.DebugThread, "Delete pools.", "");

						await batchHelper.DeletePoolByNameStartAsync(rVM.PoolName);
					}
				}
				else if(r is EncryptionResourceInfo encRes)
				{
					Monitor.Instance.LogDebugMessageAsync(session.DebugThread, "Clean encryption resources.", "");

					await BlobAccess.BlobAccessHelper.ClearAllAccessAsync(encRes, session as AzureSession);

					// The resource is removed from the summary. If it names a certificate still to
					// delete, a resource carrying only that certificate is added back so the
					// certificate stays recorded.
					SessionSummaryStore.PullFromPropertyList(session.GetId(), "Resources", encRes);

					if (!string.IsNullOrEmpty(encRes.CertificateToDelete))
					{
						var encRes2 = new EncryptionResourceInfo()
						{
							CertificateToDelete = encRes.CertificateToDelete,
						};

						SessionSummaryStore.PushToPropertyList(session.GetId(), "Resources", encRes2);
					}
				}
			}

			StatsHelper.StoreAnalyticsSessionSummary(ss, azureQueue, azureImage);
		}
	}
}
