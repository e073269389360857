// Stand-in for the platform part that the Android and Windows heads play: the UI thread. One dedicated
// thread runs everything dispatched to it (and the awaits that resume there); its timers really tick.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace TodoReminderApp.HeadlessHost;

/// <summary>The single UI thread of the headless host and the dispatcher every thread gets.</summary>
internal sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public HeadlessDispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Headless UI thread" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HeadlessDispatcherTimer(this);

    // There is one UI thread: every thread (test threads, pool threads) is handed its dispatcher,
    // as Application.Current.Dispatcher would be on a device.
    public IDispatcher? GetForCurrentThread() => this;

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // A device would crash here; the host writes it and keeps the UI thread alive.
                Console.Error.WriteLine($"[HeadlessHost] unhandled exception on the UI thread: {ex}");
            }
        }
    }

    private sealed class UiContext(HeadlessDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!dispatcher.IsDispatchRequired)
            {
                d(state);
                return;
            }
            dispatcher.DispatchAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>A timer whose Tick is raised on the UI thread.</summary>
internal sealed class HeadlessDispatcherTimer(HeadlessDispatcher dispatcher) : IDispatcherTimer
{
    private readonly object _gate = new();
    private Timer? _timer;
    private int _generation;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            if (IsRunning)
                return;
            IsRunning = true;
            var generation = ++_generation;
            _timer = new Timer(_ => dispatcher.Dispatch(() => OnTick(generation)), null,
                Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!IsRunning)
                return;
            IsRunning = false;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void OnTick(int generation)
    {
        // Ticks queued before a Stop (or a Stop and Start) are dropped.
        lock (_gate)
        {
            if (generation != _generation)
                return;
        }
        if (!IsRepeating)
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
