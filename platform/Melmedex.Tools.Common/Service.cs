using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// Names the class to create (Type) and the types it is registered under (ServiceType and the
    /// added ones), all as type-and-assembly names.
    /// </summary>
    public class ServiceSettings
    {
        public string Type { get; set; }

        public string ServiceType { get; set; }

        public List<string> AdditionalServiceTypes { get; set; } = new List<string>();

        public void AddServiceType(string serviceType)
        {
            AdditionalServiceTypes.Add(serviceType);
        }
    }

    /// <summary>
    /// A platform service, created by ServiceCollection from its settings.
    /// </summary>
    public abstract class Service : IDisposable
    {
        protected ServiceSettings _settings;

        protected Service(ServiceSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Services that must be registered before this one.
        /// </summary>
        public virtual IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

        /// <summary>
        /// Runs once the service is registered.
        /// </summary>
        public virtual Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public virtual void Dispose()
        {
        }
    }
}
