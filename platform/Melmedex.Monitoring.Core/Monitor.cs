using System;
using System.Threading.Tasks;
using Melmedex.Tools.Common;

namespace Melmedex.Monitoring.Core
{
    /// <summary>
    /// Names the thread of messages a session or a transfer writes to.
    /// </summary>
    public class ThreadReference
    {
        public ThreadReference(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>
    /// A progress value between MinValue and MaxValue, with its text.
    /// </summary>
    public class ProgressMessage
    {
        public float CurrentValue { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public string Message { get; set; }
    }

    public class MonitorSettings : ServiceSettings
    {
        public MonitorSettings()
        {
            Type = typeof(Monitor).GetTypeAndAssemblyName();
            ServiceType = Type;
        }
    }

    /// <summary>
    /// The platform's monitor: debug and progress messages, per thread, written to standard output.
    /// Instance is the registered one, null until a monitor is registered.
    /// </summary>
    public class Monitor : Service
    {
        public static Monitor Instance { get; private set; }

        public Monitor(MonitorSettings settings) : base(settings)
        {
            Instance = this;
        }

        public Task LogDebugMessageAsync(ThreadReference thread, string message, string details = "")
        {
            Console.Out.WriteLine("[" + thread + "] " + message + (string.IsNullOrEmpty(details) ? "" : " " + details));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes through the registered monitor, if there is one.
        /// </summary>
        public static Task InstancePublishMessageAsync(ThreadReference thread, ProgressMessage message)
        {
            return Instance?.LogDebugMessageAsync(thread, message.CurrentValue + " %", message.Message) ?? Task.CompletedTask;
        }
    }
}
