using System;
using System.Threading;

namespace BelsaLor;

/// <summary>
/// One lock per provider, not one for the whole app: the Outlook pass and the Google pass are independent
/// of each other, and a slow call must not be allowed to hold up a different provider entirely.
/// </summary>
public sealed class SyncLock : IDisposable
{
    /// <summary>
    /// How long a run waits for another run of the same provider to finish before reporting busy.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

    private readonly ManualResetEventSlim? _release;
    private readonly Thread? _holder;
    private readonly bool _held;

    public bool Acquired => _held;

    private SyncLock(bool held, Thread? holder, ManualResetEventSlim? release)
    {
        _held = held;
        _holder = holder;
        _release = release;
    }

    public static string NameFor(string provider) =>
        StableName.For(Product.Current.Name + "Pass_" + provider);

    /// <summary>
    /// Claims a provider's lock, waiting up to <see cref="Wait"/> for the run that already has it to finish.
    /// If the lock cannot be obtained within that, <see cref="Acquired"/> is false and the caller reports
    /// busy, assuming the other run is covering it.
    ///
    /// <para>A Mutex must be released by the same thread that acquired it, so the whole
    /// acquire-hold-release cycle runs on one dedicated thread that stays blocked until
    /// <see cref="Dispose"/>.</para>
    /// </summary>
    public static SyncLock TryAcquire(string provider)
    {
        // The event is what keeps the holder thread waiting; Dispose sets it and disposes it.
        var release = new ManualResetEventSlim(false);
        var acquired = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(delegate()
        {
            Mutex? mutex = null;
            try
            {
                // A named Mutex is shared between processes, so a timed run and the window exclude
                // each other per provider.
                mutex = new Mutex(false, NameFor(provider));
                bool got;
                try
                {
                    got = mutex.WaitOne(Wait);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned Mutex is still owned after the wait, so it counts as acquired.
                    got = true;
                }

                // The result is set before holding starts, so the caller never waits longer than
                // the lock wait.
                acquired.TrySetResult(got);
                if (!got)
                {
                    return;
                }

                // Hold on the same thread that created and waited on the Mutex until Dispose().
                release.Wait();
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                    // release fault
                }
            }
            catch
            {
                // create/wait faults: proceed as if held rather than stop the sync
                acquired.TrySetResult(true);
            }
            finally
            {
                mutex?.Dispose();
            }
        })
        {
            // A background thread cannot keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = Product.Current.Name + " lock (" + provider + ")",
        };
        thread.Start();

        bool held;
        try
        {
            // Blocks the calling thread for up to about the lock wait while the holder thread
            // reports back.
            held = acquired.Task.GetAwaiter().GetResult();
        }
        catch
        {
            // Any failure counts as held, so a lock fault never stops a sync.
            held = true;
        }

        return new SyncLock(held, thread, release);
    }

    /// <summary>
    /// Lets the holding thread release the Mutex (it has been blocked since <see cref="TryAcquire(string)"/>;
    /// the Mutex is never released from this thread).
    /// </summary>
    public void Dispose()
    {
        try
        {
            _release?.Set();
            // Only dispose the event once the holder thread has exited, so it is never disposed
            // underneath a thread still waiting on it.
            if (_holder == null || _holder.Join(System.TimeSpan.FromSeconds(2)))
            {
                _release?.Dispose();
            }
        }
        catch
        {
            // A stuck holder just means the next wait for this provider times out.
        }
    }
}
