// The host's main (UI) thread, standing in for the WinUI DispatcherQueue of the Windows head
// (Alratra.Hub/src/WinUI/Program.cs): one thread runs queued work in order, delayed work when it
// is due, and frames at a fixed rate; its SynchronizationContext makes awaits resume on it.
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Alratra.Host;

/// <summary>One thread that runs posted work in order, delayed work when due, and nothing else.</summary>
public sealed class MainLoop : IDisposable
{
    private readonly object _gate = new();   // Monitor.Wait/Pulse need a plain object
    private readonly Queue<Action> _queue = new();
    private readonly PriorityQueue<Action, (long Due, long Seq)> _timed = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Thread _thread;
    private long _seq;
    private bool _stopping;

    public MainLoop(string name = "main")
    {
        SynchronizationContext = new MainLoopSynchronizationContext(this);
        Dispatcher = new MainLoopDispatcher(this);
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    /// <summary>The loop's thread.</summary>
    public Thread Thread => _thread;

    /// <summary>Whether the calling code runs on the loop's thread.</summary>
    public bool IsCurrent => Thread.CurrentThread == _thread;

    /// <summary>The context installed on the loop's thread: awaits there resume on the loop.</summary>
    public SynchronizationContext SynchronizationContext { get; }

    /// <summary>The MAUI dispatcher of the loop's thread.</summary>
    public MainLoopDispatcher Dispatcher { get; }

    /// <summary>Time since the loop was made.</summary>
    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>
    /// Raised (on the loop) for an exception that escaped posted work; the work after it still runs.
    /// When nobody listens, the exception is written to standard error.
    /// </summary>
    public event Action<Exception>? UnhandledException;

    /// <summary>Queues work to run on the loop after the work already queued.</summary>
    public void Post(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (_gate)
        {
            if (_stopping) return;
            _queue.Enqueue(work);
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Queues work to run on the loop once the delay has passed.</summary>
    public void PostDelayed(TimeSpan delay, Action work)
    {
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        PostAt(_clock.Elapsed + delay, work);
    }

    /// <summary>Queues work to run on the loop at a time on the loop's clock (<see cref="Elapsed"/>).</summary>
    public void PostAt(TimeSpan due, Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (_gate)
        {
            if (_stopping) return;
            _timed.Enqueue(work, (due.Ticks, _seq++));
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Runs <paramref name="onFrame"/> on the loop at a fixed rate until the returned handle is
    /// disposed; a late frame is not made up for.
    /// </summary>
    public IDisposable StartFrames(TimeSpan period, Action onFrame)
    {
        var frames = new FrameClock(this, period, onFrame);
        frames.Schedule(_clock.Elapsed + period);
        return frames;
    }

    /// <summary>Runs work on the loop and waits for it (inline when already on the loop).</summary>
    public void Invoke(Action work) => Invoke<object?>(() => { work(); return null; });

    /// <summary>Runs work on the loop and waits for its result (inline when already on the loop).</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsCurrent) return work();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        while (!done.Wait(100))
        {
            if (_stopping && !_thread.IsAlive) throw new ObjectDisposedException(nameof(MainLoop));
        }
        error?.Throw();
        return result;
    }

    /// <summary>Starts asynchronous work on the loop; its awaits resume on the loop.</summary>
    public Task RunAsync(Func<Task> work) => RunAsync<object?>(async () => { await work(); return null; });

    /// <summary>Starts asynchronous work on the loop; its awaits resume on the loop.</summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            try { result.TrySetResult(await work()); }
            catch (Exception ex) { result.TrySetException(ex); }
        });
        return result.Task;
    }

    /// <summary>Stops the loop after the work it is running; queued work is dropped.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _stopping = true;
            _queue.Clear();
            _timed.Clear();
            Monitor.PulseAll(_gate);
        }
        if (!IsCurrent) _thread.Join(TimeSpan.FromSeconds(5));
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        while (true)
        {
            Action work;
            lock (_gate)
            {
                while (true)
                {
                    if (_stopping) return;
                    long now = _clock.Elapsed.Ticks;
                    while (_timed.TryPeek(out _, out var when) && when.Due <= now)
                    {
                        _queue.Enqueue(_timed.Dequeue());
                    }
                    if (_queue.Count > 0) break;
                    if (_timed.TryPeek(out _, out var next))
                    {
                        // Round up, so the wait never ends just before the work is due.
                        int ms = (int)Math.Min(int.MaxValue, (next.Due - now + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond);
                        Monitor.Wait(_gate, Math.Max(1, ms));
                    }
                    else
                    {
                        Monitor.Wait(_gate);
                    }
                }
                work = _queue.Dequeue();
            }
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }
    }

    internal void Report(Exception ex)
    {
        if (UnhandledException is { } handlers)
        {
            try { handlers(ex); return; }
            catch (Exception inner) { ex = new AggregateException(ex, inner); }
        }
        Console.Error.WriteLine($"main loop: unhandled exception: {ex}");
    }

    private sealed class FrameClock(MainLoop loop, TimeSpan period, Action onFrame) : IDisposable
    {
        private volatile bool _stopped;

        public void Schedule(TimeSpan due) => loop.PostAt(due, () => Tick(due));

        public void Dispose() => _stopped = true;

        private void Tick(TimeSpan due)
        {
            if (_stopped) return;
            var next = due + period;
            var now = loop.Elapsed;
            if (next <= now) next = now + period;   // behind: skip the missed frames
            Schedule(next);
            onFrame();
        }
    }
}

/// <summary>Posts continuations to the main loop, as the WinUI DispatcherQueue context does.</summary>
public sealed class MainLoopSynchronizationContext(MainLoop loop) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => loop.Post(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => loop.Invoke(() => d(state));

    public override SynchronizationContext CreateCopy() => this;
}
