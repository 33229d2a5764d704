using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Retlang.Channels;
using Retlang.Fibers;

namespace Mellera.Sync.Tests.UI
{
    /// <summary>
    /// An implementation of T that records the names of the members called and answers each call
    /// with Answer's value, or else with the return type's default (a finished task for tasks).
    /// </summary>
    public class Fake<T> : IInterceptor where T : class
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public List<string> Calls { get; } = new List<string>();
        public Func<IInvocation, object> Answer { get; set; } = i => null;
        public T Object { get; }

        public Fake()
        {
            Object = Generator.CreateInterfaceProxyWithoutTarget<T>(this);
        }

        public void Intercept(IInvocation invocation)
        {
            lock (Calls)
            {
                Calls.Add(invocation.Method.Name);
            }
            invocation.ReturnValue = Answer(invocation) ?? Default(invocation.Method.ReturnType);
        }

        private static object Default(Type type)
        {
            if (type == typeof(Task))
                return Task.FromResult(0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type.GetGenericArguments()).Invoke(null, new[] { Default(type.GetGenericArguments()[0]) });
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    public static class Bus
    {
        /// <summary>
        /// Collects what the channel delivers, on a fiber of its own.
        /// </summary>
        public static BlockingCollection<TMessage> Receive<TMessage>(IChannel<TMessage> channel)
        {
            var received = new BlockingCollection<TMessage>();
            var fiber = new PoolFiber();
            fiber.Start();
            channel.Subscribe(fiber, received.Add);
            return received;
        }

        public static TMessage Next<TMessage>(this BlockingCollection<TMessage> received)
        {
            if (!received.TryTake(out var message, TimeSpan.FromSeconds(20)))
                throw new TimeoutException("No " + typeof(TMessage).Name + " arrived.");
            return message;
        }
    }
}
