using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Resource.Core
{
    public class ResourceManagerSettings : ServiceSettings
    {
        public ResourceManagerSettings()
        {
            Type = typeof(ResourceManager).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        /// <summary>
        /// Credit left per resource user id, then per solution ("AEU").
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> Credits { get; set; } = new Dictionary<string, Dictionary<string, double>>();
    }

    public class ResourceManager : Service
    {
        private ResourceManagerSettings _resourceSettings;

        public ResourceManager(ResourceManagerSettings settings) : base(settings)
        {
            _resourceSettings = settings;
        }

        /// <summary>
        /// True when the resource user has no credit left, or none at all, for the solution.
        /// </summary>
        public bool IsMissingCredit(string resourceUserId, string solution)
        {
            return !(_resourceSettings.Credits.TryGetValue(resourceUserId, out var credits)
                && credits.TryGetValue(solution, out var credit) && credit > 0);
        }
    }
}
