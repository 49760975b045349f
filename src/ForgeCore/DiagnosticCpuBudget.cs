/*
 * Meters CPU time that diagnostic work spends against a per-frame tick limit, on the thread that
 * built the instance. Reservations nest as a stack of ids and owner labels. Each charge credits
 * the ticks since a shared checkpoint to the innermost owner, adding them to the frame's spent
 * ticks and to lifetime per-owner totals. A new frame, from BeginFrame or pulled from a frame
 * source, resets spent ticks only while no reservation is open. Refused or wrong-thread work
 * counts as dropped.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ForgeCore;

public readonly record struct DiagnosticBudgetSnapshot(long Frame, long LimitTicks, long MeasuredTicks, long MaximumFrameTicks, long MaximumStepTicks, long Dropped, long OverrunFrames, long BudgetHits)
{
    public bool Incomplete => Dropped != 0 || OverrunFrames != 0;
}

public sealed class DiagnosticCpuBudget
{
	/// <summary>
	/// Frequency / 500 is two milliseconds of ticks. For example, 10,000,000 Hz gives a limit of
	/// 20,000, and Math.Max keeps the limit at least one tick on a coarse clock.
	/// </summary>
	public static DiagnosticCpuBudget Shared { get; } = new(System.Diagnostics.Stopwatch.GetTimestamp, Math.Max(1, System.Diagnostics.Stopwatch.Frequency / 500));
	private static readonly ConcurrentDictionary<(string File, string Member), string> OwnerLabels = new();
	private readonly Func<long> clock;
	private readonly long limit;
	private readonly object gate = new();
	/// <summary>
	/// Captured at construction, and only this thread can start frames, get live reservations or
	/// see CanContinue return true.
	/// </summary>
	private readonly int thread = Environment.CurrentManagedThreadId;
	private Func<long>? nativeFrame;
	/// <summary>
	/// A current value of 0 means no reservation is open, and sequence hands out ids from 1 upward.
	/// Starting frame at long.MinValue lets any first frame number through.
	/// </summary>
	private long frame = long.MinValue, spent, checkpoint, sequence, current, total;
	private long maximumFrame, maximumStep, dropped, overruns, hits;
	private bool overrun, hit;
	private string currentOwner = "", stepOwner = "";
	private readonly Stack<string> ownerStack = new();
	private readonly Dictionary<string, long> owners = new();
	public DiagnosticCpuBudget(Func<long> clock, long limitTicks)
	{
		this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
		if (limitTicks <= 0) throw new ArgumentOutOfRangeException(nameof(limitTicks));
		limit = limitTicks;
	}

	public void SetFrameSource(Func<long> readFrame) => nativeFrame = readFrame;
	private void RefreshFrame()
	{
		// Pulls a new frame only between reservations, so an open reservation never straddles
		// frames.
		if (nativeFrame is not null && Environment.CurrentManagedThreadId == thread && current == 0) BeginFrame(nativeFrame());
	}

	public void BeginFrame(long nativeFrame)
	{
		if (Environment.CurrentManagedThreadId != thread) return;
		lock (gate)
		{
			// Frame numbers must rise. A repeated or older number, or a call during a reservation,
			// keeps the current frame's spent ticks.
			if (nativeFrame <= frame || current != 0) return;
			frame = nativeFrame;
			spent = 0;
			overrun = hit = false;
		}
	}

    public bool CanContinue { get { lock (gate) { RefreshFrame(); if (Used() >= limit) { Hit(); return false; } return Environment.CurrentManagedThreadId == thread; } } }
	/// <summary>
	/// Adds the uncharged time since the checkpoint while a reservation is open, and a clock that
	/// steps backwards adds nothing.
	/// </summary>
	private long Used() => spent + (current == 0 ? 0 : Math.Max(0, clock() - checkpoint));

	/// <summary>
	/// This is true below five eighths of the limit. With a limit of 20,000, limit * 3 / 8 is
	/// 7,500, so the threshold is 12,500.
	/// </summary>
	public bool HasCooperativeTime { get { lock (gate) { RefreshFrame(); return Environment.CurrentManagedThreadId == thread && Used() < limit - limit * 3 / 8; } } }

	public bool TryReserve(out DiagnosticReservation reservation, [CallerFilePath] string file = "", [CallerMemberName] string member = "") => TryReserveFor(Owner(file, member), out reservation);
	public bool TryReserveFor(string owner, out DiagnosticReservation reservation)
	{
		lock (gate)
		{
			RefreshFrame();
			if (Environment.CurrentManagedThreadId != thread || Used() >= limit)
			{
				Hit();
				dropped++;
				reservation = default;
				return false;
			}
			reservation = Reserve(owner);
			return true;
		}
	}

	public DiagnosticReservation MeasureRequired([CallerFilePath] string file = "", [CallerMemberName] string member = "")
	{
		lock (gate)
		{
			RefreshFrame();
			// Over-budget work on the owner thread still gets a live reservation so it is
			// measured. Only another thread is refused.
			if (Environment.CurrentManagedThreadId != thread) { dropped++; return default; }
			if (Used() >= limit) Hit();
			return Reserve(Owner(file, member));
		}
	}

	/// <summary>
	/// Labels are cached per call site. A path "/src/Loop.cs" with member "Tick" gives "Loop.Tick",
	/// and an empty path gives "unknown.Tick".
	/// </summary>
	private static string Owner(string file, string member) => OwnerLabels.GetOrAdd((file, member), key => (key.File.Length == 0 ? "unknown" : Path.GetFileNameWithoutExtension(key.File)) + "." + key.Member);
	private DiagnosticReservation Reserve(string owner)
	{
		long started = clock();
		// Only the outermost reservation resets the checkpoint, so time before a nested one opens
		// is still charged.
		if (current == 0) checkpoint = started;
		long parent = current;
		current = ++sequence;
		currentOwner = owner;
		ownerStack.Push(owner);
		return new(this, current, parent, started);
	}

    public string MaximumStepOwner { get { lock (gate) return stepOwner; } }
    /// <summary>
    /// Converts ticks with Stopwatch.Frequency whatever clock was injected. For example, 15,000
    /// ticks at 10,000,000 Hz prints "1.5".
    /// </summary>
    public string TopOwners(int count) { lock (gate) return string.Join(",", owners.OrderByDescending(pair => pair.Value).Take(count).Select(pair => pair.Key + "=" + (pair.Value * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))); }

	public void Charge(long ticks)
	{
		if (ticks < 0) throw new ArgumentOutOfRangeException(nameof(ticks));
		lock (gate)
		{
			if (current != 0) return;
			Account(ticks, "DiagnosticCpuBudget.Charge");
            if (ticks > maximumStep) { maximumStep = ticks; stepOwner = "DiagnosticCpuBudget.Charge"; }
		}
	}

	private void Account(long ticks, string owner)
	{
		owners.TryGetValue(owner, out long existing); owners[owner] = existing + ticks;
		spent += ticks; total += ticks; maximumFrame = Math.Max(maximumFrame, spent);
		if (spent >= limit) Hit();
		// A hit fires at exactly the limit, but an overrun needs more than the limit and is
		// counted once per frame.
		if (spent > limit && !overrun) { overrun = true; overruns++; }
	}
	private void Hit()
	{
		if (!hit) { hit = true; hits++; }
	}
	internal void Charge(long id, long started, long parent, bool release)
	{
		lock (gate)
		{
			// Only the innermost reservation can charge or release. A default reservation's id of
			// 0, a released id or an outer reservation disposed early is ignored.
			if (current != id || id == 0) return;
			long now = clock();
			// Moving the checkpoint afterwards stops the same interval being charged twice.
			Account(Math.Max(0, now - checkpoint), currentOwner);
			checkpoint = now;
			// The step spans the whole reservation including nested work, so it can exceed what
			// its owner was charged.
			long step = Math.Max(0, now - started);
			if (step > maximumStep) { maximumStep = step; stepOwner = currentOwner; }
			if (release) { current = parent; if (ownerStack.Count != 0) ownerStack.Pop(); currentOwner = ownerStack.Count == 0 ? "" : ownerStack.Peek(); }
		}
	}
    public DiagnosticBudgetSnapshot Snapshot { get { lock (gate) return new(frame, limit, total, maximumFrame, maximumStep, dropped, overruns, hits); } }
}

public struct DiagnosticReservation : IDisposable
{
	private DiagnosticCpuBudget? budget;
	private readonly long id, parent, started;
	internal DiagnosticReservation(DiagnosticCpuBudget budget, long id, long parent, long started) { this.budget=budget; this.id=id; this.parent=parent; this.started=started; }
	public bool CanContinue => budget?.CanContinue ?? false;
	public void Charge() => budget?.Charge(id, started, parent, false);
	/// <summary>
	/// Ids are never reused, so after release any copy's later calls fail the current-id check.
	/// </summary>
	public void Dispose() { budget?.Charge(id, started, parent, true); budget = null; }
}
