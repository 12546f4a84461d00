using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// Creates, checks and holds the platform's services, each under the type names its settings
    /// give.
    /// </summary>
    public class ServiceCollection
    {
        public static ServiceCollection Instance { get; } = new ServiceCollection();

        private ConcurrentDictionary<string, Service> _services = new ConcurrentDictionary<string, Service>();

        /// <summary>
        /// Creates the service named by settings.Type (its constructor takes the settings), refuses it
        /// when a required service is missing, registers it and runs its InitializeAsync.
        /// </summary>
        public async Task<Service> AddServiceAsync(ServiceSettings settings)
        {
            var type = System.Type.GetType(settings.Type, true);
            var service = (Service)Activator.CreateInstance(type, settings);

            var missing = service.GetServicesRequired().Where(t => !_services.ContainsKey(t.GetTypeAndAssemblyName())).ToList();
            if (missing.Any())
            {
                service.Dispose();
                throw new InvalidOperationException("Service " + type.Name + " requires " + string.Join(", ", missing.Select(t => t.Name)) + ".");
            }

            _services[settings.ServiceType ?? settings.Type] = service;
            foreach (var serviceType in settings.AdditionalServiceTypes)
            {
                _services[serviceType] = service;
            }

            await service.InitializeAsync();
            return service;
        }

        /// <summary>
        /// The service registered under T, or null.
        /// </summary>
        public T GetService<T>() where T : class
        {
            return _services.TryGetValue(typeof(T).GetTypeAndAssemblyName(), out var service) ? service as T : null;
        }
    }
}
