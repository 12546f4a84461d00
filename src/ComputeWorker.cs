/*
 * Runs a size computation on a separate thread and reports transfer progress against the computed
 * total. Start launches the subclass's InternalComputeDirectorySizeAsync, which accumulates Size.
 * SendProgressInfo turns a transferred byte count into a per-mille figure and publishes it to the
 * monitor, the state callback and the report callback. Stop publishes completion and mutes any
 * further progress. Dispose cancels the computation and waits for the thread to finish.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;

namespace Melmedex.Application.Azure
{
  public abstract class ComputeWorker : IDisposable
  {
    /// <summary>
    /// Last per-mille value published; -1 forces publishing on the first call.
    /// </summary>
    protected int _previousPct = -1;
    /// <summary>
    /// Last per-mille value logged. Starting at -1 means the first log happens only once progress
    /// reaches 99 per mille.
    /// </summary>
    protected int _previousPctMain = -1;
    protected string _previousTxt = "";
    protected Thread _taskThread;
    protected CancellationTokenSource _tokenSource;
    protected bool _done;
    protected ThreadReference _progressThread;
    protected Func<string, double, Task> _publishState;
    protected ThreadReference _debugThread;
    protected bool _ended;
    protected Stopwatch _totalTime = new Stopwatch();
    protected Func<string, Task> _logFct;

    public delegate void ProgressReportDelegate(DateTime date, ByteSize transferred, ByteSize total);

    protected ProgressReportDelegate _progressReportFct;

    /// <summary>
    /// Lock shared by SendProgressInfo and Stop, so a progress message cannot interleave with the
    /// final one.
    /// </summary>
    protected object _sendKey = new object();

    protected abstract Task InternalComputeDirectorySizeAsync(CancellationToken ct);

    public ComputeWorker(ThreadReference progressThread, ThreadReference debugThread,
      Func<string, double, Task> publishState, ProgressReportDelegate progressReportFct)
    {
      _progressThread = progressThread;
      _publishState = publishState;
      _debugThread = debugThread;
      _progressReportFct = progressReportFct;
    }

    public void Start()
    {
      _ended = false;
      _tokenSource = new CancellationTokenSource();
      var ct = _tokenSource.Token;

      PublishProgressMessage(0, "starting...");
      _totalTime.Start();

      _taskThread = new Thread(() =>
      {
        // The thread only starts the async computation and can exit at its first await. The
        // continuation sets _done whether the task completes, faults or is cancelled.
        this.InternalComputeDirectorySizeAsync(ct).ContinueWith(task => { _done = true; });
      });

      _taskThread.Start();
    }

    public void Stop(ByteSize transferred)
    {
      lock (_sendKey)
      {
        _ended = true;
        _totalTime.Stop();

        var rate = new TransferRate(transferred, _totalTime.ElapsedMilliseconds);
        // Reports 1000 per mille, which is 100 %, with the average rate over the whole stopwatch
        // time.
        PublishProgressMessage(1000, string.Format("100 % done ({0} at {1})", transferred, rate));

        _progressReportFct?.Invoke(DateTime.UtcNow, transferred, Size);
      }
    }

    public void SendProgressInfo(long transferred)
    {
      lock (_sendKey)
      {
        // After Stop, late progress calls are dropped so they cannot overwrite the final message.
        if (_ended)
          return;

        ByteSize transferredFileSize = new ByteSize(transferred);
        var rate = new TransferRate(transferredFileSize, _totalTime.ElapsedMilliseconds);

        int pct;
        string totaltxt = "";
        ByteSize totalSize = this.Size;
        if (this.Size < transferredFileSize)
        {
          // When more was transferred than Size counted, progress is capped at 1000 and the
          // transferred amount is shown as the total.
          pct = 1000;
          totaltxt = transferredFileSize.ToString();
          totalSize = transferredFileSize;
        }
        else if (this.Size.Equals(new ByteSize(0)))
        {
          pct = 0;
        }
        else
        {
          // Per mille of Size. For 250 bytes of 1000 this gives round(250000 / 1000) = 250, shown
          // as "25 % done".
          pct = (int) Math.Round((transferredFileSize.Bytes * 1000.0) / this.Size.Bytes);
        }

        if (string.IsNullOrEmpty(totaltxt))
        {
          totaltxt = this.Size.ToString();
          totalSize = this.Size;
        }

        var txt = string.Format("{0} % done ({1} /{2}, {3})", pct / 10f, transferredFileSize, totaltxt, rate);

        // The debug log and _logFct are fed only when progress has moved by 100 per mille (ten
        // percentage points) since the last log.
        if (Math.Abs(pct - _previousPctMain) >= 100)
        {
          if (_debugThread != null)
          {
            Melmedex.Monitoring.Core.Monitor.Instance?.LogDebugMessageAsync(_debugThread, txt);
          }

          _logFct?.Invoke(txt);

          _previousPctMain = pct;
        }

        // The monitor and callbacks are fed on every change of the per-mille value, and repeats of
        // the same value are skipped.
        if (pct != _previousPct)
        {
          _previousPct = pct;
          _previousTxt = txt;
          PublishProgressMessage(pct, txt);
          _progressReportFct?.Invoke(DateTime.UtcNow, transferredFileSize, totalSize);
        }
      }
    }

    private void PublishProgressMessage(int pct, string txt)
    {
      var progress = new ProgressMessage()
      {
        CurrentValue = pct / 10f,
        MinValue = 0,
        MaxValue = 100,
        Message = txt,
      };

      if (_progressThread != null)
        Melmedex.Monitoring.Core.Monitor.InstancePublishMessageAsync(_progressThread, progress);
      _publishState?.Invoke(txt, progress.CurrentValue);
    }

    /// <summary>
    /// Running total in bytes, built up by the subclass and used as the 100 % mark for progress.
    /// </summary>
    public ByteSize Size
    {
      get;
      set;
    }

    public void Dispose()
    {
      // Cancels first so that Join below does not wait for a full run of the computation.
      if (_tokenSource != null)
        _tokenSource.Cancel();
      if (_taskThread != null && _taskThread.IsAlive)
        _taskThread.Join();
      if (_tokenSource != null)
        _tokenSource.Dispose();
    }
  }
}
