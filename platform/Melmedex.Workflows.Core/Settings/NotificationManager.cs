using System;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Workflows.Core.Settings
{
    public class NotificationManagerSettings : ServiceSettings
    {
        public NotificationManagerSettings()
        {
            ServiceType = typeof(NotificationManager).GetTypeAndAssemblyName();
        }
    }

    /// <summary>
    /// Carries workflow events between the platform's processes: published on a topic, handed to
    /// the delegates subscribed to it.
    /// </summary>
    public abstract class NotificationManager : Service
    {
        protected NotificationManager(NotificationManagerSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Once set, incoming messages are no longer handled.
        /// </summary>
        public bool StopListening { get; set; }

        public virtual Task PublishTopicEventAsync(IContext context, TopicEventData data)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives the id that RemovedDelayedMessageAsync cancels.
        /// </summary>
        public virtual Task<long> PublishTopicEventWithDelayAsync(IContext context, TopicEventData data, TimeSpan delay)
        {
            return Task.FromResult(0L);
        }

        public abstract void SubscribeToTopic(string topicName, TopicEventDelegate action);

        public abstract void UnsubscribeFromTopic(string topicName, TopicEventDelegate action);

        public abstract Task RemovedDelayedMessageAsync(long id);
    }
}
