/*
 * Answers the customer id of a user from the user-to-customer map in its settings. The map is only
 * read, and the answer is returned as an already completed task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Tools.Common;

namespace Melmedex.HPC.Users
{
    public class UserManagerSettings : ServiceSettings
    {
        public UserManagerSettings()
        {
            Type = typeof(UserManager).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        /// <summary>
        /// Each user's customer (company) id, by user id.
        /// </summary>
        public Dictionary<string, string> CustomerIds { get; set; } = new Dictionary<string, string>();
    }

    public class UserManager : Service
    {
        private UserManagerSettings _userSettings;

        public UserManager(UserManagerSettings settings) : base(settings)
        {
            // The settings object itself is kept, so CustomerIds entries added after construction
            // are seen.
            _userSettings = settings;
        }

        /// <summary>
        /// Null for a user with no customer.
        /// </summary>
        public Task<string> GetCustomerIdAsync(string userId)
        {
            // Matching is case-sensitive on the user id. A null user id throws
            // ArgumentNullException from TryGetValue.
            return Task.FromResult(_userSettings.CustomerIds.TryGetValue(userId, out var customerId) ? customerId : null);
        }
    }
}
