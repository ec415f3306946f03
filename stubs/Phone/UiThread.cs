// Stand-in for the phone: its main (UI) thread, a queue of work with a SynchronizationContext, so that awaits and
// Device.BeginInvokeOnMainThread come back to the one thread the app's pages live on.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace ObroTia.PhoneHost
{
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int running;            // work items queued or running
        int operations;         // async void methods started and not yet finished
        long lastWork = Stopwatch.GetTimestamp();

        public event Action Idle;                        // runs on this thread whenever its queue runs dry
        public event Action<Exception> Crashed;          // an exception nothing in the app caught

        public UiThread()
        {
            thread = new Thread(Loop) { Name = "main", IsBackground = true };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent) d(state); else Invoke(() => d(state));
        }

        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        public override SynchronizationContext CreateCopy() => this;

        public void Enqueue(Action work)
        {
            Interlocked.Increment(ref running);
            queue.Add(work);
        }

        /// <summary>Runs the function on this thread and hands back its result (or its exception).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsCurrent) return f();
            T result = default; Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
            return result;
        }

        public void Invoke(Action a) => Invoke(() => { a(); return 0; });

        /// <summary>Waits until the queue has been empty for settle, and no async handler is still going
        /// (unless waitingForUser says the app waits for the user), or until max has passed.</summary>
        public void WaitIdle(TimeSpan settle, TimeSpan max, Func<bool> waitingForUser)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < max)
            {
                Thread.Sleep(10);
                if (Volatile.Read(ref running) > 0) continue;
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastWork)) < settle) continue;
                if (Volatile.Read(ref operations) > 0 && !Invoke(waitingForUser)) continue;
                return;
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                Run(work);
                Interlocked.Exchange(ref lastWork, Stopwatch.GetTimestamp());
                Interlocked.Decrement(ref running);
                if (queue.Count == 0) Run(() => Idle?.Invoke());
            }
        }

        void Run(Action work)
        {
            try { work(); }
            catch (Exception e) { Crashed?.Invoke(e); }
        }
    }
}
