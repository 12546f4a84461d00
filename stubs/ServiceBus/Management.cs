// Stand-in for the Azure Resource Manager's Service Bus management types
// (Microsoft.Azure.Management.*.Fluent) that the notification manager calls: namespaces, topics and
// subscriptions, created on the in-memory broker of Broker.cs. Credentials are taken as given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ServiceBus.Fluent.Models;
using Microsoft.Azure.ServiceBus;

namespace Microsoft.Azure.Management.ResourceManager.Fluent
{
    public class AzureEnvironment
    {
        public static AzureEnvironment AzureGlobalCloud { get; } = new AzureEnvironment();
    }

    public static class SdkContext
    {
        public static AzureCredentialsFactory AzureCredentialsFactory { get; } = new AzureCredentialsFactory();
    }
}

namespace Microsoft.Azure.Management.ResourceManager.Fluent.Authentication
{
    public class AzureCredentials
    {
        internal AzureCredentials(string clientId, string tenantId)
        {
            ClientId = clientId;
            TenantId = tenantId;
        }

        public string ClientId { get; }
        public string TenantId { get; }
    }

    public class AzureCredentialsFactory
    {
        public AzureCredentials FromServicePrincipal(string clientId, string clientSecret, string tenantId, AzureEnvironment environment)
        {
            return new AzureCredentials(clientId, tenantId);
        }
    }
}

namespace Microsoft.Azure.Management.ServiceBus.Fluent.Models
{
    public class SubscriptionInner
    {
        public string Name { get; internal set; }
    }
}

namespace Microsoft.Azure.Management.ServiceBus.Fluent
{
    public interface ITopic
    {
        string Name { get; }
    }

    public interface IServiceBusNamespace
    {
        string Name { get; }
        string ResourceGroupName { get; }
        ServiceBusManager Manager { get; }
        Topics Topics { get; }
    }

    public class ServiceBusManager
    {
        private ServiceBusManager()
        {
        }

        public static ServiceBusManager Authenticate(AzureCredentials credentials, string subscriptionId)
        {
            return new ServiceBusManager();
        }

        public Namespaces Namespaces => new Namespaces(this);

        public ServiceBusManagementClient Inner { get; } = new ServiceBusManagementClient();
    }

    public class Namespaces
    {
        private ServiceBusManager _manager;

        internal Namespaces(ServiceBusManager manager)
        {
            _manager = manager;
        }

        public IServiceBusNamespace GetByResourceGroup(string resourceGroupName, string name)
        {
            // Any name gives a namespace here, its in-memory broker made on first use; the real
            // call fails for a namespace that does not exist.
            return new ServiceBusNamespace(_manager, resourceGroupName, name);
        }
    }

    internal class ServiceBusNamespace : IServiceBusNamespace
    {
        public ServiceBusNamespace(ServiceBusManager manager, string resourceGroupName, string name)
        {
            Manager = manager;
            ResourceGroupName = resourceGroupName;
            Name = name;
            Topics = new Topics(Broker.ForNamespace(name));
        }

        public string Name { get; }
        public string ResourceGroupName { get; }
        public ServiceBusManager Manager { get; }
        public Topics Topics { get; }
    }

    internal class Topic : ITopic
    {
        public string Name { get; set; }
    }

    public class Topics
    {
        private Broker _broker;

        internal Topics(Broker broker)
        {
            _broker = broker;
        }

        public Task<IEnumerable<ITopic>> ListAsync()
        {
            return Task.FromResult<IEnumerable<ITopic>>(_broker.Topics.Keys.Select(name => new Topic() { Name = name }).ToList());
        }

        public TopicDefinition Define(string name)
        {
            return new TopicDefinition(_broker, name);
        }
    }

    /// <summary>
    /// A topic to create; size and duplicate detection are taken as given.
    /// </summary>
    public class TopicDefinition
    {
        private Broker _broker;
        private string _name;

        internal TopicDefinition(Broker broker, string name)
        {
            _broker = broker;
            _name = name;
        }

        public TopicDefinition WithSizeInMB(long sizeInMB) => this;

        public TopicDefinition WithDuplicateMessageDetection(TimeSpan duplicateDetectionHistoryDuration) => this;

        public Task<ITopic> CreateAsync()
        {
            _broker.Topics.TryAdd(_name, new BrokerTopic(_name));
            return Task.FromResult<ITopic>(new Topic() { Name = _name });
        }
    }

    public class ServiceBusManagementClient
    {
        public SubscriptionsOperations Subscriptions { get; } = new SubscriptionsOperations();
    }

    public class SubscriptionsOperations
    {
        public Task<SubscriptionInner> GetAsync(string resourceGroupName, string namespaceName, string topicName, string subscriptionName)
        {
            // A missing topic or subscription gives InvalidOperationException here, where the real
            // call fails with the service's not-found error.
            var subscription = Broker.ForNamespace(namespaceName).GetTopic(topicName).GetSubscription(subscriptionName);
            return Task.FromResult(new SubscriptionInner() { Name = subscription.Name });
        }

        /// <summary>
        /// A new subscription has the default rule, which takes every message.
        /// </summary>
        public Task<SubscriptionInner> CreateOrUpdateAsync(string resourceGroupName, string namespaceName, string topicName, string subscriptionName, SubscriptionInner parameters)
        {
            // The parameters are ignored and an existing subscription is left as it is, rules and
            // queued messages included; the real call applies the parameters to it.
            Broker.ForNamespace(namespaceName).GetTopic(topicName).Subscriptions.GetOrAdd(subscriptionName, name => new BrokerSubscription(name));
            return Task.FromResult(new SubscriptionInner() { Name = subscriptionName });
        }
    }
}
