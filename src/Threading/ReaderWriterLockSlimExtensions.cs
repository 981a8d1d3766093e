/*
 * Wraps delegate calls in a ReaderWriterLockSlim and releases the lock in finally, even when the
 * delegate throws. Read takes the upgradeable read lock, which only one thread can hold at a time.
 * Reads made through it therefore never run in parallel with each other, and a Write called inside
 * a Read upgrades the lock.
 */
using System;
using System.Threading;

namespace Calmezo.Connector.Threading
{
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Runs the action under an upgradeable read lock, so that <see cref="Write"/> may be called inside it.
        /// </summary>
        public static void Read(this ReaderWriterLockSlim locker, Action action)
        {
            locker.Read<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Read<T>(this ReaderWriterLockSlim locker, Func<T> func)
        {
            locker.EnterUpgradeableReadLock();
            try
            {
                return func();
            }
            finally
            {
                locker.ExitUpgradeableReadLock();
            }
        }

        public static void Write(this ReaderWriterLockSlim locker, Action action)
        {
            // Called while the thread holds only a plain read lock, this throws
            // LockRecursionException; reach it through Read instead.
            locker.EnterWriteLock();
            try
            {
                action();
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
    }
}
