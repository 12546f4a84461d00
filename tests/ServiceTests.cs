/*
 * Exercises the Azure-facing services. Most are registered by the fixture; a Service Bus
 * notification manager is built in its own ServiceCollection. The tests cover BYOL deployment
 * sessions and the permissions they get, the function-trigger request builder, and topic publish
 * and subscribe with version filtering, delays, failure reporting and disposal. They also cover
 * blob size computation and leased-container deletion on Azurite. Delivery is asynchronous, so the
 * Service Bus test waits on BlockingCollection timeouts and polling loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Application.Azure.Storage;
using Melmedex.Application.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.Workflows.Libraries.System;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ServiceBus.Fluent;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using Xunit;

namespace Melmedex.Application.Azure.Tests
{
    [Collection("Platform")]
    public class ServiceTests
    {
        private PlatformFixture _platform;

        public ServiceTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        [Fact]
        public async Task ByolDeployment_RunsStoredApplicationAsSessionWithPermissions()
        {
            var deployments = ServiceCollection.Instance.GetService<AzureDeploymentService>();
            var permissions = ServiceCollection.Instance.GetService<PermissionsService>();

            // Each returned session id is paired with the application it should run: the deploy
            // call with ByolDeploy and the remove call with ByolDestroy.
            foreach (var (id, application) in new[] { (await deployments.StartByolDeploymentAsync("u", "cust9", "westus"), "ByolDeploy"), (await deployments.RemoveByolDeploymentAsync("u", "cust9", "westus"), "ByolDestroy") })
            {
                var session = _platform.Sessions.GetSessionById<AzureSession>(id);
                // The owner and queue come from the fixture's deployment settings. The expected
                // region is "eastus", not the "westus" passed in.
                Assert.Equal(("byol-admin", application, "eastus", "q1"), (session._ownerId, session.ApplicationName, session.Region, session.Inputs["Queue"]));
                // The EnvVars input is a JSON list of EnvironmentVariable. ToDictionary would
                // throw on a repeated name.
                var env = JsonConvert.DeserializeObject<List<EnvironmentVariable>>((string)session.Inputs["EnvVars"]).ToDictionary(v => v.Name, v => v.Value);
                // CUSTID echoes the argument, and DEPLOYMENT_URL is the fixture's
                // "DeploymentController" external URI.
                Assert.Equal(("cust9", "https://platform.test/deployment"), (env["CUSTID"], env["DEPLOYMENT_URL"]));
                // The sequence comparison also fixes the order of the three entries.
                Assert.Equal(new[] { AccessType.GET, AccessType.SESSION, AccessType.UPLOAD }, permissions.SearchByResource(id).Select(e => e.AccessType));
                // The TOKEN variable must be usable on the resource "token_" + session id.
                Assert.True(permissions.CanUse("token_" + id, env["TOKEN"]));
            }

            var missing = new AzureDeploymentService(new AzureDeploymentServiceSettings() { ByolApplicationName = "Nope", ByolApplicationVersion = "3" });
            // The application named in these settings is not among the fixture's applications.
            // ThrowsAsync<Exception> requires exactly Exception, not a subclass, and the message
            // is compared in full.
            Assert.Equal("Can't find byol application Nope version 3", (await Assert.ThrowsAsync<Exception>(() => missing.StartByolDeploymentAsync("u", "c", "r"))).Message);
        }

        [Fact]
        public async Task FunctionTriggerer_BuildsTheFunctionRequest()
        {
            var triggerer = ServiceCollection.Instance.GetService<AzureFunctionTriggerer>();

            var request = triggerer.CreateTriggerAzureFunctionHttpRequest(HttpMethod.Post, "resize", new { Width = 2 });
            Assert.Equal("https://imaging.azurewebsites.net/api/Resize", request.RequestUri.ToString());
            Assert.Equal("fkey", request.Headers.GetValues("x-functions-key").Single());
            Assert.Equal("{\"Width\":2}", await request.Content.ReadAsStringAsync());
            // With no payload the request has no content.
            Assert.Null(triggerer.CreateTriggerAzureFunctionHttpRequest(HttpMethod.Get, "resize").Content);
            // A function name absent from the settings is refused.
            Assert.Throws<InvalidOperationException>(() => triggerer.CreateTriggerAzureFunctionHttpRequest(HttpMethod.Get, "other"));
        }

        [Fact]
        public async Task ServiceBusNotifications_ReachOnlyTheirTopicsDelegates()
        {
            // A unique namespace per run keeps subscriptions and messages from earlier runs out of
            // this test.
            var ns = "ns" + Guid.NewGuid().ToString("N");
            var settings = new ServiceBusNotificationManagerSettings()
            {
                ConnectionString = "Endpoint=sb://" + ns + ".servicebus.windows.net/;SharedAccessKeyName=all;SharedAccessKey=k",
                Topic = "events", CreateTopicIfNeeded = true, ResourceGroup = "rg", ResourceName = ns, VersionToListen = "1.2",
                AdditionalSubscriptions = { new ServiceBusSubscriptionInfo() { Name = "Audit", VersionDependent = false } }
            };
            var manager = (ServiceBusNotificationManager)await new ServiceCollection().AddServiceAsync(settings);
            // Reading the subscriptions back shows that adding the service created "Audit" from
            // AdditionalSubscriptions and also "WorkflowStateChange".
            var inner = ServiceBusManager.Authenticate(SdkContext.AzureCredentialsFactory.FromServicePrincipal("id", "key", "tenant", AzureEnvironment.AzureGlobalCloud), "sub").Inner;
            Assert.Equal("Audit", (await inner.Subscriptions.GetAsync("rg", ns, "events", "Audit")).Name);
            Assert.Equal("WorkflowStateChange", (await inner.Subscriptions.GetAsync("rg", ns, "events", "WorkflowStateChange")).Name);

            // BlockingCollection lets the test wait, with a timeout, for events delivered on other
            // threads.
            var custom = new BlockingCollection<TopicEventData>();
            var states = new BlockingCollection<TopicEventData>();
            // The delegate is kept in a variable because unsubscribing later needs the same
            // instance.
            TopicEventDelegate onCustom = d => { custom.Add(d); return Task.CompletedTask; };
            manager.SubscribeToTopic("CustomEvent", onCustom);
            manager.SubscribeToTopic("StateChange", d => { states.Add(d); return Task.CompletedTask; });
            // Version "1.2" equals VersionToListen, so messages published with this context should
            // be received.
            var v12 = new WorkflowContext() { WorkflowEngineVersion = "1.2" };

            await manager.PublishTopicEventAsync(v12, new WhitelistIpEventData());
            Assert.True(custom.TryTake(out var received, 5000));
            Assert.IsType<WhitelistIpEventData>(received);
            // A context of version "9.9" differs from VersionToListen. The empty 700 ms wait below
            // shows this message never reached the subscriber.
            await manager.PublishTopicEventAsync(new WorkflowContext() { WorkflowEngineVersion = "9.9" }, new WhitelistIpEventData());
            // This delayed message is removed before its 300 ms elapse. The same empty wait shows
            // it never arrived.
            var cancelled = await manager.PublishTopicEventWithDelayAsync(v12, new WhitelistIpEventData(), TimeSpan.FromMilliseconds(300));
            await manager.RemovedDelayedMessageAsync(cancelled);
            var sent = DateTime.UtcNow;
            await manager.PublishTopicEventWithDelayAsync(null, new WhitelistIpEventData(), TimeSpan.FromMilliseconds(300));
            Assert.True(custom.TryTake(out _, 5000));
            // The 290 ms bound allows 10 ms of clock slack around the 300 ms delay.
            Assert.True(DateTime.UtcNow - sent >= TimeSpan.FromMilliseconds(290));
            Assert.False(custom.TryTake(out _, 700));
            Assert.Empty(states);

            var published = new List<Exception>();
            Action<Exception> onPublished = published.Add;
            // The event is static, so the handler is removed below to keep other tests' exceptions
            // out of this list.
            ExceptionUtility.Published += onPublished;
            int failures = 0;
            manager.UnsubscribeFromTopic("CustomEvent", onCustom);
            manager.SubscribeToTopic("CustomEvent", d => { failures++; throw new InvalidOperationException("broken"); });
            await manager.PublishTopicEventAsync(v12, new WhitelistIpEventData());
            // Polling waits at most 50 × 100 ms = 5 s for the first report. The extra 300 ms lets
            // any repeat call show up before failures is checked.
            for (int i = 0; i < 50 && published.Count == 0; i++)
                await Task.Delay(100);
            await Task.Delay(300);
            ExceptionUtility.Published -= onPublished;
            Assert.Equal(1, failures);
            // The reported exception wraps the handler's own exception in a
            // ServiceBusMessageException.
            Assert.IsType<InvalidOperationException>(Assert.IsType<ServiceBusMessageException>(published.Single()).InnerException);
            Assert.Empty(custom);

            manager.Dispose();
            // Once disposed, the manager refuses to publish.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => manager.PublishTopicEventAsync(v12, new WhitelistIpEventData()));
        }

        /// <summary>
        /// All log levels go to one list so the test can search the messages.
        /// </summary>
        private class SizeLog : ISizeLogger
        {
            public List<string> Lines { get; } = new List<string>();
            public void LogInformation(string message) => Lines.Add(message);
            public void LogWarning(string message) => Lines.Add(message);
            public void LogError(string message) => Lines.Add(message);
        }

        [Fact]
        public async Task StorageSizes_AddUpBlobsContainersAndAccount_AndLeasedContainerDeletes()
        {
            var client = CloudStorageAccount.Parse(PlatformFixture.Azurite).CreateCloudBlobClient();
            // A unique container name keeps other runs' blobs out of the totals.
            var container = client.GetContainerReference("sizes-" + Guid.NewGuid().ToString("N"));
            await container.CreateAsync();
            await container.GetBlockBlobReference("a").UploadTextAsync("12345");
            // The blobs hold 5 and 3 bytes, so the container totals 8. The "d/" prefix still
            // counts as a separate blob, making 2.
            await container.GetBlockBlobReference("d/b").UploadTextAsync("123");
            var log = new SizeLog();

            var containerSize = await new StorageContainer(container).ComputeSizeAsync(log, CancellationToken.None);
            Assert.Equal((8L, 2), (containerSize.Size, containerSize.BlobsSizes.Count));
            // Other containers in the Azurite account also count. Only this container's entry is
            // checked exactly, and the account total is checked against the sum.
            var account = await new StorageAccount(client).ComputeSizeAsync(log, CancellationToken.None);
            Assert.Equal(8, account.ContainersSizes.Single(c => c.Name == container.Name).Size);
            Assert.Equal(account.ContainersSizes.Sum(c => c.Size), account.Size);
            Assert.Contains(log.Lines, l => l.Contains("size computed: " + account.Size + " bytes"));

            // A null lease time requests an infinite lease, so deleting the container has to deal
            // with an active lease.
            await container.AcquireLeaseAsync(null);
            // This refreshes the container's properties, including its lease state, before they
            // are passed to StorageContainer.
            await container.FetchAttributesAsync();
            await new StorageContainer(container).DeleteAsync();
            Assert.False(await container.ExistsAsync());
        }
    }
}
