using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Batch;
using Microsoft.Azure.Batch.Auth;
using MongoDb;

namespace PrivateAzureTools
{
    /// <summary>
    /// Jobs and pools of one Batch account.
    /// </summary>
    public class BatchHelper
    {
        private BatchAccountInfo _account;

        public BatchHelper(BatchAccountInfo account)
        {
            _account = account;
        }

        private BatchClient Open()
        {
            return BatchClient.Open(new BatchSharedKeyCredentials(_account.Url, _account.Name, _account.Key));
        }

        /// <summary>
        /// Deletes every job whose id starts with the name.
        /// </summary>
        public async Task DeleteJobByNameStartAsync(string nameStart)
        {
            using (var client = Open())
            {
                foreach (var job in client.JobOperations.ListJobs().Where(j => j.Id.StartsWith(nameStart)))
                    await client.JobOperations.DeleteJobAsync(job.Id);
            }
        }

        /// <summary>
        /// Deletes every pool whose id starts with the name.
        /// </summary>
        public async Task DeletePoolByNameStartAsync(string nameStart)
        {
            using (var client = Open())
            {
                foreach (var pool in client.PoolOperations.ListPools().Where(p => p.Id.StartsWith(nameStart)))
                    await client.PoolOperations.DeletePoolAsync(pool.Id);
            }
        }
    }
}
