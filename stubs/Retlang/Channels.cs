// Stand-in for Retlang.Channels (Retlang is not served by any package registry). A channel hands each
// published message to every subscriber on that subscriber's fiber: Subscribe delivers each message,
// SubscribeToBatch delivers what arrived during the interval as one list, SubscribeToLast delivers only
// the newest message of the interval.
using System;
using System.Collections.Generic;
using Retlang.Fibers;

namespace Retlang.Channels
{
    public interface IChannel<T>
    {
        bool Publish(T msg);
        /// <summary>
        /// These subscribe calls return nothing, so a subscription lasts as long as the channel
        /// does. In Retlang each one returns an IDisposable, and disposing it ends the
        /// subscription.
        /// </summary>
        void Subscribe(IFiber fiber, Action<T> receive);
        void SubscribeToBatch(IFiber fiber, Action<IList<T>> receive, long intervalInMs);
        void SubscribeToLast(IFiber fiber, Action<T> receive, long intervalInMs);
    }

    public class Channel<T> : IChannel<T>
    {
        private readonly object m_Lock = new object();
        private readonly List<Action<T>> m_Subscribers = new List<Action<T>>();

        public bool Publish(T msg)
        {
            Action<T>[] subscribers;
            lock (m_Lock)
            {
                subscribers = m_Subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(msg);
            }
            return subscribers.Length > 0;
        }

        private void Add(Action<T> subscriber)
        {
            lock (m_Lock)
            {
                m_Subscribers.Add(subscriber);
            }
        }

        public void Subscribe(IFiber fiber, Action<T> receive)
        {
            Add(msg => fiber.Enqueue(() => receive(msg)));
        }

        public void SubscribeToBatch(IFiber fiber, Action<IList<T>> receive, long intervalInMs)
        {
            var gate = new object();
            List<T> pending = null;
            Add(msg =>
            {
                lock (gate)
                {
                    if (pending != null)
                    {
                        pending.Add(msg);
                        return;
                    }
                    pending = new List<T> { msg };
                }
                fiber.Schedule(() =>
                {
                    List<T> batch;
                    lock (gate)
                    {
                        batch = pending;
                        pending = null;
                    }
                    receive(batch);
                }, intervalInMs);
            });
        }

        public void SubscribeToLast(IFiber fiber, Action<T> receive, long intervalInMs)
        {
            var gate = new object();
            var waiting = false;
            T last = default(T);
            Add(msg =>
            {
                lock (gate)
                {
                    last = msg;
                    if (waiting)
                    {
                        return;
                    }
                    waiting = true;
                }
                fiber.Schedule(() =>
                {
                    T newest;
                    lock (gate)
                    {
                        newest = last;
                        last = default(T);
                        waiting = false;
                    }
                    receive(newest);
                }, intervalInMs);
            });
        }
    }
}
