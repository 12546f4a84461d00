using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.Tools.Common;
using MongoDb;

namespace Melmedex.Application.Analytics
{
    /// <summary>
    /// One session's statistics: who it ran for and on which queue and image.
    /// </summary>
    public class AnalyticsSessionSummary
    {
        public string SessionId { get; set; }
        public string CustomerId { get; set; }
        public string QueueName { get; set; }
        public string ImageName { get; set; }
    }

    public static class StatsHelper
    {
        /// <summary>
        /// Name of the store, made by DataStoreService, that keeps the statistics by session id.
        /// </summary>
        public const string StoreName = "AnalyticsSessionSummaries";

        /// <summary>
        /// Stores (or replaces) the session's statistics; queue and image may be null.
        /// </summary>
        public static void StoreAnalyticsSessionSummary(SessionSummary summary, AzureQueue queue, AzureImage image)
        {
            var store = ServiceCollection.Instance.GetService<DataStoreService>().Create(StoreName, new MemoryDataStoreSettings());
            store.StoreObject(summary.SessionId, new AnalyticsSessionSummary()
            {
                SessionId = summary.SessionId,
                CustomerId = summary.CustomerId,
                QueueName = queue?.Name,
                ImageName = image?.Name
            });
        }
    }
}
