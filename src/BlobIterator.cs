/*
 * Base for blob walkers: subclasses implement Run and call DoWork for each selected blob, updating
 * both counters.
 */
using Microsoft.Azure.Storage.Blob;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Melmedex.Application.Azure
{
	public abstract class BlobIterator
	{
		protected BlobIterator()
		{
		}
		public abstract Task Run(CancellationToken ct);

		/// <summary>
		/// Must be set before Run, since subclasses invoke it without a null check.
		/// </summary>
		public Func<CloudBlob, CancellationToken, Task> DoWork { get; set; }
		public int ProcessedFileCount { get; set; }
		public int SkippedFileCount { get; set; }
	}
}
