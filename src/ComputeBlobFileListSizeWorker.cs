/*
 * Measures the total byte size of a given list of blobs under a directory prefix in a container.
 * It supplies ComputeWorker's sizing step by running a BlobFileListIterator over the list. Each
 * visited blob's length is added to the shared Size, which ComputeWorker's progress messages use
 * as the total.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;
using Microsoft.Azure.Storage.Blob;

namespace Melmedex.Application.Azure
{
  public class ComputeBlobFileListSizeWorker : ComputeWorker
  {
    private CloudBlobContainer _container;
    private string _dirPrefix;
    private List<string> _fileList;

    public ComputeBlobFileListSizeWorker(CloudBlobContainer container, string dirPrefix, List<string> fileList,
      ThreadReference progressThread, ThreadReference debugThread, Func<string, double, Task> publishState,
      Func<string, Task> logFct = null,
      ProgressReportDelegate progressReportFct = null)
      : base(progressThread, debugThread, publishState, progressReportFct)
    {
      _container = container;
      _dirPrefix = dirPrefix;
      _fileList = fileList;
      _logFct = logFct;
    }

    protected override async Task InternalComputeDirectorySizeAsync(CancellationToken cancellationToken)
    {
      BlobFileListIterator iter = new BlobFileListIterator(_container, _dirPrefix, _fileList);

      // The callback does no I/O, so it returns a completed task. It replaces Size with the sum so
      // far plus this blob's length.
      iter.DoWork = (f, ct) =>
      {
        Size = this.Size.AddBytes(f.Properties.Length);
        return Task.FromResult(0);
      };

      // Cancelling the token passed down from Start or Dispose is how the iteration can stop
      // early.
      await iter.Run(cancellationToken);
    }
  }
}
