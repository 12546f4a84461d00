/*
 * Builds the Service Bus subscription name for an event name: either the name alone or the name
 * plus a hyphenated version suffix.
 */
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Azure
{
    public class ServiceBusSubscriptionName
    {
        public bool VersionDependent { get; set; } = true;

        public ServiceBusSubscriptionName(string name, string version, bool versionDependent = true)
        {
            Name = name;
            Version = version;
            VersionDependent = versionDependent;
        }

        public string Name { get; set; }
        public string Version { get; set; }


        public string ToString(IContext context)
        {
            // A non-empty context engine version replaces the stored one, e.g. "CustomEvent" with
            // context "2.1" gives "CustomEvent-2-1"; otherwise Version is used exactly as stored.
            var ver = Version;
            if (context != null && !string.IsNullOrEmpty(context.WorkflowEngineVersion))
            {
                ver = context.WorkflowEngineVersion.Replace(".", "-");
            }
            return VersionDependent ? Name + "-" + ver : Name;
        }


        public override string ToString()
        {
            return ToString(null);
        }
    }
}
