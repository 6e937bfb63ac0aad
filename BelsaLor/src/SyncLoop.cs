/*
 * Runs a sync pass on a fixed timer in the background, lets callers start one on demand, and
 * reports whether the loop still looks alive. Each tick of PumpAsync notes a wake from sleep,
 * stamps the heartbeat, logs network changes and asks SyncSchedule whether a pass is due. Timed
 * and manual runs go through RunOnceAsync, where a one-slot semaphore stops passes from
 * overlapping. The heartbeat, _inFlight and _lastCompleted feed IsAlive, ShouldWarnStopped and
 * Until. Start begins the loop and DisposeAsync cancels it.
 */
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace BelsaLor;

public sealed class SignInRequiredException : Exception
{
	public string ProviderId { get; }

	public SignInRequiredException(string providerId, string message) : base(message)
		=> ProviderId = providerId;

	/// <summary>
	/// Adds a full stop when the message lacks end punctuation, so "Token expired" becomes "Token
	/// expired." before the instructions. The raw ProviderId is used when Providers.Find returns
	/// null.
	/// </summary>
	public string LogLine()
	{
		var msg = Message.TrimEnd();
		if (msg.Length > 0 && msg[^1] is not ('!' or '.' or '?'))
			msg += ".";
		var label = Providers.Find(ProviderId)?.Label ?? ProviderId;
		return $"{msg} Open {Product.Current.Name}, go to Settings, and press Sign in on the {label} row.";
	}
}

public sealed class SyncLoop : IAsyncDisposable
{
	/// <summary>
	/// IsAliveAt allows TickGrace between heartbeats while idle and PassCeiling during a pass.
	/// ToastAfter, RepeatAfter and ConfirmFor time the stopped warning.
	/// </summary>
	public static readonly TimeSpan TickGrace = TimeSpan.FromMinutes(2);
	public static readonly TimeSpan PassCeiling = TimeSpan.FromMinutes(15);
	public static readonly TimeSpan ToastAfter = TimeSpan.FromMinutes(5);
	public static readonly TimeSpan RepeatAfter = TimeSpan.FromHours(12);
	public static readonly TimeSpan ConfirmFor = TimeSpan.FromMinutes(1);

	private readonly Func<CancellationToken, Task<InvocationResult>> _run;
	private readonly TimeSpan _tick;
	private readonly DateTime _startedAt;
	private readonly CancellationTokenSource _cts = new();
	/// <summary>
	/// One slot, taken with a zero timeout, so a second caller gets null and does not queue.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	private Task? _pump;
	private DateTime? _lastCompleted;
	private volatile bool _inFlight;

	private DateTime? _resumedAt;

	/// <summary>
	/// The later of construction time and the last wake from sleep, used by SyncSchedule as the
	/// start of its settle wait.
	/// </summary>
	private DateTime SettleFrom
	{
		get
		{
			var pinned = _resumedAt;
			return pinned.HasValue && pinned.Value > _startedAt ? pinned.Value : _startedAt;
		}
	}

	private void StampTick() => Interlocked.Exchange(ref _lastTickUtc, DateTime.UtcNow.Ticks);

	/// <summary>
	/// Turns a local time into UTC ticks, so LastTick gives back the same local time.
	/// </summary>
	internal void StampTick(DateTime localNow)
		=> Interlocked.Exchange(ref _lastTickUtc, DateTime.SpecifyKind(localNow, DateTimeKind.Local).ToUniversalTime().Ticks);

	private readonly Func<bool> _networkUp;
	private bool _offline;

	public event Action<InvocationResult>? PassCompleted;
	public event Action<Exception>? PassFailed;

	public SyncLoop(
		Func<CancellationToken, Task<InvocationResult>>? run = null,
		TimeSpan? tick = null,
		DateTime? startedAt = null,
		Func<bool>? networkUp = null)
	{
		_networkUp = networkUp ?? NetworkUp;
		_run = run ?? (_ => SyncInvocation.RunAsync());
		_tick = tick ?? SyncSchedule.Tick;
		_startedAt = startedAt ?? DateTime.Now;
	}

	public static bool NetworkUp()
	{
		// A failed query counts as network up.
		try { return NetworkInterface.GetIsNetworkAvailable(); }
		catch { return true; }
	}

	/// <summary>
	/// Kept as UTC ticks in a long so Interlocked can read and write it atomically across threads.
	/// </summary>
	private long _lastTickUtc;

	public DateTime LastTick => new DateTime(Interlocked.Read(ref _lastTickUtc),
		DateTimeKind.Utc).ToLocalTime();

	public bool IsAlive(DateTime now)
		=> IsAliveAt(now, LastTick, _pump is { IsCompleted: false }, _inFlight);

	/// <summary>
	/// With no pass running, a heartbeat 3 minutes old exceeds TickGrace (2) and gives false.
	/// During a pass it may be up to 15 minutes old. A heartbeat later than now counts as alive.
	/// </summary>
	public static bool IsAliveAt(DateTime now, DateTime lastTick, bool pumpRunning, bool inFlight = false)
	{
		if (!pumpRunning) return false;
		if (lastTick == default) return true;
		if (lastTick > now) return true;
		return now - lastTick <= (inFlight ? PassCeiling : TickGrace);
	}

	private DateTime _staleTick;
	private DateTime? _staleSince;
	private DateTime _lastWatch;

	/// <summary>
	/// The stale window restarts when the heartbeat changed, on the first call, after a gap longer
	/// than ResumeGap or when the clock went back. A warning therefore needs the same stale
	/// heartbeat seen across ConfirmFor.
	/// </summary>
	public bool ShouldWarnStopped(DateTime now, DateTime? lastWarned)
	{
		var tick = LastTick;
		if (tick != _staleTick || _lastWatch == default || now - _lastWatch > SyncSchedule.ResumeGap || now < _lastWatch)
		{
			_staleTick = tick;
			_staleSince = now;
		}
		_lastWatch = now;
		return ShouldWarnStoppedAt(now, tick, _inFlight, lastWarned, _staleSince);
	}

	/// <summary>
	/// A heartbeat 6 minutes old, no pass running, no earlier warning and staleSince 2 minutes ago
	/// gives true. A warning 1 hour ago blocks it until 12 hours have passed.
	/// </summary>
	public static bool ShouldWarnStoppedAt(DateTime now, DateTime lastTick, bool inFlight,
		DateTime? lastWarned, DateTime? staleSince = null)
	{
		if (lastTick == default) return false;
		if (lastTick > now) return false;
		if (now - lastTick <= (inFlight ? PassCeiling : ToastAfter)) return false;
		if (lastWarned.HasValue && lastWarned.Value <= now && now - lastWarned.Value < RepeatAfter) return false;
		if (staleSince.HasValue && now - staleSince.Value < ConfirmFor) return false;
		return true;
	}

	public DateTime? LastCompleted => _lastCompleted;

	public TimeSpan Until(DateTime now) => SyncSchedule.Until(now, SettleFrom, _lastCompleted);

	public void Start()
	{
		// Later calls do nothing while _pump is set.
		if (_pump is not null) return;
		_pump = Task.Run(PumpAsync);
	}

	private async Task PumpAsync()
	{
		var ct = _cts.Token;
		using var clock = new PeriodicTimer(_tick);

		while (!ct.IsCancellationRequested)
		{
			try
			{
				var now = DateTime.Now;
				var lastTick = LastTick;
				// Checked before StampTick, since stamping first would hide the gap.
				if (SyncSchedule.Resumed(now, lastTick))
				{
					_resumedAt = now;
					Logger.Log($"Resumed after {(now - lastTick).TotalMinutes:0} minutes without a tick "
						 + $"(this PC was asleep); waiting {SyncSchedule.Settle.TotalSeconds:0} s for the "
						 + "network before the next pass.");
				}

				StampTick();

				// Cancellation is rethrown so the outer catch ends the loop. Other errors are
				// reported and the loop waits for the next tick.
				try
				{
					var networkUp = _networkUp();
					if (!networkUp && !_offline)
					{
						_offline = true;
						Logger.Log("No network connection - syncing waits until one is back.");
					}
					else if (networkUp && _offline)
					{
						_offline = false;
						Logger.Log("Network connection is back.");
					}

					if (SyncSchedule.IsDue(now, SettleFrom, _lastCompleted, _inFlight, networkUp))
						await RunOnceAsync(ct);
				}
				catch (OperationCanceledException) { throw; }
				catch (Exception ex) { PassFailed?.Invoke(ex); }

				// Cancelling ct throws here, and the outer catch ends the loop.
				if (!await clock.WaitForNextTickAsync(ct)) break;
			}
			catch (OperationCanceledException) { break; }
			catch (Exception ex) { PassFailed?.Invoke(ex); }
		}
	}

	public Task<InvocationResult?> RunNowAsync() => RunOnceAsync(_cts.Token);

	/// <summary>
	/// Both flags false takes the same path as the parameterless overload.
	/// </summary>
	public Task<InvocationResult?> RunNowAsync(bool forceRewrite = false, bool ignoreRateLimit = false)
		=> forceRewrite || ignoreRateLimit
			? RunOnceAsync(_cts.Token, _ => SyncInvocation.RunAsync(forceRewrite, ignoreRateLimit: ignoreRateLimit))
			: RunOnceAsync(_cts.Token);

	private async Task<InvocationResult?> RunOnceAsync(
		CancellationToken ct,
		Func<CancellationToken, Task<InvocationResult>>? runOverride = null)
	{
		// Returns null without waiting when a pass already holds the gate. Cancellation or a
		// failure also gives null.
		if (!await _gate.WaitAsync(0, CancellationToken.None)) return null;
		_inFlight = true;
		try
		{
			var result = await (runOverride ?? _run)(ct);
			PassCompleted?.Invoke(result);
			return result;
		}
		catch (OperationCanceledException) { return null; }
		catch (Exception ex)
		{
			PassFailed?.Invoke(ex);
			return null;
		}
		finally
		{
			// Runs on success and failure alike, so a failed pass still updates the completion
			// time used by the schedule.
			_lastCompleted = DateTime.Now;
			StampTick();
			_inFlight = false;
			_gate.Release();
		}
	}

	public async ValueTask DisposeAsync()
	{
		_cts.Cancel();
		if (_pump is not null)
		{
			// Waits at most 2 seconds. A timeout or a fault from the pump is swallowed.
			try { await _pump.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
			catch { }
			_pump = null;
		}
		_cts.Dispose();
		// A pass that outlived the wait still holds the gate and releases it in its finally.
		if (await _gate.WaitAsync(0).ConfigureAwait(false)) _gate.Dispose();
	}
}
