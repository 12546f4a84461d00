using System;
using System.Threading.Tasks;

namespace Melmedex.Workflows.Core.Runtime
{
    /// <summary>
    /// What a running workflow tells the services it calls.
    /// </summary>
    public interface IContext
    {
        string WorkflowEngineVersion { get; }
    }

    /// <summary>
    /// The context of a workflow run by a given engine version.
    /// </summary>
    public class WorkflowContext : IContext
    {
        public string WorkflowEngineVersion { get; set; }
    }

    /// <summary>
    /// An event published on a topic; TopicName names the subscription it goes to.
    /// </summary>
    public class TopicEventData
    {
        public string TopicName { get; set; }
        public string MessageId { get; set; }
    }

    public class CustomEventData : TopicEventData
    {
        public CustomEventData()
        {
            TopicName = "CustomEvent";
        }
    }

    public delegate Task TopicEventDelegate(TopicEventData data);

    public static class ExceptionUtility
    {
        /// <summary>
        /// Raised for each exception published.
        /// </summary>
        public static event Action<Exception> Published;

        public static Task PublishAsync(Exception exception)
        {
            Published?.Invoke(exception);
            return Task.CompletedTask;
        }
    }
}
