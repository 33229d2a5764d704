// Stand-in for Retlang.Core (Retlang is not served by any package registry): the two roles a fiber plays
// for channels, queueing an action and running one later.
using System;

namespace Retlang.Core
{
    public interface IExecutionContext
    {
        void Enqueue(Action action);
    }

    public interface IScheduler
    {
        IDisposable Schedule(Action action, long firstInMs);
    }
}
