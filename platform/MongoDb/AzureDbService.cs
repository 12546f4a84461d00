using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Tools.Common;

namespace MongoDb
{
    public enum EncryptionLevel
    {
        None,
        MandatoryClientsideEncryption
    }

    /// <summary>
    /// A storage account of a region, reached through its connection string.
    /// </summary>
    public class StorageInfo
    {
        public string Name { get; set; }
        public string Region { get; set; }
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// A customer's rule: whether its sessions stop when internal credits run out.
    /// </summary>
    public class UserConfig
    {
        public string CustomerId { get; set; }
        public bool StopIfNoInternalCredits { get; set; }
    }

    /// <summary>
    /// A region's configuration, for everyone (no UserId nor CustomerId), a customer or a user; a
    /// set StopIfNoInternalCredits overrides the customer's rule.
    /// </summary>
    public class RegionConfig
    {
        public string Region { get; set; }
        public string UserId { get; set; }
        public string CustomerId { get; set; }
        public EncryptionLevel EncryptionLevel { get; set; }
        public bool? StopIfNoInternalCredits { get; set; }
    }

    /// <summary>
    /// A Batch queue: the image its pools run, and whether it is a cluster whose pool outlives
    /// the sessions.
    /// </summary>
    public class AzureQueue
    {
        public string Name { get; set; }
        public string ImageName { get; set; }
        public bool IsCluster { get; set; }
    }

    public class AzureImage
    {
        public string Name { get; set; }
        public string Region { get; set; }
    }

    /// <summary>
    /// The Batch account of a region.
    /// </summary>
    public class BatchAccountInfo
    {
        public string Region { get; set; }
        public string Url { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
    }

    public class AzureDbServiceSettings : ServiceSettings
    {
        public AzureDbServiceSettings()
        {
            Type = typeof(AzureDbService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        public List<StorageInfo> Storages { get; set; } = new List<StorageInfo>();
        public List<RegionConfig> RegionConfigs { get; set; } = new List<RegionConfig>();
        public List<UserConfig> UserConfigs { get; set; } = new List<UserConfig>();
        public List<AzureQueue> Queues { get; set; } = new List<AzureQueue>();
        public List<AzureImage> Images { get; set; } = new List<AzureImage>();
        public List<BatchAccountInfo> BatchAccounts { get; set; } = new List<BatchAccountInfo>();
    }

    /// <summary>
    /// The platform's Azure records, taken from the settings and kept there.
    /// </summary>
    public class AzureDbService : Service
    {
        private AzureDbServiceSettings _db;

        public AzureDbService(AzureDbServiceSettings settings) : base(settings)
        {
            _db = settings;
        }

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public Task<StorageInfo> GetStorageByName(string name)
        {
            return Task.FromResult(_db.Storages.FirstOrDefault(s => s.Name == name));
        }

        public Task<List<StorageInfo>> GetAllStoragesForRegion(string region)
        {
            return Task.FromResult(_db.Storages.Where(s => s.Region == region).ToList());
        }

        /// <summary>
        /// Credits are held by the customer when the user has one, by the user otherwise.
        /// </summary>
        public string GetResourceUserId(string userId, string customerId)
        {
            return string.IsNullOrEmpty(customerId) ? userId : customerId;
        }

        /// <summary>
        /// Null when the customer has no rule.
        /// </summary>
        public Task<UserConfig> GetUserConfigAsync(string customerId)
        {
            return Task.FromResult(_db.UserConfigs.FirstOrDefault(c => c.CustomerId == customerId));
        }

        /// <summary>
        /// The most specific configuration of the region: the user's, the customer's, then the
        /// region's own; a region with none gives a default one.
        /// </summary>
        public RegionConfig GetUserRegionConfig(string region, string userId, string customerId)
        {
            var configs = _db.RegionConfigs.Where(c => c.Region == region).ToList();
            return configs.FirstOrDefault(c => c.UserId != null && c.UserId == userId)
                ?? configs.FirstOrDefault(c => c.CustomerId != null && c.CustomerId == customerId)
                ?? configs.FirstOrDefault(c => c.UserId == null && c.CustomerId == null)
                ?? new RegionConfig() { Region = region };
        }

        public Task<RegionConfig> GetUserRegionConfigAsync(string region, string userId, string customerId)
        {
            return Task.FromResult(GetUserRegionConfig(region, userId, customerId));
        }

        public Task<RegionConfig> GetRegionConfig(string region, string userId, string customerId)
        {
            return GetUserRegionConfigAsync(region, userId, customerId);
        }

        /// <summary>
        /// The region configuration's rule when it has one, else the customer's; no rule means no
        /// stop.
        /// </summary>
        public Task<bool> ShouldStopIfNoInternalCreditsAsync(UserConfig userConfig, RegionConfig userRegionConfig)
        {
            return Task.FromResult(userRegionConfig?.StopIfNoInternalCredits ?? userConfig?.StopIfNoInternalCredits ?? false);
        }

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public Task<AzureQueue> GetQueueByName(string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Task.FromResult(_db.Queues.FirstOrDefault(q => string.Equals(q.Name, name, comparison)));
        }

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public Task<AzureImage> GetImageByNameAsync(string name)
        {
            return Task.FromResult(_db.Images.FirstOrDefault(i => i.Name == name));
        }

        public BatchAccountInfo GetBatchAccountFromRegion(string region)
        {
            return _db.BatchAccounts.FirstOrDefault(b => b.Region == region);
        }
    }
}
