using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// Base for local file walks, the twin of the blob iterators. DoWork must be set before Run, and
    /// the counters add up across runs.
    /// </summary>
    public abstract class FileIterator
    {
        public abstract Task Run(CancellationToken ct);

        public Func<FileInfo, CancellationToken, Task> DoWork { get; set; }
        public int ProcessedFileCount { get; set; }
        public int SkippedFileCount { get; set; }
    }

    /// <summary>
    /// Walks every file under a folder, sub-folders included, matching the path relative to the
    /// folder ('/'-separated): files written at or before dateFilter are skipped, no filters means
    /// everything matches, and any exclude overrides an include.
    /// </summary>
    public class DirectoryFileIterator : FileIterator
    {
        private DirectoryInfo _directory;
        private DateTime? _dateFilter;
        private IEnumerable<Regex> _filters;
        private IEnumerable<Regex> _excludes;

        public DirectoryFileIterator(DirectoryInfo directory, DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes)
        {
            _directory = directory;
            _dateFilter = dateFilter;
            _filters = filters;
            _excludes = excludes;
        }

        private bool MatchingFile(string fileName, FileInfo file)
        {
            if (_dateFilter != null && file.LastWriteTimeUtc.CompareTo(_dateFilter.Value) <= 0)
                return false;
            return (!_filters.Any() || _filters.Any(f => f.IsMatch(fileName))) && !_excludes.Any(e => e.IsMatch(fileName));
        }

        public override async Task Run(CancellationToken ct)
        {
            foreach (var file in _directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var relativeName = Path.GetRelativePath(_directory.FullName, file.FullName).Replace(Path.DirectorySeparatorChar, '/');
                if (MatchingFile(relativeName, file))
                {
                    await DoWork(file, ct);
                    ProcessedFileCount++;
                }
                else
                    SkippedFileCount++;
            }
        }
    }

    /// <summary>
    /// Processes only the named files, relative to the folder; missing files count as skipped.
    /// </summary>
    public class FileListIterator : FileIterator
    {
        private DirectoryInfo _directory;
        private List<string> _fileList;

        public FileListIterator(DirectoryInfo directory, List<string> fileList)
        {
            _directory = directory;
            _fileList = fileList;
        }

        public override async Task Run(CancellationToken ct)
        {
            foreach (var fileName in _fileList)
            {
                ct.ThrowIfCancellationRequested();
                var file = new FileInfo(Path.Combine(_directory.FullName, fileName));
                if (file.Exists)
                {
                    await DoWork(file, ct);
                    ProcessedFileCount++;
                }
                else
                    SkippedFileCount++;
            }
        }
    }
}
