/*
 * Starts BYOL deploy and destroy runs as application sessions. Each method finds the configured
 * application by name and version and fetches the region config. It builds a JSON list of
 * environment variables carrying the customer id, a new token and the deployment controller URI.
 * It then creates and runs a session owned by ByolUserId on ByolQueueName and grants permissions
 * on it. The two public methods differ only in which application they look up and in the session
 * name prefix.
 */
using Melmedex.Application.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using MongoDb;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Workflows.Libraries.System;
using Melmedex.HPC.Users;

namespace Melmedex.Application.Azure
{
    public class AzureDeploymentServiceSettings : ServiceSettings
    {
        public AzureDeploymentServiceSettings()
        {
            this.Type = typeof(AzureDeploymentService).GetTypeAndAssemblyName();
            this.ServiceType = typeof(AzureDeploymentService).GetTypeAndAssemblyName();
        }

        public string DefaultTenantId { get; set; }
        public string DefaultClientId { get; set; }
        public string DefaultClientSecret { get; set; }

        /// <summary>
        /// Queue name passed to every BYOL session run as the "Queue" input.
        /// </summary>
        public string ByolQueueName { get; set; }

        /// <summary>
        /// Name and version of the application that StartByolDeploymentAsync searches for.
        /// </summary>
        public string ByolApplicationName { get;set; }
        public string ByolApplicationVersion { get; set; }

        /// <summary>
        /// Name and version of the application that RemoveByolDeploymentAsync searches for.
        /// </summary>
        public string ByolDestroyApplicationName { get; set; }
        public string ByolDestroyApplicationVersion { get; set; }
        
        /// <summary>
        /// User that owns every BYOL session and holds all the permission entries created for it,
        /// rather than the calling user.
        /// </summary>
        public string ByolUserId { get; set; }
    }

    public class AzureDeploymentService : Service
    {
        private AzureDeploymentServiceSettings _settings;
        public AzureDeploymentServiceSettings Settings => _settings;

        public AzureDeploymentService(AzureDeploymentServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }


        /// <summary>
        /// Service types this service declares as prerequisites.
        /// </summary>
        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(ApplicationsService);
            yield return typeof(PermissionsService);
            yield return typeof(UserManager);
            yield return typeof(AzureDbService);
        }

        /// <summary>
        /// Throws if no application matches the configured name and version. Otherwise it uses the
        /// first match and returns the id of the session that was started.
        /// </summary>
        public async Task<string> StartByolDeploymentAsync(string userId, string customerId, string region)
        {
     
            Dictionary<string, object> sessionOptions = new Dictionary<string, object>();
            // The session option region is the literal "eastus"; the region argument only goes to
            // GetRegionConfig.
            sessionOptions.Add("region", "eastus");

            ApplicationsService applicationsService = ServiceCollection.Instance.GetService<ApplicationsService>();
            PermissionsService permissionsManager = ServiceCollection.Instance.GetService<PermissionsService>();
            AzureDbService azureDbService = ServiceCollection.Instance.GetService<AzureDbService>();
            ExternalUrisService externalUriService = ServiceCollection.Instance.GetService<ExternalUrisService>(); 

            var apps = applicationsService.Store.Search<Core.Application>("Name", _settings.ByolApplicationName, "Version", _settings.ByolApplicationVersion);

            if (!apps.Any())
            {
                throw new Exception("Can't find byol application " + _settings.ByolApplicationName + " version " + _settings.ByolApplicationVersion);
            }

            // Awaited before any session is created, so a failure here stops the method with
            // nothing started.
            var regionConfig = await azureDbService.GetRegionConfig(region, userId, customerId);

            Core.Application app = apps.First();

            var envVarsExtern = new List<EnvironmentVariable>();
            // A fresh GUID per call. It is passed to the run as TOKEN and later registered under
            // "token_" plus the session id.
            string Token = Guid.NewGuid().ToString();
            envVarsExtern.Add(new EnvironmentVariable { Name = "CUSTID", Value = customerId });
            envVarsExtern.Add(new EnvironmentVariable { Name = "TOKEN", Value = Token });
            envVarsExtern.Add(new EnvironmentVariable { Name = "DEPLOYMENT_URL", Value = externalUriService.GetUri("DeploymentController") });
            // The variables go to the run as one serialized JSON string under the "EnvVars" input,
            // not as separate inputs.
            var connectorEnvVars = JsonConvert.SerializeObject(envVarsExtern);


            Dictionary<string, object> inputsValues = new Dictionary<string, object>();
            inputsValues.Add("EnvVars", connectorEnvVars);
            inputsValues.Add("Queue", _settings.ByolQueueName);


            // Session names take the form "ByolDeployment / c42" for customer c42.
            Session s = await applicationsService.InitSessionAsync("ByolDeployment / " + customerId , app, _settings.ByolUserId, "Internal", sessionOptions);
            await applicationsService.RunSessionAsync(s,
                                                      app,
                                                      inputsValues);


            // Permissions are added only after RunSessionAsync returns; if the run throws, none
            // are added. ByolUserId gets GET, SESSION and UPLOAD on the session.
            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.GET,     _settings.ByolUserId, null);
            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.SESSION, _settings.ByolUserId, null);
            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.UPLOAD,  _settings.ByolUserId, null);
            // Registers the generated token as a Token entry with SESSION access, keyed "token_"
            // plus the session id.
            permissionsManager.AddEntry("token_" + s.GetId(), "Token", Token, AccessType.SESSION, _settings.ByolUserId, null);

            return s._id;
        }


        /// <summary>
        /// Follows the same steps as StartByolDeploymentAsync but uses the destroy application
        /// settings. The session name becomes "ByolDestroy / &lt;customerId&gt;". The not-found
        /// error message still says "byol application".
        /// </summary>
        public async Task<string> RemoveByolDeploymentAsync(string userId, string customerId, string region)
        {
     
            Dictionary<string, object> sessionOptions = new Dictionary<string, object>();
            sessionOptions.Add("region", "eastus");

            ApplicationsService applicationsService = ServiceCollection.Instance.GetService<ApplicationsService>();
            PermissionsService permissionsManager = ServiceCollection.Instance.GetService<PermissionsService>();
            AzureDbService azureDbService = ServiceCollection.Instance.GetService<AzureDbService>();
            ExternalUrisService externalUriService = ServiceCollection.Instance.GetService<ExternalUrisService>(); 

            var apps = applicationsService.Store.Search<Core.Application>("Name", _settings.ByolDestroyApplicationName, "Version", _settings.ByolDestroyApplicationVersion);

            if (!apps.Any())
            {
                throw new Exception("Can't find byol application " + _settings.ByolDestroyApplicationName + " version " + _settings.ByolDestroyApplicationVersion);
            }

            // As in the deploy path, this is awaited before the session is created.
            var regionConfig = await azureDbService.GetRegionConfig(region, userId, customerId);

            Core.Application app = apps.First();

            var envVarsExtern = new List<EnvironmentVariable>();
            string Token = Guid.NewGuid().ToString();
            envVarsExtern.Add(new EnvironmentVariable { Name = "CUSTID", Value = customerId });
            envVarsExtern.Add(new EnvironmentVariable { Name = "TOKEN", Value = Token });
            envVarsExtern.Add(new EnvironmentVariable { Name = "DEPLOYMENT_URL", Value = externalUriService.GetUri("DeploymentController") });
            var connectorEnvVars = JsonConvert.SerializeObject(envVarsExtern);


            Dictionary<string, object> inputsValues = new Dictionary<string, object>();
            inputsValues.Add("EnvVars", connectorEnvVars);
            inputsValues.Add("Queue", _settings.ByolQueueName);


            // Session owner, queue, env vars and permission grants are identical to the deploy
            // path.
            Session s = await applicationsService.InitSessionAsync("ByolDestroy / " + customerId , app, _settings.ByolUserId, "Internal", sessionOptions);
            await applicationsService.RunSessionAsync(s,
                                                      app,
                                                      inputsValues);


            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.GET,     _settings.ByolUserId, null);
            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.SESSION, _settings.ByolUserId, null);
            permissionsManager.AddEntry(s._id.ToString(), "Session", _settings.ByolUserId, AccessType.UPLOAD,  _settings.ByolUserId, null);
            // Each call registers a new token, so repeated removals for one customer create
            // separate token entries.
            permissionsManager.AddEntry("token_" + s.GetId(), "Token", Token, AccessType.SESSION, _settings.ByolUserId, null);

            return s._id;
        }


    
    }
}
