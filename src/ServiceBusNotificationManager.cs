/*
 * Publishes workflow events to one Azure Service Bus topic and runs registered delegates for
 * events received from its subscriptions. The constructor derives a subscription name per event
 * name, can make sure the topic and subscriptions exist through the management API, and then opens
 * the TopicClient. Published messages carry a TopicName property that each subscription's rule
 * filters on. SubscribeToTopic opens one SubscriptionClient per event name on first use and shares
 * a delegate list that later calls add to or remove from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.Workflows.Core.Settings;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ServiceBus.Fluent;
using Microsoft.Azure.ServiceBus;
using Newtonsoft.Json;
using ReceiveMode = Microsoft.Azure.ServiceBus.ReceiveMode;

namespace Melmedex.Application.Azure
{
    public class ServiceBusNotificationManager : NotificationManager
    {
        TopicClient _client;
        ConcurrentDictionary<string, SubscriptionClient> _subscriptions = new ConcurrentDictionary<string, SubscriptionClient>();
        /// <summary>
        /// Delegates per event name; the receive handler looks them up by the TopicName inside the
        /// received payload.
        /// </summary>
        ConcurrentDictionary<string, List<TopicEventDelegate>> _delegates = new ConcurrentDictionary<string, List<TopicEventDelegate>>();

        string _topicVersionName;
        /// <summary>
        /// The indexer lookups below throw KeyNotFoundException for a name not added in the
        /// constructor.
        /// </summary>
        Dictionary<string, ServiceBusSubscriptionName> _subscriptionNames = new Dictionary<string, ServiceBusSubscriptionName>();

        public ServiceBusNotificationManager(ServiceBusNotificationManagerSettings settings) : base(settings)
        {
            string connectionString = settings.ConnectionString;
            string topicName = settings.Topic;

            // Dots become hyphens as in ServiceBusSubscriptionName.ToString(context), so listening
            // on "1.2" and publishing from engine "1.2" both give the suffix "1-2".
            _topicVersionName = settings.VersionToListen.Replace(".", "-");

            // Dictionary.Add throws on a repeated key, so an additional subscription that reuses
            // any name already added stops construction.
            _subscriptionNames.Add("ActionEvent", new ServiceBusSubscriptionName("ActionEvent", _topicVersionName));
            _subscriptionNames.Add("CustomEvent", new ServiceBusSubscriptionName("CustomEvent", _topicVersionName));
            _subscriptionNames.Add("RunCommandEvent", new ServiceBusSubscriptionName("RunCommandEvent", _topicVersionName));
            _subscriptionNames.Add("StateChange", new ServiceBusSubscriptionName("StateChange", _topicVersionName));
            // Not version dependent, so WorkflowStateChange from every engine version reaches the
            // one plain "WorkflowStateChange" subscription.
            _subscriptionNames.Add("WorkflowStateChange", new ServiceBusSubscriptionName("WorkflowStateChange", _topicVersionName, false));

            foreach (var subscriptionInfo in settings.AdditionalSubscriptions)
            {
                _subscriptionNames.Add(subscriptionInfo.Name, new ServiceBusSubscriptionName(subscriptionInfo.Name, _topicVersionName, subscriptionInfo.VersionDependent));
            }

            if (settings.CreateTopicIfNeeded)
            {
                var serviceBusNamespace =
                    ServiceBusManager
                        .Authenticate(SdkContext.AzureCredentialsFactory.FromServicePrincipal(settings.ServicePrincipalId, settings.ServicePrincipalKey,
                            settings.ServicePrincipalTenantId, AzureEnvironment.AzureGlobalCloud), settings.SubscriptionId)
                        .Namespaces.GetByResourceGroup(settings.ResourceGroup, settings.ResourceName);

                var t1 = EnsureTopicExists(serviceBusNamespace, topicName);

                // Blocks until the topic and every subscription exist, so the TopicClient below
                // opens on an existing topic and any failure surfaces from the constructor.
                var x = t1.Result;
            }

            _client = new TopicClient(connectionString, topicName);
        }

        /// <summary>
        /// Creates the subscription only when reading it fails, then swaps its catch-all rule for a
        /// TopicName filter; an existing subscription keeps its current rules.
        /// </summary>
        async Task CreateSubscriptionIfNeeded(IServiceBusNamespace serviceBusNamespace, string topicName, ServiceBusSubscriptionName subscriptionName)
        {
            var inner = serviceBusNamespace.Manager.Inner;

            Microsoft.Azure.Management.ServiceBus.Fluent.Models.SubscriptionInner sub = null;
            
            try
            {
                sub = await inner.Subscriptions.GetAsync(serviceBusNamespace.ResourceGroupName, serviceBusNamespace.Name, topicName, subscriptionName.ToString());
            }
            catch {}

            if (sub == null)
            {
                sub = await inner.Subscriptions.CreateOrUpdateAsync(serviceBusNamespace.ResourceGroupName, 
                serviceBusNamespace.Name, topicName, 
                subscriptionName.ToString(), new Microsoft.Azure.Management.ServiceBus.Fluent.Models.SubscriptionInner());

                var serviceBusSettings = _settings as ServiceBusNotificationManagerSettings;

                SubscriptionClient cli = new SubscriptionClient(serviceBusSettings.ConnectionString, topicName, sub.Name, ReceiveMode.PeekLock);
                // $Default accepts every message; if it stayed in place, the subscription would
                // receive events of all names.
                await cli.RemoveRuleAsync("$Default");
                // Admits only messages whose TopicName property equals this subscription's name,
                // e.g. "ActionEvent-1-2", as the publish methods set it.
                await cli.AddRuleAsync(new RuleDescription()
                {                    
                    Filter = new Microsoft.Azure.ServiceBus.SqlFilter("TopicName = @topicName") { Parameters = { { "@topicName", sub.Name } } },
                    Name = sub.Name
                });
            }
        }
        async Task<ITopic> EnsureTopicExists(IServiceBusNamespace serviceBusNamespace, string topicName)
        {
            var topics = await serviceBusNamespace.Topics.ListAsync();

            var topic = topics.FirstOrDefault(t => t.Name == topicName);

            if (topic == null)
            {
                // Only a topic created here gets two-minute duplicate detection, which keys on
                // MessageId.
                topic = await serviceBusNamespace.Topics.Define(topicName).WithSizeInMB(1024).WithDuplicateMessageDetection(TimeSpan.FromMinutes(2)).CreateAsync();
            }

            foreach (ServiceBusSubscriptionName subscriptionName in _subscriptionNames.Values)
            {                
                await CreateSubscriptionIfNeeded(serviceBusNamespace, topicName, subscriptionName);
            }

            return topic;
        }

        public override async Task PublishTopicEventAsync(IContext context, TopicEventData data)
        {
            await base.PublishTopicEventAsync(context, data);
            // A context engine version overrides the listened one: with WorkflowEngineVersion
            // "2.0", an ActionEvent goes only to "ActionEvent-2-0".
            var subscriptionName = _subscriptionNames[data.TopicName].ToString(context);

            // TypeNameHandling.All records the concrete type so the receiver, using the same
            // setting, rebuilds the derived TopicEventData.
            var msgTxt = JsonConvert.SerializeObject(data, new JsonSerializerSettings(){TypeNameHandling =  TypeNameHandling.All});
            var message = new Message(Encoding.UTF8.GetBytes(msgTxt));

            // Keeping the caller's MessageId lets duplicate detection drop a resend within its
            // window.
            if (data.MessageId != null)
            {
                message.MessageId = data.MessageId;
            }
            
            message.UserProperties.Add("TopicName", subscriptionName);
            
            await _client.SendAsync(message);
        }
       
        public override async Task<long> PublishTopicEventWithDelayAsync(IContext context, TopicEventData data, TimeSpan delay)
        {
            await base.PublishTopicEventWithDelayAsync(context, data, delay);
            var subscriptionName = _subscriptionNames[data.TopicName].ToString(context);
            var msgTxt = JsonConvert.SerializeObject(data, new JsonSerializerSettings(){TypeNameHandling =  TypeNameHandling.All});
            var message = new Message(Encoding.UTF8.GetBytes(msgTxt));
            message.UserProperties.Add("TopicName", subscriptionName);

            // The returned sequence number is what RemovedDelayedMessageAsync cancels.
            return await _client.ScheduleMessageAsync(message, DateTime.UtcNow.Add(delay));
        }

        public override void SubscribeToTopic(string topicName, TopicEventDelegate action)
        {
            List<TopicEventDelegate> del = null;
            SubscriptionClient client;
            
            // Only the first call per name opens a client and registers the handler; later calls
            // just append a delegate.
            if (!_delegates.TryGetValue(topicName, out del))
            {
                var subscriptionName = _subscriptionNames[topicName].ToString();
                del = new List<TopicEventDelegate>();
                _delegates.TryAdd(topicName, del);

                var serviceBusSettings = _settings as ServiceBusNotificationManagerSettings;
                client = new SubscriptionClient(serviceBusSettings.ConnectionString, serviceBusSettings.Topic, subscriptionName, ReceiveMode.PeekLock);

                // The handler takes one message at a time per subscription and settles each
                // message itself; receive errors given to the options callback are ignored.
                client.RegisterMessageHandler(async (message, token) =>
                {
                    //hacky way to stop processing message, there is no way to disconnect waiting for incoming message
                    if (StopListening)
                    {
                        // Abandoning releases the lock so the message stays available for
                        // redelivery instead of being completed.
                        await client.AbandonAsync(message.SystemProperties.LockToken);
                        return;
                    }

                    var dataTxt = "";
                    try
                    {
                        dataTxt = System.Text.Encoding.UTF8.GetString(message.Body);

                        // Any exception from parsing or from a delegate ends in the dead-letter
                        // branch.
                        var data = JsonConvert.DeserializeObject(dataTxt, new JsonSerializerSettings()
                            {TypeNameHandling = TypeNameHandling.All}
                        ) as TopicEventData;

                        data.MessageId = message.MessageId;
                        
                        if (_delegates.TryGetValue(data.TopicName, out var topicDelegates))
                        {
                            // Iterates a copy, so list changes made meanwhile do not disturb this
                            // pass; delegates are awaited one after another.
                            foreach (var t in topicDelegates.ToArray())
                            {
                                await t.Invoke(data);
                            }
                        }

                        await client.CompleteAsync(message.SystemProperties.LockToken);
                    }
                    catch (Exception e)
                    {
                        await ExceptionUtility.PublishAsync(new ServiceBusMessageException(dataTxt, e));
                        
                        // A failed message goes straight to the dead-letter queue rather than back
                        // for retry.
                        await client.DeadLetterAsync(message.SystemProperties.LockToken);

                    }

                }, new MessageHandlerOptions((ex) => Task.CompletedTask) {  MaxConcurrentCalls = 1, AutoComplete = false});

                _subscriptions.TryAdd(topicName, client);
            }

            // Runs on every call, so a delegate added twice runs twice per message.
            del.Add(action);
        }

        public override Task RemovedDelayedMessageAsync(long id)
        {
            return _client.CancelScheduledMessageAsync(id);
        }

        public override void UnsubscribeFromTopic(string topicName, TopicEventDelegate action)
        {
            List<TopicEventDelegate> del = null;

            if (_delegates.TryGetValue(topicName, out del))
            {
                // Removes one occurrence; the client keeps receiving, so with an empty list
                // messages are completed with no delegate run.
                del.Remove(action);
            }
        }

        public override void Dispose()
        {
            // Subscription clients close before the topic client, and each close is waited on
            // synchronously.
            foreach (var client in _subscriptions.Values)
            {
                client.CloseAsync().Wait();
            }

            _subscriptions.Clear();

            _client.CloseAsync().Wait();
        }
    }
}
