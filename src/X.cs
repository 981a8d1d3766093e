using System;
using System.Threading;

namespace Calmezo.Connector
{
    /// <summary>
    /// Helpers for exception handling and critical sections.
    /// </summary>
    public static class X
    {
        /// <summary>
        /// Stores the exception into the target; a second exception is joined with the first one.
        /// </summary>
        public static void StoreException(ref Exception target, Exception exception)
        {
            target = Check.IsNull(target) ? exception : new AggregateException(target, exception);
        }

        /// <summary>
        /// Runs the action as a critical region: an abort of the thread inside it is not to leave the state half changed.
        /// </summary>
        public static void CriticalAction(Action action)
        {
            Thread.BeginCriticalRegion();
            try
            {
                action();
            }
            finally
            {
                Thread.EndCriticalRegion();
            }
        }
    }
}
