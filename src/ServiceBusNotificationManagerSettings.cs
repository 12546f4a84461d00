/*
 * Holds settings for a Service Bus notification manager: connection string and topic, Azure
 * resource, subscription and service principal identifiers, and a version to listen for.
 */
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Settings;
using System;
using System.Collections.Generic;

namespace Melmedex.Application.Azure
{
    public class ServiceBusNotificationManagerSettings : NotificationManagerSettings
    {
        public ServiceBusNotificationManagerSettings()
        {
            // Type names ServiceBusNotificationManager, so these settings resolve to that manager.
            Type = typeof(ServiceBusNotificationManager).GetTypeAndAssemblyName();
        }

        /// <summary>
        /// Starts empty, so there are no extra subscriptions unless they are configured.
        /// </summary>
        public List<ServiceBusSubscriptionInfo> AdditionalSubscriptions { get; set; } = new List<ServiceBusSubscriptionInfo>();

        public string ConnectionString { get; set; }

        public string Topic { get; set; }

        public bool CreateTopicIfNeeded { get; set; }

        public string ResourceGroup { get; set; }

        public string ResourceName { get; set; }

        public string SubscriptionId { get; set; }

        public string ServicePrincipalId { get; set; }

        public string ServicePrincipalKey { get; set; }

        public string ServicePrincipalTenantId { get; set; }

        public string VersionToListen { get; set; }
    }
}
