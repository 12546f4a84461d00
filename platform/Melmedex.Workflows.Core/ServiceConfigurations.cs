using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Workflows.Core
{
    public class ServiceConfigurationsSettings : ServiceSettings
    {
        public ServiceConfigurationsSettings()
        {
            Type = typeof(ServiceConfigurations).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        /// <summary>
        /// Base address of each platform API, by name ("Azure").
        /// </summary>
        public Dictionary<string, string> ApiEndPoints { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Bearer token for each platform API, by name.
        /// </summary>
        public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Where the platform's APIs are and how to call them. Instance is the registered one.
    /// </summary>
    public class ServiceConfigurations : Service
    {
        private ServiceConfigurationsSettings _configurations;

        public static ServiceConfigurations Instance { get; private set; }

        public ServiceConfigurations(ServiceConfigurationsSettings settings) : base(settings)
        {
            _configurations = settings;
            Instance = this;
        }

        /// <summary>
        /// Null for an unknown API.
        /// </summary>
        public string GetApiEndPoint(string name)
        {
            return _configurations.ApiEndPoints.TryGetValue(name, out var uri) ? uri : null;
        }

        public string GetToken(string name)
        {
            return _configurations.Tokens.TryGetValue(name, out var token) ? token : null;
        }
    }
}
