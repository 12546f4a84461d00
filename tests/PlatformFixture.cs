/*
 * Builds one shared platform for the xUnit tests in the "Platform" collection. The constructor
 * registers one settings object per service into the process-wide ServiceCollection.Instance, in
 * list order, with storage on the Azurite emulator and the API and key vault endpoints on the HTTP
 * server at StandIn. The static helpers seed that environment: PutToApiAsync writes records to the
 * API server, NewFolder writes local files, and AddBatchItemAsync commits Batch jobs or pools.
 * NewSession opens sessions through the registered ApplicationsService. xUnit builds the fixture
 * once for the collection, so every test shares the registered services and any state they build
 * up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Melmedex.Application.Azure;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.HPC.Users;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Resource.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core;
using Microsoft.Azure.Batch;
using MongoDb;
using PrivateAzureTools;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    /// <summary>
    /// Registers the platform's services and the module's from settings, as the platform does,
    /// against Azurite and the stand-in server that stubs/run starts.
    /// </summary>
    public class PlatformFixture
    {
        public const string Azurite = "UseDevelopmentStorage=true";
        /// <summary>
        /// The same Azurite account through "localhost", so that links show which storage made them.
        /// </summary>
        public const string AzuriteByName = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;"
            + "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://localhost:10000/devstoreaccount1;";
        /// <summary>
        /// The token is read from STANDIN_API_TOKEN and falls back to a fixed value. The same value
        /// is sent as Tokens["Azure"] and in PutToApiAsync, so both must be accepted by the server
        /// at StandIn.
        /// </summary>
        public static readonly string ApiToken = Environment.GetEnvironmentVariable("STANDIN_API_TOKEN") ?? "standin-token";
        public static readonly string StandIn = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "10050");

        public PlatformFixture()
        {
            // Two storages share the shortcut string and "userfiles" uses AzuriteByName, so a link
            // with host "localhost" can only have come from "userfiles".
            var storages = new List<StorageInfo>()
            {
                new StorageInfo() { Name = "east1", Region = "eastus", ConnectionString = Azurite },
                new StorageInfo() { Name = "secure1", Region = "secure", ConnectionString = Azurite },
                new StorageInfo() { Name = "userfiles", Region = "archive", ConnectionString = AzuriteByName },
            };
            // Services are added in this order, and an ApplicationsService added to an empty
            // collection is refused. A service must therefore come after the ones it requires.
            // Region "eastus" stops on missing credits for customer "stingy", which has 0 AEU
            // credits, and the tests depend on that.
            var settings = new ServiceSettings[]
            {
                new MonitorSettings(),
                new DataStoreServiceSettings(),
                new ServiceConfigurationsSettings()
                {
                    ApiEndPoints = { ["Azure"] = StandIn + "/api/" },
                    Tokens = { ["Azure"] = ApiToken }
                },
                new AzureDbServiceSettings()
                {
                    Storages = storages,
                    RegionConfigs =
                    {
                        new RegionConfig() { Region = "secure", EncryptionLevel = EncryptionLevel.MandatoryClientsideEncryption },
                        new RegionConfig() { Region = "eastus", CustomerId = "stingy", StopIfNoInternalCredits = true },
                    },
                    Queues = { new AzureQueue() { Name = "q1", ImageName = "img1" }, new AzureQueue() { Name = "cluster", ImageName = "img1", IsCluster = true } },
                    Images = { new AzureImage() { Name = "img1", Region = "eastus" } },
                    BatchAccounts = { new BatchAccountInfo() { Region = "eastus", Url = "https://batch-east.test", Name = "batch", Key = "key" } },
                },
                new AzureStorageHelperSettings(),
                new UserManagerSettings() { CustomerIds = { ["alice"] = "acme", ["carol"] = "stingy", ["dave"] = "stingy" } },
                new PermissionsServiceSettings(),
                new ResourceManagerSettings() { Credits = { ["stingy"] = new Dictionary<string, double>() { ["AEU"] = 0 } } },
                new DecryptorServiceSettings()
                {
                    Plugins =
                    {
                        ["Vault"] = typeof(ACCKeyDecryptorPlugin).GetTypeAndAssemblyName(),
                        ["cert"] = typeof(AzureBatchCertificateDecryptorPlugin).GetTypeAndAssemblyName(),
                        ["remote"] = typeof(RemoteAccKeyDecryptorPlugin).GetTypeAndAssemblyName(),
                    }
                },
                new AzureSessionManagerSettings() { KeyVaultUrl = StandIn },
                new ApplicationsServiceSettings()
                {
                    Applications =
                    {
                        new Core.Application() { Id = "app1", Name = "Solver", Version = "1.0" },
                        new Core.Application() { Id = "paid", Name = "Paid", Version = "1.0", ShouldCheckInternalCredits = true },
                        new Core.Application() { Id = "deploy", Name = "ByolDeploy", Version = "2.0" },
                        new Core.Application() { Id = "destroy", Name = "ByolDestroy", Version = "2.0" },
                    }
                },
                new ExternalUrisServiceSettings() { Uris = { ["DeploymentController"] = "https://platform.test/deployment" } },
                new AzureDeploymentServiceSettings()
                {
                    ByolApplicationName = "ByolDeploy", ByolApplicationVersion = "2.0",
                    ByolDestroyApplicationName = "ByolDestroy", ByolDestroyApplicationVersion = "2.0",
                    ByolUserId = "byol-admin", ByolQueueName = "q1"
                },
                new AzureFunctionTriggererServiceSettings()
                {
                    AzureFunctions = { ["resize"] = new AzureFunctionInfo() { AppName = "imaging", FunctionName = "Resize", FunctionKey = "fkey" } }
                },
                new AzureBlobStorageApiSettings(),
            };
            // A constructor cannot await, so each registration is blocked on. A failure surfaces
            // as an AggregateException and fails fixture creation.
            foreach (var s in settings)
                ServiceCollection.Instance.AddServiceAsync(s).Wait();
        }

        /// <summary>
        /// Puts what the platform's API knows (a session, a blob key) to the stand-in server.
        /// </summary>
        public static async Task PutToApiAsync(string pathAndQuery, string body)
        {
            using (var client = new HttpClient())
            {
                var put = new HttpRequestMessage(HttpMethod.Put, StandIn + "/api/" + pathAndQuery) { Content = new StringContent(body) };
                // EnsureSuccessStatusCode throws on any non-2xx reply, so a failed seed fails the
                // test instead of leaving the record missing.
                put.Headers.Add("Authorization", "Bearer " + ApiToken);
                (await client.SendAsync(put)).EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// A new local folder holding the files (paths relative to it), each with "content of " + its path.
        /// </summary>
        public static string NewFolder(params string[] files)
        {
            // A GUID name gives each call its own folder under the temp path.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (var file in files)
            {
                // The file's parent is created first so that nested names such as "sub/c.txt" can
                // be written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), "content of " + file);
            }
            // Creating the folder after the loop still returns an existing, empty folder when no
            // files are given. When files were written it does nothing.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Adds a new Batch job or pool, with the id, to its account.
        /// </summary>
        public static Task AddBatchItemAsync(BatchItem item, string id)
        {
            // The id has to be set before CommitAsync, because committing creates the item in the
            // Batch account under that id.
            item.Id = id;
            return item.CommitAsync();
        }

        /// <summary>
        /// The manager is looked up on every access. The tests compare it with
        /// GetService&lt;SessionManager&gt; to show both return one instance.
        /// </summary>
        public AzureSessionManager Sessions => ServiceCollection.Instance.GetService<AzureSessionManager>();

        /// <summary>
        /// A new session of app1 for the user, in the region, made as the platform makes it.
        /// </summary>
        public AzureSession NewSession(string userId = "alice", string region = "eastus")
        {
            var apps = ServiceCollection.Instance.GetService<ApplicationsService>();
            var options = new Dictionary<string, object>() { ["region"] = region };
            // The call blocks on the result. The cast fails with InvalidCastException if the
            // returned session is not an AzureSession.
            return (AzureSession)apps.InitSessionAsync("test", apps.GetApplication("app1"), userId, "tests", options).Result;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Platform")] receive this same fixture instance, and xUnit
    /// does not run them in parallel with one another.
    /// </summary>
    [CollectionDefinition("Platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }
}
