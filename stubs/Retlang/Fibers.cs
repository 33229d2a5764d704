// Stand-in for Retlang.Fibers (Retlang is not served by any package registry). A fiber runs the actions
// given to it one at a time, in the order they came; what comes before Start waits in the queue until
// Start; after Dispose nothing more runs. PoolFiber runs on the thread pool, ThreadFiber on a thread of
// its own, DispatcherFiber on a WPF Dispatcher.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Retlang.Core;

namespace Retlang.Fibers
{
    public interface IFiber : IExecutionContext, IScheduler, IDisposable
    {
        void Start();
    }

    public abstract class FiberBase : IFiber
    {
        private readonly object m_Lock = new object();
        private readonly List<Action> m_Queue = new List<Action>();
        private readonly List<Timer> m_Timers = new List<Timer>();
        private bool m_Started;
        private bool m_FlushPending;
        private bool m_Disposed;

        /// <summary>Hands the flush of the queue to the fiber's thread.</summary>
        protected abstract void Post(Action flush);

        protected bool IsDisposed
        {
            get { lock (m_Lock) { return m_Disposed; } }
        }

        public void Enqueue(Action action)
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    return;
                }
                m_Queue.Add(action);
                if (!m_Started || m_FlushPending)
                {
                    return;
                }
                m_FlushPending = true;
            }
            Post(Flush);
        }

        public virtual void Start()
        {
            lock (m_Lock)
            {
                if (m_Started || m_Disposed)
                {
                    return;
                }
                m_Started = true;
                if (m_Queue.Count == 0)
                {
                    return;
                }
                m_FlushPending = true;
            }
            Post(Flush);
        }

        public IDisposable Schedule(Action action, long firstInMs)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (m_Lock)
                {
                    m_Timers.Remove(timer);
                }
                timer.Dispose();
                Enqueue(action);
            });
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    timer.Dispose();
                    return timer;
                }
                m_Timers.Add(timer);
            }
            timer.Change(Math.Max(0, firstInMs), Timeout.Infinite);
            return timer;
        }

        private void Flush()
        {
            List<Action> actions;
            lock (m_Lock)
            {
                actions = new List<Action>(m_Queue);
                m_Queue.Clear();
            }
            foreach (var action in actions)
            {
                if (IsDisposed)
                {
                    break;
                }
                // Each action's exception is caught and traced, so the rest of the batch still
                // runs. Retlang's default executor lets the exception escape.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Trace.TraceError("Fiber action failed: {0}", e);
                }
            }
            lock (m_Lock)
            {
                if (m_Queue.Count == 0 || m_Disposed)
                {
                    m_FlushPending = false;
                    return;
                }
            }
            Post(Flush);
        }

        public virtual void Dispose()
        {
            lock (m_Lock)
            {
                m_Disposed = true;
                m_Queue.Clear();
                m_Timers.ForEach(t => t.Dispose());
                m_Timers.Clear();
            }
        }
    }

    public class PoolFiber : FiberBase
    {
        protected override void Post(Action flush)
        {
            ThreadPool.QueueUserWorkItem(_ => flush());
        }
    }

    public class ThreadFiber : FiberBase
    {
        private readonly BlockingCollection<Action> m_Flushes = new BlockingCollection<Action>();
        private readonly Thread m_Thread;

        public ThreadFiber()
        {
            m_Thread = new Thread(Run) { IsBackground = true, Name = "ThreadFiber" };
        }

        public override void Start()
        {
            if (!m_Thread.IsAlive && !IsDisposed)
            {
                m_Thread.Start();
            }
            base.Start();
        }

        private void Run()
        {
            foreach (var flush in m_Flushes.GetConsumingEnumerable())
            {
                flush();
            }
        }

        protected override void Post(Action flush)
        {
            try
            {
                m_Flushes.Add(flush);
            }
            catch (InvalidOperationException)
            {
                // Disposed: adding is closed.
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            m_Flushes.CompleteAdding();
        }
    }

    public class DispatcherFiber : FiberBase
    {
        private readonly Dispatcher m_Dispatcher;

        public DispatcherFiber(Dispatcher dispatcher)
        {
            m_Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        protected override void Post(Action flush)
        {
            m_Dispatcher.BeginInvoke(flush);
        }
    }
}
