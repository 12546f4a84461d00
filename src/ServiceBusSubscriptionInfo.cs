/*
 * Names an extra Service Bus subscription, which is version dependent by default.
 */
namespace Melmedex.Application.Azure
{
    public class ServiceBusSubscriptionInfo
    {
        public string Name { get; set; }
        public bool VersionDependent { get; set; } = true;        
    }
}
