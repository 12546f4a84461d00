/*
 * Measures the total byte size of the blobs under a directory prefix that the date filter, include
 * patterns and exclude patterns select. It supplies ComputeWorker's sizing step through a
 * BlobFolderIterator and adds each selected blob's length to the shared Size. ComputeWorker later
 * reports transfer progress against that total.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;
using Microsoft.Azure.Storage.Blob;

namespace Melmedex.Application.Azure
{
  public class ComputeBlobFolderSizeWorker : ComputeWorker
  {
    private CloudBlobContainer _container;
    private DateTime? _dateFilter;
    private IEnumerable<Regex> _filters;
    private IEnumerable<Regex> _excludes;
    private string _dirPrefix;

    public ComputeBlobFolderSizeWorker(CloudBlobContainer container, string dirPrefix,
      DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes,
      ThreadReference progressThread, ThreadReference debugThread, Func<string, double, Task> publishState,
      Func<string, Task> logFct = null,
      ProgressReportDelegate progressReportFct = null)
      : base(progressThread, debugThread, publishState, progressReportFct)
    {
      _dateFilter = dateFilter;
      _filters = filters;
      _excludes = excludes;

      _container = container;
      _dirPrefix = dirPrefix;
      _logFct = logFct;
    }

    protected override async Task InternalComputeDirectorySizeAsync(CancellationToken cancellationToken)
    {
      // Selection by date and by include and exclude patterns is left to the iterator; this worker
      // only sums what it hands back.
      BlobFolderIterator iter =
        new BlobFolderIterator(_container, _dirPrefix, _dateFilter, _filters, _excludes);

      iter.DoWork = (f, ct) =>
      {
        // Size grows blob by blob while the iteration runs, so progress percentages computed
        // meanwhile use a partial total.
        Size = this.Size.AddBytes(f.Properties.Length);
        return Task.FromResult(0);
      };

      await iter.Run(cancellationToken);
    }
  }
}
