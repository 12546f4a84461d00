// Stand-in for the Azure Service Bus client types (Microsoft.Azure.ServiceBus) that the
// notification manager calls, working on the in-memory broker of Broker.cs.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Azure.ServiceBus
{
    public enum ReceiveMode
    {
        PeekLock,
        ReceiveAndDelete
    }

    public class Message
    {
        public Message(byte[] body)
        {
            Body = body;
            MessageId = Guid.NewGuid().ToString("N");
        }

        public byte[] Body { get; set; }
        public string MessageId { get; set; }
        public IDictionary<string, object> UserProperties { get; } = new Dictionary<string, object>();
        public SystemPropertiesCollection SystemProperties { get; private set; } = new SystemPropertiesCollection();

        internal Message Clone()
        {
            var copy = new Message(Body) { MessageId = MessageId };
            foreach (var property in UserProperties)
                copy.UserProperties[property.Key] = property.Value;
            copy.SystemProperties.SequenceNumber = SystemProperties.SequenceNumber;
            return copy;
        }

        public class SystemPropertiesCollection
        {
            public string LockToken { get; internal set; }
            public int DeliveryCount { get; internal set; }
            public long SequenceNumber { get; internal set; }
        }
    }

    public abstract class Filter
    {
        internal abstract bool Matches(Message message);
    }

    public class TrueFilter : Filter
    {
        internal override bool Matches(Message message) => true;
    }

    /// <summary>
    /// Only the "Property = @parameter" form: the message's user property equals the parameter.
    /// </summary>
    public class SqlFilter : Filter
    {
        private Match _expression;

        public SqlFilter(string sqlExpression)
        {
            _expression = Regex.Match(sqlExpression, @"^\s*(\w+)\s*=\s*(@\w+)\s*$");
            if (!_expression.Success)
                throw new NotSupportedException("Only 'Property = @parameter' filters are supported: " + sqlExpression);
        }

        public IDictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        internal override bool Matches(Message message)
        {
            return message.UserProperties.TryGetValue(_expression.Groups[1].Value, out var value)
                && Equals(value, Parameters[_expression.Groups[2].Value]);
        }
    }

    public class RuleDescription
    {
        public string Name { get; set; }
        public Filter Filter { get; set; }
    }

    public class ExceptionReceivedEventArgs
    {
        public ExceptionReceivedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class MessageHandlerOptions
    {
        public MessageHandlerOptions(Func<ExceptionReceivedEventArgs, Task> exceptionReceivedHandler)
        {
            ExceptionReceivedHandler = exceptionReceivedHandler;
        }

        public Func<ExceptionReceivedEventArgs, Task> ExceptionReceivedHandler { get; }
        /// <summary>
        /// The stub's delivery loop never reads this value and always hands over one message at a
        /// time; the real client runs up to this many handler calls at once.
        /// </summary>
        public int MaxConcurrentCalls { get; set; } = 1;
        public bool AutoComplete { get; set; } = true;
    }

    public class TopicClient
    {
        private BrokerTopic _topic;
        private bool _closed;

        public TopicClient(string connectionString, string entityPath)
        {
            _topic = Broker.ForConnectionString(connectionString).GetTopic(entityPath);
        }

        public Task SendAsync(Message message)
        {
            if (_closed)
                throw new ObjectDisposedException(nameof(TopicClient));
            _topic.Send(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives the sequence number that CancelScheduledMessageAsync takes.
        /// </summary>
        public Task<long> ScheduleMessageAsync(Message message, DateTimeOffset scheduleEnqueueTimeUtc)
        {
            return Task.FromResult(_topic.Schedule(message, scheduleEnqueueTimeUtc));
        }

        public Task CancelScheduledMessageAsync(long sequenceNumber)
        {
            _topic.Cancel(sequenceNumber);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing can be sent once closed.
        /// </summary>
        public Task CloseAsync()
        {
            _closed = true;
            return Task.CompletedTask;
        }
    }

    public class SubscriptionClient
    {
        private BrokerSubscription _subscription;

        /// <summary>
        /// The receive mode is ignored, so every delivery is peek-locked and must be settled; in
        /// ReceiveAndDelete the real client removes each message on receipt and gives no lock.
        /// </summary>
        public SubscriptionClient(string connectionString, string topicPath, string subscriptionName, ReceiveMode receiveMode = ReceiveMode.PeekLock)
        {
            _subscription = Broker.ForConnectionString(connectionString).GetTopic(topicPath).GetSubscription(subscriptionName);
        }

        public Task AddRuleAsync(RuleDescription description)
        {
            _subscription.Rules[description.Name] = description;
            return Task.CompletedTask;
        }

        public Task RemoveRuleAsync(string ruleName)
        {
            if (!_subscription.Rules.TryRemove(ruleName, out _))
                throw new InvalidOperationException("Rule " + ruleName + " not found.");
            return Task.CompletedTask;
        }

        public void RegisterMessageHandler(Func<Message, CancellationToken, Task> handler, MessageHandlerOptions messageHandlerOptions)
        {
            _subscription.Receive(handler, messageHandlerOptions);
        }

        public Task CompleteAsync(string lockToken)
        {
            _subscription.Complete(lockToken);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The properties to modify are ignored here; the real client sets them on the message
        /// before it is delivered again.
        /// </summary>
        public Task AbandonAsync(string lockToken, IDictionary<string, object> propertiesToModify = null)
        {
            _subscription.Abandon(lockToken);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Likewise ignores the properties, which the real client writes onto the dead-lettered
        /// message.
        /// </summary>
        public Task DeadLetterAsync(string lockToken, IDictionary<string, object> propertiesToModify = null)
        {
            _subscription.DeadLetter(lockToken);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the delivery to this client's handler.
        /// </summary>
        public Task CloseAsync()
        {
            _subscription.Stop();
            return Task.CompletedTask;
        }
    }
}
