/*
 * Yields one container name per call, formed as "user-" + region + "-" + userId, e.g.
 * "user-eu-42".
 */
using System.Collections.Generic;

namespace Melmedex.Application.Azure.Storage
{
    public static class UserContainersUtils
    {
        public static IEnumerable<string> GetUserPersonalContainerName(string userId, string region)
        {
        	yield return "user-" + region + "-" + userId;
        }
    }
}
