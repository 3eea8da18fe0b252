// Stands in for the iPhone's main run loop and its dispatcher.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Dispatching;

namespace UIKit;

/// <summary>
/// One thread runs all posted work, so awaits in UI code come back to it as on the device. It also
/// counts async handlers in flight, which tells the screen when the app has settled.
/// </summary>
sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    const int QuietMilliseconds = 300;
    readonly BlockingCollection<(Action Work, bool IsAppWork)> _queue = new();
    readonly Thread _thread;
    int _outstanding, _pending;
    long _lastWork = Environment.TickCount64;

    public MainLoop(Action<Exception> crashed)
    {
        // The screen's waits hold pool threads; on two cores the pool would then add a thread only
        // after half a second, and an await on I/O would look like the app waiting quietly.
        ThreadPool.SetMinThreads(16, 16);
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, isAppWork) in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { crashed(ex); }
                _lastWork = Environment.TickCount64;
                if (isAppWork) WorkDone++;
                Interlocked.Decrement(ref _outstanding);
            }
        }) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    /// <summary>Work the app posted itself; the screen's own reads and commands don't count.</summary>
    public long WorkDone { get; private set; }

    /// <summary>No work is queued and every async handler has ended or waits quietly (on a device, a timer or a person).</summary>
    public bool IsIdle => _outstanding == 0 && (_pending == 0 || Environment.TickCount64 - _lastWork > QuietMilliseconds);

    public void WaitIdle()
    {
        do Thread.Sleep(15); while (!IsIdle);
    }

    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Enqueue(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        }, false);
        done.Wait();
        error?.Throw();
        return result;
    }

    public void Stop() => _queue.CompleteAdding();

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override void OperationStarted() => Interlocked.Increment(ref _pending);
    public override void OperationCompleted() => Interlocked.Decrement(ref _pending);
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action) => Enqueue(action, true);

    bool Enqueue(Action action, bool isAppWork)
    {
        Interlocked.Increment(ref _outstanding);
        try { _queue.Add((action, isAppWork)); return true; }
        catch (InvalidOperationException)
        {
            // The app has ended; late work from its background threads is dropped.
            Interlocked.Decrement(ref _outstanding);
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start() => _timer ??= new Timer(_ => loop.Dispatch(OnTick), null, Interval, Interval);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        void OnTick()
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
