// Stand-in for the phone: its UI thread. One thread runs everything the app does on the main
// thread; posts are queued, async operations (async void handlers, commands) are counted, and an
// exception posted to it (an async void that threw) is reported and the loop goes on.
using Microsoft.Maui.Dispatching;

namespace VELVELIA.Device;

internal sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
{
    readonly object _gate = new();
    readonly Queue<Action> _queue = new();
    readonly List<(DateTime Due, Action Run, bool Counts)> _timed = new();
    readonly Thread _thread;
    readonly Action<Exception> _unhandled;
    int _operations;
    bool _running, _stopped;
    DateTime _lastWork = DateTime.UtcNow;

    public UiLoop(Action<Exception> unhandled)
    {
        _unhandled = unhandled;
        _thread = new Thread(Loop) { IsBackground = true, Name = "Phone UI thread" };
        _thread.Start();
    }

    public int OpenOperations => Volatile.Read(ref _operations);

    void Loop()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            Action? next = null;
            lock (_gate)
            {
                while (next == null)
                {
                    if (_stopped) return;
                    if (_queue.Count > 0) { next = _queue.Dequeue(); break; }
                    var now = DateTime.UtcNow;
                    var due = _timed.FindIndex(t => t.Due <= now);
                    if (due >= 0) { next = _timed[due].Run; _timed.RemoveAt(due); break; }
                    var wait = _timed.Count == 0 ? 1000 : Math.Clamp((int)(_timed.Min(t => t.Due) - now).TotalMilliseconds + 1, 1, 1000);
                    Monitor.Wait(_gate, wait);
                }
                _running = true;
            }
            // On a device, an exception that escapes work on the main thread normally ends a MAUI
            // app. Here the handler receives it and the next queued action still runs.
            try { next(); }
            catch (Exception ex) { _unhandled(ex); }
            lock (_gate) { _running = false; _lastWork = DateTime.UtcNow; Monitor.PulseAll(_gate); }
        }
    }

    void Enqueue(Action action)
    {
        lock (_gate) { _queue.Enqueue(action); _lastWork = DateTime.UtcNow; Monitor.PulseAll(_gate); }
    }

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Call<T>(Func<T> func)
    {
        if (Thread.CurrentThread == _thread) return func();
        T result = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Enqueue(() => { try { result = func(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread gave no answer within 60 s.");
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
        return result;
    }

    /// <summary>
    /// Waits until the app has settled: nothing queued or due soon, no request on the wire, and it
    /// has been quiet briefly. Open async operations are waited for, except while a modal page is
    /// up (they wait for the user) or when nothing has happened for a while.
    /// </summary>
    public bool WaitIdle(Func<bool> waitingForUser, Func<int> requestsInFlight, TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < end)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                var quiet = (now - _lastWork).TotalMilliseconds;
                var busy = _running || _queue.Count > 0 || _timed.Exists(t => t.Counts && t.Due <= now.AddSeconds(1))
                    || requestsInFlight() > 0 || ThreadPool.PendingWorkItemCount > 0;
                if (!busy && quiet >= 60)
                {
                    if (OpenOperations <= 0) return true;
                    if (quiet >= 300 && waitingForUser()) return true;
                    if (quiet >= 1500) return true;
                }
                Monitor.Wait(_gate, 15);
            }
        }
        return false;
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Call(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref _operations);
        lock (_gate) { _lastWork = DateTime.UtcNow; Monitor.PulseAll(_gate); }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { Enqueue(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { AddTimed(delay, action, true); return true; }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    IDispatcher? IDispatcherProvider.GetForCurrentThread() => IsDispatchRequired ? null : this;

    void AddTimed(TimeSpan delay, Action action, bool counts)
    {
        lock (_gate) { _timed.Add((DateTime.UtcNow + delay, action, counts)); Monitor.PulseAll(_gate); }
    }

    public void Dispose()
    {
        lock (_gate) { _stopped = true; Monitor.PulseAll(_gate); }
        if (Thread.CurrentThread != _thread) _thread.Join(5000);
    }

    sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        int _generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++_generation);
        }

        public void Stop() { IsRunning = false; _generation++; }

        void Schedule(int generation) => loop.AddTimed(Interval, () =>
        {
            if (generation != _generation) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation) Schedule(generation);
        }, false);
    }
}
