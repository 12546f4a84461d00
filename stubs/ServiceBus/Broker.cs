// Stand-in for Azure Service Bus (its AMQP broker can't be had here): one in-memory broker per
// namespace, shared by the client stand-ins (TopicClient, SubscriptionClient) and the management
// stand-ins (ServiceBusManager). Topics, subscriptions with rules, delivery to a registered handler
// one message at a time, complete / abandon / dead-letter, and scheduled messages.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Microsoft.Azure.ServiceBus
{
    internal class Broker
    {
        private static ConcurrentDictionary<string, Broker> _namespaces = new ConcurrentDictionary<string, Broker>();

        public ConcurrentDictionary<string, BrokerTopic> Topics { get; } = new ConcurrentDictionary<string, BrokerTopic>();

        public static Broker ForNamespace(string namespaceName)
        {
            return _namespaces.GetOrAdd(namespaceName, _ => new Broker());
        }

        /// <summary>
        /// "Endpoint=sb://NAME.servicebus.windows.net/;..." names the namespace NAME.
        /// </summary>
        public static Broker ForConnectionString(string connectionString)
        {
            var match = Regex.Match(connectionString, @"Endpoint=sb://([^./;]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("The connection string has no Endpoint.");
            return ForNamespace(match.Groups[1].Value);
        }

        public BrokerTopic GetTopic(string topicName)
        {
            return Topics.TryGetValue(topicName, out var topic) ? topic : throw new InvalidOperationException("Topic " + topicName + " not found.");
        }
    }

    internal class BrokerTopic
    {
        private long _sequence;
        private ConcurrentDictionary<long, CancellationTokenSource> _scheduled = new ConcurrentDictionary<long, CancellationTokenSource>();

        public BrokerTopic(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ConcurrentDictionary<string, BrokerSubscription> Subscriptions { get; } = new ConcurrentDictionary<string, BrokerSubscription>();

        public BrokerSubscription GetSubscription(string name)
        {
            return Subscriptions.TryGetValue(name, out var subscription) ? subscription : throw new InvalidOperationException("Subscription " + name + " not found on topic " + Name + ".");
        }

        /// <summary>
        /// A copy of the message goes to every subscription one of whose rules takes it.
        /// </summary>
        public void Send(Message message)
        {
            message.SystemProperties.SequenceNumber = Interlocked.Increment(ref _sequence);
            foreach (var subscription in Subscriptions.Values.Where(s => s.Rules.Values.Any(r => r.Filter.Matches(message))))
                subscription.Enqueue(message.Clone());
        }

        public long Schedule(Message message, DateTimeOffset time)
        {
            var id = Interlocked.Increment(ref _sequence);
            var cancellation = new CancellationTokenSource();
            _scheduled[id] = cancellation;
            var delay = time - DateTimeOffset.UtcNow;
            Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, cancellation.Token).ContinueWith(t =>
            {
                if (_scheduled.TryRemove(id, out _) && !t.IsCanceled)
                    Send(message);
            });
            return id;
        }

        public void Cancel(long id)
        {
            if (_scheduled.TryRemove(id, out var cancellation))
                cancellation.Cancel();
        }
    }

    internal class BrokerSubscription
    {
        private const int MaxDeliveryCount = 10;

        private Channel<Message> _queue = Channel.CreateUnbounded<Message>();
        /// <summary>
        /// Locks held here never expire; with the real Service Bus a lock lapses after the lock
        /// duration and the message is delivered again, while here it stays locked until Complete,
        /// Abandon or DeadLetter.
        /// </summary>
        private ConcurrentDictionary<string, Message> _locked = new ConcurrentDictionary<string, Message>();
        private CancellationTokenSource _stop = new CancellationTokenSource();

        public BrokerSubscription(string name)
        {
            Name = name;
            Rules["$Default"] = new RuleDescription() { Name = "$Default", Filter = new TrueFilter() };
        }

        public string Name { get; }

        public ConcurrentDictionary<string, RuleDescription> Rules { get; } = new ConcurrentDictionary<string, RuleDescription>();

        public ConcurrentQueue<Message> DeadLetters { get; } = new ConcurrentQueue<Message>();

        public void Enqueue(Message message)
        {
            _queue.Writer.TryWrite(message);
        }

        /// <summary>
        /// Hands the messages to the handler one at a time until Stop; a message the handler leaves
        /// unsettled is completed (AutoComplete) or abandoned.
        /// </summary>
        public void Receive(Func<Message, CancellationToken, Task> handler, MessageHandlerOptions options)
        {
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            Task.Run(async () =>
            {
                try
                {
                    while (await _queue.Reader.WaitToReadAsync(token))
                    {
                        if (!_queue.Reader.TryRead(out var message))
                            continue;
                        var lockToken = Guid.NewGuid().ToString();
                        message.SystemProperties.LockToken = lockToken;
                        message.SystemProperties.DeliveryCount++;
                        _locked[lockToken] = message;
                        try
                        {
                            await handler(message, token);
                        }
                        catch (Exception ex)
                        {
                            await options.ExceptionReceivedHandler(new ExceptionReceivedEventArgs(ex));
                        }
                        // A message whose handler threw is still completed here when AutoComplete
                        // is on; the real message pump abandons it after calling the exception
                        // handler, so it counts toward MaxDeliveryCount.
                        if (_locked.ContainsKey(lockToken))
                        {
                            if (options.AutoComplete)
                                Complete(lockToken);
                            else
                                Abandon(lockToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        private Message Settle(string lockToken)
        {
            // An unknown or already settled lock gives InvalidOperationException here; the real
            // client throws MessageLockLostException.
            return _locked.TryRemove(lockToken, out var message) ? message : throw new InvalidOperationException("The lock " + lockToken + " is not held.");
        }

        public void Complete(string lockToken)
        {
            Settle(lockToken);
        }

        /// <summary>
        /// The message is delivered again, or dead-lettered after MaxDeliveryCount deliveries.
        /// </summary>
        public void Abandon(string lockToken)
        {
            var message = Settle(lockToken);
            if (message.SystemProperties.DeliveryCount >= MaxDeliveryCount)
                DeadLetters.Enqueue(message);
            else
                Enqueue(message);
        }

        public void DeadLetter(string lockToken)
        {
            DeadLetters.Enqueue(Settle(lockToken));
        }

        public void Stop()
        {
            _stop.Cancel();
        }
    }
}
