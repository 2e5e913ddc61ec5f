// Stand-in for the phone's main (UI) thread and its looper: one thread running a queue. Its SynchronizationContext
// brings await continuations back to the queue and counts the open async void operations, which tells when the app
// has settled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android
{
    public sealed class MainThread : SynchronizationContext
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Thread thread;
        private bool busy;
        private bool stopped;
        private int operations;

        private MainThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        }

        public static new MainThread Current { get; private set; }

        /// <summary>How many things wait for the user (open alerts, a scan waiting for the camera).</summary>
        public static Func<int> WaitsForUser { get; set; } = () => 0;

        public bool IsCurrent => Thread.CurrentThread == thread;

        internal static MainThread Start()
        {
            Current = new MainThread();
            Current.thread.Start();
            return Current;
        }

        internal void Stop()
        {
            lock (queue)
            {
                stopped = true;
                queue.Clear();
                Monitor.PulseAll(queue);
            }
        }

        public void Enqueue(Action action)
        {
            lock (queue)
            {
                if (!stopped)
                {
                    queue.Enqueue(action);
                    Monitor.PulseAll(queue);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
            {
                d(state);
                return;
            }
            var done = new ManualResetEventSlim();
            Enqueue(() =>
            {
                try
                {
                    d(state);
                }
                finally
                {
                    done.Set();
                }
            });
            while (!done.Wait(10) && !stopped)
            {
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        private void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped)
                    {
                        Monitor.Wait(queue);
                    }
                    if (stopped)
                    {
                        return;
                    }
                    action = queue.Dequeue();
                    busy = true;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    DeviceOutput.WriteLine("CRASH " + e);
                }
                finally
                {
                    SetSynchronizationContext(this);
                    lock (queue)
                    {
                        busy = false;
                        Monitor.PulseAll(queue);
                    }
                }
            }
        }

        private bool IsSettled()
        {
            lock (queue)
            {
                // Each wait for the user holds one open operation (the async void handler that awaits it).
                return stopped || (queue.Count == 0 && !busy && Volatile.Read(ref operations) - WaitsForUser() <= 0);
            }
        }

        /// <summary>
        /// Returns once the queue is empty and no async void operation is open but those waiting for the user, and
        /// has stayed so for a short grace time, so continuations arriving from other threads are not missed.
        /// </summary>
        public void WaitUntilSettled()
        {
            var settled = Stopwatch.StartNew();
            while (settled.ElapsedMilliseconds < 50)
            {
                lock (queue)
                {
                    Monitor.Wait(queue, 10);
                }
                if (!IsSettled())
                {
                    settled.Restart();
                }
            }
        }
    }
}
