/*
 * Measures the total byte size of a named list of local files inside a directory. It supplies
 * ComputeWorker's sizing step through a FileListIterator and adds each listed file's length to the
 * shared Size. That Size becomes the total for ComputeWorker's progress messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;

namespace Melmedex.Application.Azure
{
  public class ComputeFileListSizeWorker : ComputeWorker
  {
    private DirectoryInfo _directory;
    private DateTime? _dateFilter;
    private IEnumerable<Regex> _filters;
    private IEnumerable<Regex> _excludes;
    private bool _recursive;
    private List<string> _fileList;

    protected override async Task InternalComputeDirectorySizeAsync(CancellationToken cancellationToken)
    {
      // Only the directory and the file list reach the iterator.
      Melmedex.Tools.Common.FileListIterator iter = new Melmedex.Tools.Common.FileListIterator(_directory, _fileList);

      iter.DoWork = (f, ct) =>
      {
        // Sums each file's Length into Size, and returns a completed task because no asynchronous
        // work is done.
        Size = this.Size.AddBytes(f.Length);
        return Task.FromResult(0);
      };

      await iter.Run(cancellationToken);
    }

    public ComputeFileListSizeWorker(DirectoryInfo directory, List<string> fileList,
      ThreadReference progressThread, ThreadReference debugThread, Func<string, double, Task> publishState,
      ProgressReportDelegate progressReportFct)
      : base(progressThread, debugThread, publishState, progressReportFct)
    {
      _directory = directory;
      _done = false;
      _progressThread = progressThread;
      _fileList = fileList;
    }
  }
}
