// Stand-in for the Azure Batch client (Microsoft.Azure.Batch), whose package is not served here and
// whose server commands machines. Only the members the platform calls: one in-memory account per
// URL, holding the ids of its jobs and pools. No machine is started.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Batch.Auth;

namespace Microsoft.Azure.Batch.Auth
{
    public class BatchSharedKeyCredentials
    {
        public BatchSharedKeyCredentials(string baseUrl, string accountName, string keyValue)
        {
            BaseUrl = baseUrl;
            AccountName = accountName;
            KeyValue = keyValue;
        }

        public string BaseUrl { get; }
        public string AccountName { get; }
        public string KeyValue { get; }
    }
}

namespace Microsoft.Azure.Batch
{
    public class BatchClient : IDisposable
    {
        private static ConcurrentDictionary<string, BatchClient> _accounts = new ConcurrentDictionary<string, BatchClient>();

        private BatchClient()
        {
            JobOperations = new JobOperations();
            PoolOperations = new PoolOperations();
        }

        /// <summary>
        /// A client of the account at the credentials' URL; every client of one URL sees the same
        /// jobs and pools.
        /// </summary>
        public static BatchClient Open(BatchSharedKeyCredentials credentials)
        {
            return _accounts.GetOrAdd(credentials.BaseUrl, _ => new BatchClient());
        }

        public JobOperations JobOperations { get; }
        public PoolOperations PoolOperations { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The items of one kind in an account, by id.
    /// </summary>
    public abstract class BatchItems<T> where T : BatchItem, new()
    {
        internal ConcurrentDictionary<string, T> Items { get; } = new ConcurrentDictionary<string, T>();

        protected IEnumerable<T> List()
        {
            return Items.Values.ToList();
        }

        protected T Create()
        {
            var item = new T();
            item.Owner = id => Items.TryAdd(id, item);
            return item;
        }

        protected Task DeleteAsync(string id)
        {
            if (!Items.TryRemove(id, out _))
                throw new InvalidOperationException("The specified " + typeof(T).Name + " does not exist: " + id);
            return Task.CompletedTask;
        }
    }

    public abstract class BatchItem
    {
        internal Func<string, bool> Owner;

        public string Id { get; set; }

        /// <summary>
        /// Adds the item to its account; an id already there is refused.
        /// </summary>
        public Task CommitAsync()
        {
            if (!Owner(Id))
                throw new InvalidOperationException("The specified " + GetType().Name + " already exists: " + Id);
            return Task.CompletedTask;
        }
    }

    public class CloudJob : BatchItem
    {
    }

    public class CloudPool : BatchItem
    {
    }

    public class JobOperations : BatchItems<CloudJob>
    {
        public IEnumerable<CloudJob> ListJobs() => List();
        public CloudJob CreateJob() => Create();
        public Task DeleteJobAsync(string jobId) => DeleteAsync(jobId);
    }

    public class PoolOperations : BatchItems<CloudPool>
    {
        public IEnumerable<CloudPool> ListPools() => List();
        public CloudPool CreatePool() => Create();
        public Task DeletePoolAsync(string poolId) => DeleteAsync(poolId);
    }
}
