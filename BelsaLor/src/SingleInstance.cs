namespace BelsaLor;

/// <summary>
/// Single-instance guard for the tray app: only one copy of the menu is allowed at a time.
///
/// Mutex name: derived from the install folder, so two copies of BelsaLor in different
/// folders do not collide with each other.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // Local\ names (see StableName.For), so every process in the interactive session
    // sees the same mutex and wait handles.
    public static string InstancePrefix => Product.Current.Name + "App";
    public static string WakePrefix => Product.Current.Name + "AppWake";
    public static string QuitPrefix => Product.Current.Name + "AppQuit";
    public static string InstanceName => StableName.For(InstancePrefix);
    public static string WakeName => StableName.For(WakePrefix);
    public static string QuitName => StableName.For(QuitPrefix);
    public const string ExitFlag = "--exit";

    private readonly Mutex _mx;
    private readonly bool _held;
    private EventWaitHandle? _wake;
    private EventWaitHandle? _quit;
    private ManualResetEventSlim? _stop;
    private Thread? _listener;

    public bool IsFirst { get; }

    /// <summary>
    /// IsFirst simply mirrors whether this process got the mutex.
    /// </summary>
    private SingleInstance(Mutex mx, bool held) { _mx = mx; _held = held; IsFirst = held; }

    /// <summary>Acquire the mutex. IsFirst is true if it was free (we are the only instance).</summary>
    public static SingleInstance Acquire()
    {
        Mutex? mx = null;
        try
        {
            mx = new Mutex(false, InstanceName);
            bool held;
            try { held = mx.WaitOne(0); }
            catch (AbandonedMutexException) { held = true; } // previous instance died - take over
            return new SingleInstance(mx, held);
        }
        catch
        {
            mx?.Dispose();   // do not leak it
            // A null mutex with held=true: this copy runs as first, and Dispose skips the release
            // through the null checks.
            return new SingleInstance(null!, true); // mutex unavailable - fail open, keep running
        }
    }

    /// <summary>
    /// Start the listener: one helper thread waiting on the wake handle and, when asked for,
    /// the quit handle.
    /// </summary>
    public void ListenForWake(Action onWake, Action? onQuit = null)
    {
        // Only the mutex owner listens, and only once; a second call keeps the first thread.
        if (!IsFirst || _listener != null) return;
        try { _wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeName); }
        catch { return; }

        if (onQuit != null)
        {
            // The quit handle is created only when a handler is given, so QuitExistingAndWait can
            // only signal a tray that asked for it.
            try { _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName); }
            catch { _quit = null; }   // wake still works without it
        }

        _stop = new ManualResetEventSlim(false);

        // Wake and quit share ONE handle array and ONE helper thread.
        var handles = new List<WaitHandle> { _wake };
        var actions = new List<Action> { onWake };
        if (_quit != null) { handles.Add(_quit); actions.Add(onQuit!); }
        // The stop handle goes last so its index equals a.Length and ends the loop; with quit
        // present it is index 2, otherwise 1.
        handles.Add(_stop.WaitHandle);
        var h = handles.ToArray();
        var a = actions.ToArray();
        _listener = new Thread(() =>
        {
            int i;
            while ((i = WaitHandle.WaitAny(h)) < a.Length)   // an index BELOW the action count is a real signal
                                                              // (the stop handle sits at the END and is set at shutdown)
            {
                try { a[i](); } catch { /* a handler must not kill the listener */ }
            }
        }) { IsBackground = true, Name = Product.Current.Name + " wake listener" };
        _listener.Start();
    }

    /// <summary>Signal the already-running instance to wake. True if the signal was sent.</summary>
    public static bool WakeExisting()
    {
        // Opening a named wait handle is Windows-only.
        if (!OperatingSystem.IsWindows()) return false;
        // False when no first instance has created the handle, for example before ListenForWake
        // ran.
        try { if (EventWaitHandle.TryOpenExisting(WakeName, out var e)) { using (e) { e.Set(); return true; } } }
        catch { }
        return false;
    }

    /// <summary>Is a BelsaLor process running in this session?</summary>
    public static bool IsRunning()
    {
        // Opening the mutex only tests whether it exists; its owner is untouched.
        try { if (Mutex.TryOpenExisting(InstanceName, out var m)) { m.Dispose(); return true; } }
        catch { }
        return false;
    }

    /// <summary>
    /// Ask the running tray to exit, and wait (bounded) until it has. Returns true when nothing is
    /// running at the end.
    /// </summary>
    public static bool QuitExistingAndWait(TimeSpan timeout)
    {
        if (!IsRunning()) return true;
        if (OperatingSystem.IsWindows())
        {
            // Checks every 200 ms until the mutex is gone, so a tray without a quit handle just
            // times out and returns false.
            try { if (EventWaitHandle.TryOpenExisting(QuitName, out var e)) { using (e) { e.Set(); } } }
            catch { }
        }

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!IsRunning()) return true;
            Thread.Sleep(200);
        }
        return !IsRunning();
    }

    public void Dispose()
    {
        // The join is bounded at one second so a hung handler cannot block shutdown; the handles
        // are disposed either way.
        try { _stop?.Set(); _listener?.Join(TimeSpan.FromSeconds(1)); } catch { }
        _stop?.Dispose();
        _wake?.Dispose();
        _quit?.Dispose();
        // Released only when held; releasing a mutex this thread does not own throws, which is
        // swallowed.
        try { if (_held) _mx?.ReleaseMutex(); } catch { }
        _mx?.Dispose();
    }
}
