/*
 * Extension method that allows use of a resource if either the user or the user's company holds
 * the permission.
 */
using Melmedex.HPC.Users;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using System;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure
{
    public static class PermissionsHelper
    {
        public static async Task<bool> CanUserOrCompanyUseAsync(this PermissionsService permissions, string resourceId, string userId)
        {
            var userMng = ServiceCollection.Instance.GetService<UserManager>();
            var cid = await userMng.GetCustomerIdAsync(userId);
            // The company is checked as the principal company_<customer id>, so customer 42 gives
            // company_42. The customer ID is fetched even when the user check alone would pass.
            return permissions.CanUse(resourceId, userId)
                || permissions.CanUse(resourceId, "company_" + cid);
        }
    }
}
