/*
 * A custom event type that adds no members to CustomEventData, so only its type tells it apart.
 */
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Azure
{
    public class WhitelistIpEventData : CustomEventData
    { }
}
