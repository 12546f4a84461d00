/*
 * Serves the platform's public addresses from the name-to-address map in its settings. GetUri is a
 * plain dictionary lookup over that map.
 */
using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Core
{
    public class ExternalUrisServiceSettings : ServiceSettings
    {
        public ExternalUrisServiceSettings()
        {
            Type = typeof(ExternalUrisService).GetTypeAndAssemblyName();
            ServiceType = Type;
        }

        /// <summary>
        /// The platform's public addresses, by name.
        /// </summary>
        public Dictionary<string, string> Uris { get; set; } = new Dictionary<string, string>();
    }

    public class ExternalUrisService : Service
    {
        private ExternalUrisServiceSettings _urisSettings;

        public ExternalUrisService(ExternalUrisServiceSettings settings) : base(settings)
        {
            // The settings object itself is kept, so entries added to its Uris after construction
            // are found too.
            _urisSettings = settings;
        }

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public string GetUri(string name)
        {
            // The lookup is case-sensitive with the default comparer. A null name throws
            // ArgumentNullException from TryGetValue.
            return _urisSettings.Uris.TryGetValue(name, out var uri) ? uri : null;
        }
    }
}
