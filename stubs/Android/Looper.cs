/*
 * Stands in for Android's main looper (Android.OS.Looper): one thread with a queue of work that
 * is also its SynchronizationContext, so awaits on it come back to it. It counts the async void
 * operations started on it, so the phone can tell when the app has nothing left to do.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : SynchronizationContext
    {
        readonly Queue<Action> queue = new Queue<Action>();
        readonly Thread thread;
        bool running;
        bool quit;
        int operations;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper { get; private set; }

        /// <summary>Uncaught exceptions of the app, as Android would report them before closing it.</summary>
        public List<Exception> Crashes { get; } = new List<Exception>();

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>Starts a new main thread, the old one (if any) quits.</summary>
        public static Looper PrepareMainLooper()
        {
            MainLooper?.Quit();
            return MainLooper = new Looper();
        }

        public void Quit()
        {
            lock (queue)
            {
                quit = true;
                Monitor.PulseAll(queue);
            }
        }

        public void Post(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(queue);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        /// <summary>Runs on the main thread and returns once it ran, passing on its exception.</summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrentThread)
            {
                d(state);
                return;
            }
            if (quit)
            {
                throw new InvalidOperationException("The main looper has quit.");
            }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { d(state); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null)
            {
                throw new AggregateException(error);
            }
        }

        public T Send<T>(Func<T> func)
        {
            T result = default;
            Send(_ => result = func(), null);
            return result;
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref operations);
            lock (queue)
            {
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Waits until the queue is empty, nothing runs and every async void operation started on
        /// the main thread has ended (or <paramref name="waitingForUser"/> says the app waits for
        /// the user), for a quiet 50 ms; gives up after <paramref name="timeout"/>.
        /// </summary>
        public bool WaitIdle(TimeSpan timeout, Func<bool> waitingForUser)
        {
            var end = DateTime.UtcNow + timeout;
            var quietSince = DateTime.MaxValue;
            lock (queue)
            {
                while (true)
                {
                    var idle = queue.Count == 0 && !running && (Volatile.Read(ref operations) <= 0 || waitingForUser());
                    var now = DateTime.UtcNow;
                    if (!idle)
                    {
                        quietSince = DateTime.MaxValue;
                    }
                    else if (quietSince == DateTime.MaxValue)
                    {
                        quietSince = now;
                    }
                    else if (now - quietSince >= TimeSpan.FromMilliseconds(50))
                    {
                        return true;
                    }
                    if (now >= end || quit)
                    {
                        return false;
                    }
                    Monitor.Wait(queue, 10);
                }
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0 && !quit)
                    {
                        Monitor.Wait(queue);
                    }
                    if (quit)
                    {
                        return;
                    }
                    action = queue.Dequeue();
                    running = true;
                }
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    lock (Crashes)
                    {
                        Crashes.Add(ex);
                    }
                    Console.WriteLine($"[crash] {ex}");
                }
                finally
                {
                    lock (queue)
                    {
                        running = false;
                        Monitor.PulseAll(queue);
                    }
                }
            }
        }
    }
}
