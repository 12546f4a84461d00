using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Tools.Common;

namespace Melmedex.Permissions.Core
{
    public enum AccessType
    {
        GET,
        SESSION,
        UPLOAD
    }

    /// <summary>
    /// Grants UserId an access to ResourceId. For a storage container the ResourceType names the
    /// storage account that holds it.
    /// </summary>
    public class PermissionEntry
    {
        public string ResourceId { get; set; }
        public string ResourceType { get; set; }
        public string UserId { get; set; }
        public AccessType AccessType { get; set; }
        public string GrantedBy { get; set; }
        public DateTime? Expiration { get; set; }
    }

    public class PermissionsServiceSettings : ServiceSettings
    {
        public PermissionsServiceSettings()
        {
            Type = typeof(PermissionsService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        public List<PermissionEntry> Entries { get; set; } = new List<PermissionEntry>();
    }

    /// <summary>
    /// The permission entries, kept in the settings they come from.
    /// </summary>
    public class PermissionsService : Service
    {
        private List<PermissionEntry> _entries;

        public PermissionsService(PermissionsServiceSettings settings) : base(settings)
        {
            _entries = settings.Entries;
        }

        public void AddEntry(string resourceId, string resourceType, string userId, AccessType accessType, string grantedBy, DateTime? expiration)
        {
            lock (_entries)
            {
                _entries.Add(new PermissionEntry() { ResourceId = resourceId, ResourceType = resourceType, UserId = userId, AccessType = accessType, GrantedBy = grantedBy, Expiration = expiration });
            }
        }

        public IEnumerable<PermissionEntry> SearchByResource(string resourceId)
        {
            lock (_entries)
            {
                return _entries.Where(e => e.ResourceId == resourceId).ToList();
            }
        }

        /// <summary>
        /// True when an entry that has not expired grants the user any access to the resource.
        /// </summary>
        public bool CanUse(string resourceId, string userId)
        {
            return SearchByResource(resourceId).Any(e => e.UserId == userId && (e.Expiration == null || e.Expiration > DateTime.UtcNow));
        }
    }
}
