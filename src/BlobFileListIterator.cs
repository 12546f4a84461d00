/*
 * Runs DoWork over an explicit list of blob names under an optional folder prefix in one
 * container, counting existing blobs as processed and missing ones as skipped.
 */
using Microsoft.Azure.Storage.Blob;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Melmedex.Application.Azure
{
	public class BlobFileListIterator : BlobIterator
	{
		CloudBlobContainer _container;
		string _dirPrefix;
		List<string> _fileList;

		public BlobFileListIterator(CloudBlobContainer container, string dirPrefix, List<string> fileList)
		{
			_dirPrefix = dirPrefix;
			_container = container;
			_fileList = fileList;
		}
		public override async Task Run(CancellationToken ct)
		{
			await Iterate(_container, _dirPrefix, _fileList, ct);
		}
		private async Task Iterate(CloudBlobContainer container, string dirPrefix, List<string> fileList, CancellationToken ct)
		{
			// Cancellation is checked once, before the loop, and not between files.
			ct.ThrowIfCancellationRequested();
			var folder = "";

			if (string.IsNullOrEmpty(dirPrefix))
			{
				// An empty prefix leaves the names as given; prefix "a" with "f.txt" gives
				// "a/f.txt".
				folder = null;
			}
			else
			{
				folder = dirPrefix + "/";
			}
			foreach (string fileName in fileList)
			{
				var blobItem = container.GetBlockBlobReference(folder + fileName);
				if (await blobItem.ExistsAsync())
				{
					// Attributes are fetched so that DoWork sees the blob's current properties and
					// metadata.
					await blobItem.FetchAttributesAsync();
					await DoWork(blobItem, ct);
					ProcessedFileCount++;
				}
				else
				{
					SkippedFileCount++;
				}

			}
		}
	}
}
