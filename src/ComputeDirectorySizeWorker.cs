/*
 * Measures the total byte size of the local files in a directory that the date filter, include
 * patterns and exclude patterns select. It supplies ComputeWorker's sizing step through a
 * DirectoryFileIterator and adds each file's length to the shared Size. ComputeWorker uses that
 * Size as the total when it reports progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Azure
{
  public class ComputeDirectorySizeWorker : ComputeWorker
  {
    private DirectoryInfo _directory;
    private DateTime? _dateFilter;
    private IEnumerable<Regex> _filters;
    private IEnumerable<Regex> _excludes;

    protected override async Task InternalComputeDirectorySizeAsync(CancellationToken cancellationToken)
    {
      Melmedex.Tools.Common.DirectoryFileIterator iter =
        new Melmedex.Tools.Common.DirectoryFileIterator(_directory, _dateFilter, _filters, _excludes);

      // Each visited FileInfo contributes its Length in bytes, and the callback returns a
      // completed task because no asynchronous work is done.
      iter.DoWork = (f, ct) =>
      {
        Size = this.Size.AddBytes(f.Length);
        return Task.FromResult(0);
      };

      await iter.Run(cancellationToken);
    }

    public ComputeDirectorySizeWorker(DirectoryInfo directory,
      DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes,
      ThreadReference progressThread, ThreadReference debugThread, Func<string, double, Task> publishState,
      ProgressReportDelegate progressReportFct)
      : base(progressThread, debugThread, publishState, progressReportFct)
    {
      // Stores the selection settings for the iterator that InternalComputeDirectorySizeAsync
      // creates after Start.
      _directory = directory;
      _dateFilter = dateFilter;
      _filters = filters;
      _excludes = excludes;
      _done = false;
      _progressThread = progressThread;
    }
  }
}
