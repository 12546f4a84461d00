using System;

namespace PrivateAzureTools
{
    public static class AzureEnvironmentVariable
    {
        /// <summary>
        /// The deployment slot the app runs in (WEBSITE_SLOT_NAME), or null outside a slot.
        /// </summary>
        public static string GetSlotName()
        {
            return Environment.GetEnvironmentVariable("WEBSITE_SLOT_NAME");
        }
    }
}
