using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// A session's VM resources: the Batch jobs and pools started with these names on a queue.
    /// </summary>
    public class VMResourceInfo
    {
        public string Queue { get; set; }
        public string JobName { get; set; }
        public string PoolName { get; set; }
    }

    /// <summary>
    /// Access given to service keys (accek_ metadata) on a file or folder, and a certificate to
    /// delete once done.
    /// </summary>
    public class EncryptionResourceInfo
    {
        public string StorageReferenceString { get; set; }
        public string File { get; set; }
        public string Folder { get; set; }
        public List<string> ServiceKeys { get; set; }
        public string CertificateToDelete { get; set; }
    }

    /// <summary>
    /// What the platform records of a session beside it: its customer and the resources it holds.
    /// Kept in the registered session manager's SessionSummaryStore, by session id.
    /// </summary>
    public class SessionSummary
    {
        public string SessionId { get; set; }
        public string CustomerId { get; set; }
        public List<object> Resources { get; set; } = new List<object>();

        /// <summary>
        /// The summary as it is read now, as from the database: later changes to the stored one
        /// leave this copy (and its Resources list) as they were.
        /// </summary>
        public static SessionSummary Get(string sessionId)
        {
            var stored = ServiceCollection.Instance.GetService<SessionManager>().SessionSummaryStore.GetObjectById<SessionSummary>(sessionId);
            if (stored == null)
                return null;
            var copy = (SessionSummary)stored.MemberwiseClone();
            copy.Resources = new List<object>(stored.Resources);
            return copy;
        }

        /// <summary>
        /// UpdateProperty(id, x => x.CustomerId, value) sets that property of the stored summary.
        /// </summary>
        public static void UpdateProperty<T>(string sessionId, Expression<Func<SessionSummary, T>> property, T value)
        {
            var name = ((MemberExpression)property.Body).Member.Name;
            ServiceCollection.Instance.GetService<SessionManager>().SessionSummaryStore.UpdateProperty(sessionId, name, value);
        }
    }
}
