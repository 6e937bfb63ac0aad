using System.Windows.Threading;

namespace BelsaLor.App;

/// <summary>Hands the current sync progress line to a display callback twice a second until disposed.</summary>
sealed class SyncProgressTicker : IDisposable
{
    private readonly DispatcherTimer _timer;

    public SyncProgressTicker(Action<string> show)
    {
        // DispatcherTimer ticks on the thread that created it, so show may touch UI directly;
        // construct on the UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) =>
        {
            // No current progress means nothing is shown; the last line stays.
            SyncProgressState? p = SyncProgress.Current;
            if (p is not null)
            {
                show(p.Line);
            }
        };
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();
}
