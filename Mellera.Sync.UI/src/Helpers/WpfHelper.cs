/*
 * Runs an action after a delay without blocking the caller: a BackgroundWorker sleeps on a worker
 * thread, and the action runs in RunWorkerCompleted, which is raised on the starting thread's
 * synchronization context when it has one.
 */
using System;
using System.ComponentModel;

namespace Mellera.Sync.UI.Helpers
{
    public class WpfHelper
    {
        public static void DelayAction(Action myMethod, TimeSpan delay)
        {
            DelayAction(myMethod, delay.TotalMilliseconds);
        }

        public static void DelayAction(Action myMethod, double delayInMilliseconds)
        {
            // The delay is cut to whole milliseconds.
            var delayInMs = (int)delayInMilliseconds;
            var bwDelay = new BackgroundWorker();

            bwDelay.DoWork += (s, e) =>
            {
                System.Threading.Thread.Sleep(delayInMs);
            };

            bwDelay.RunWorkerCompleted += (s, e) => myMethod.Invoke();

            bwDelay.RunWorkerAsync();
        }
    }
}
