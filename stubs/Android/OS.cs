// Stand-in for the Android host: the main looper (the UI thread's queue, pumped by the host),
// handlers, bundles, the uptime clock and file descriptors.
namespace Android.OS;

/// <summary>
/// A single-thread queue. Whoever pumps it runs its work as the UI thread, with the looper as the
/// SynchronizationContext, so an await in an activity comes back to it.
/// </summary>
public sealed class Looper
{
    public static Looper MainLooper { get; } = new();
    sealed record Entry(long Due, long Order, Action Run, object? Owner);
    readonly object gate = new();
    readonly List<Entry> queue = [];
    long order, lastPost;
    readonly SynchronizationContext context;
    Looper() => context = new LooperContext(this);

    internal void Enqueue(Action run, long delay, object? owner)
    {
        lock (gate)
        {
            queue.Add(new(Environment.TickCount64 + Math.Max(0, delay), order++, run, owner));
            if (delay <= 0) lastPost = Environment.TickCount64;
            Monitor.PulseAll(gate);
        }
    }

    internal void Remove(object owner) { lock (gate) queue.RemoveAll(e => e.Owner == owner); }

    /// <summary>Runs, on the calling thread, every item that is due; returns how many ran.</summary>
    public int RunDue()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        var ran = 0;
        try
        {
            while (true)
            {
                Entry? next;
                lock (gate)
                {
                    next = queue.Where(e => e.Due <= Environment.TickCount64).MinBy(e => (e.Due, e.Order));
                    if (next is null) return ran;
                    queue.Remove(next);
                }
                next.Run();
                ran++;
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    /// <summary>
    /// Pumps until no immediate work (posts and await continuations) has arrived for quiet
    /// milliseconds, or until limit milliseconds have passed. Delayed work runs when due but does
    /// not keep the pump going, so polling loops do not hold it.
    /// </summary>
    public void Pump(int quietMs = 250, int limitMs = 10000)
    {
        var start = Environment.TickCount64;
        while (true)
        {
            RunDue();
            lock (gate)
            {
                var now = Environment.TickCount64;
                var quietUntil = Math.Max(start, lastPost) + quietMs;
                if (now >= start + limitMs || now >= quietUntil && !queue.Any(e => e.Due <= now)) return;
                var wake = queue.Select(e => e.Due).Append(quietUntil).Append(start + limitMs).Min();
                if (wake > now) Monitor.Wait(gate, (int)Math.Min(int.MaxValue, wake - now));
            }
        }
    }

    /// <summary>Pumps until done returns true or the timeout passes; returns done().</summary>
    public bool PumpUntil(Func<bool> done, int timeoutMs = 10000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            RunDue();
            if (done()) return true;
            lock (gate)
            {
                var now = Environment.TickCount64;
                if (now >= end) return done();
                if (!queue.Any(e => e.Due <= now)) Monitor.Wait(gate, (int)Math.Min(50, end - now));
            }
        }
    }

    sealed class LooperContext(Looper looper) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => looper.Enqueue(() => d(state), 0, null);
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
    }
}

public class Handler : Java.Lang.Object
{
    readonly Looper looper;
    public Handler(Looper looper) => this.looper = looper;
    public bool Post(Action action) { looper.Enqueue(action, 0, this); return true; }
    public bool PostDelayed(Action action, long delayMillis) { looper.Enqueue(action, delayMillis, this); return true; }
    /// <summary>With a null token, drops every callback this handler has waiting.</summary>
    public void RemoveCallbacksAndMessages(Java.Lang.Object? token) => looper.Remove(this);
}

public sealed class Bundle : Java.Lang.Object { }

public static class SystemClock
{
    public static long ElapsedRealtime() => Environment.TickCount64;
}

public interface IBinder : IDisposable { }

public enum ParcelFileMode { ReadOnly = 0x10000000 }

public sealed class ParcelFileDescriptor : Java.Lang.Object
{
    ParcelFileDescriptor(string path) => Path = path;
    /// <summary>The file this descriptor is open on.</summary>
    public string Path { get; }
    public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode) =>
        System.IO.File.Exists(file.AbsolutePath) ? new(file.AbsolutePath) : throw new Java.IO.FileNotFoundException(file.AbsolutePath);
}
