using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BelsaLor;

/// <summary>
/// A Windows waitable timer that wakes the PC from sleep at <see cref="ArmedFor"/> and raises
/// <see cref="Fired"/> (with the time it was armed for), and a power request that holds the PC
/// awake while a pass runs (<see cref="Hold"/> / <see cref="Release"/>).
/// </summary>
public sealed class WakeTimer : IDisposable
{
    private const int ErrorNotSupported = 50;
    private const uint TimerAllAccess = 0x1F0003;
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextVersion = 0, PowerRequestContextSimpleString = 1;

    private readonly SafeWaitHandle _timer;
    private readonly RegisteredWaitHandle _wait;
    private IntPtr _request = IntPtr.Zero;

    /// <summary>Raised on a pool thread when the timer fires; the argument is the time it was
    /// armed for.</summary>
    public event Action<DateTime?>? Fired;

    /// <summary>When the timer is set to fire; null while it is not armed.</summary>
    public DateTime? ArmedFor { get; private set; }

    /// <summary>Whether a power request is holding the PC awake.</summary>
    public bool Holding => _request != IntPtr.Zero;

    public WakeTimer()
    {
        _timer = CreateWaitableTimerExW(IntPtr.Zero, null, 0, TimerAllAccess);
        if (_timer.IsInvalid) throw new InvalidOperationException($"CreateWaitableTimerEx failed (error {Marshal.GetLastPInvokeError()}).");
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = _timer };
        _wait = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
        {
            var at = ArmedFor;
            ArmedFor = null;
            Fired?.Invoke(at);
        }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Sets the timer to wake the PC at <paramref name="when"/>. False, with the Windows
    /// error, when Windows refuses - 50 where this PC cannot wake from a timer.</summary>
    public bool Arm(DateTime when, out int error)
    {
        long due = when.ToUniversalTime().ToFileTimeUtc();
        bool ok = SetWaitableTimer(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, true);
        error = Marshal.GetLastPInvokeError();
        // Windows sets the timer but says it cannot resume the PC with ERROR_NOT_SUPPORTED.
        if (!ok || error == ErrorNotSupported)
        {
            if (ok) CancelWaitableTimer(_timer);
            ArmedFor = null;
            return false;
        }
        error = 0;
        ArmedFor = when;
        return true;
    }

    public void Cancel()
    {
        CancelWaitableTimer(_timer);
        ArmedFor = null;
    }

    /// <summary>Holds the PC awake, giving <paramref name="reason"/> to Windows (powercfg /requests).</summary>
    public bool Hold(string reason)
    {
        if (Holding) return true;
        var context = new ReasonContext { Version = PowerRequestContextVersion, Flags = PowerRequestContextSimpleString, Reason = reason };
        var request = PowerCreateRequest(ref context);
        if (request == IntPtr.Zero || request == new IntPtr(-1)) return false;
        if (!PowerSetRequest(request, PowerRequestSystemRequired))
        {
            CloseHandle(request);
            return false;
        }
        _request = request;
        return true;
    }

    public void Release()
    {
        if (!Holding) return;
        PowerClearRequest(_request, PowerRequestSystemRequired);
        CloseHandle(_request);
        _request = IntPtr.Zero;
    }

    public void Dispose()
    {
        Release();
        Cancel();
        _wait.Unregister(null);
        _timer.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string Reason;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completion, IntPtr arg, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
