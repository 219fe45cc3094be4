// The MAUI dispatcher over the host's main loop, standing in for the WinUI dispatcher the Windows
// head (Alratra.Hub/src/WinUI/Program.cs) runs on: Dispatch, DispatchDelayed and timers all run
// on the one main-loop thread.
using Microsoft.Maui.Dispatching;

namespace Alratra.Host;

/// <summary>The dispatcher of the main loop's thread.</summary>
public sealed class MainLoopDispatcher(MainLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => !loop.IsCurrent;

    public bool Dispatch(Action action)
    {
        loop.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        loop.PostDelayed(delay, action);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new MainLoopDispatcherTimer(loop);
}

/// <summary>Gives the main loop's dispatcher to code on the loop's thread; other threads have none.</summary>
public sealed class MainLoopDispatcherProvider(MainLoop loop) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => loop.IsCurrent ? loop.Dispatcher : null;
}

/// <summary>A timer whose ticks run on the main loop.</summary>
public sealed class MainLoopDispatcherTimer(MainLoop loop) : IDispatcherTimer
{
    private readonly Lock _gate = new();
    private int _generation;   // a Stop or restart makes the ticks already queued stale

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++_generation);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            IsRunning = false;
            _generation++;
        }
    }

    private void Schedule(int generation) => loop.PostDelayed(Interval, () => Fire(generation));

    private void Fire(int generation)
    {
        lock (_gate)
        {
            if (!IsRunning || generation != _generation) return;
            if (!IsRepeating) IsRunning = false;
        }

        Tick?.Invoke(this, EventArgs.Empty);

        lock (_gate)
        {
            if (IsRunning && IsRepeating && generation == _generation) Schedule(generation);
        }
    }
}
