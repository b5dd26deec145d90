/*
 * Extension methods that run a delegate while holding a ReaderWriterLockSlim in upgradeable-read,
 * write or read mode. Each one enters the lock before its try block, runs the delegate, logs any
 * exception and releases the lock in finally, so the lock is freed even when the delegate fails.
 * The Func variants return default(T) after a failure, so callers cannot tell a failure from a
 * real default result. Only the write and read Action variants can hand the exception on to the
 * caller, and only when doThrowException is true.
 */
using System;
using System.Threading;

namespace CALBEREL.Atlas.License
{
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterUpgradeableReadLock()"/> and <see cref="ReaderWriterLockSlim.ExitUpgradeableReadLock()"/>
        /// </summary>
        public static void ProcessInUpgradeableReadLock(this ReaderWriterLockSlim readerWriterLock, Action process)
        {
            // The lock is entered outside the try block, so if entering fails, for example with a
            // recursion error, finally does not release a lock that was never taken.
            readerWriterLock.EnterUpgradeableReadLock();

            try
            {
                // Exceptions are logged and swallowed here, so the caller never sees them.
                process();
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInUpgradeableReadLock)}(Action): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitUpgradeableReadLock();
            }
        }


        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterUpgradeableReadLock()"/> and <see cref="ReaderWriterLockSlim.ExitUpgradeableReadLock()"/>
        /// </summary>
        public static T ProcessInUpgradeableReadLock<T>(this ReaderWriterLockSlim readerWriterLock, Func<T> process)
        {
            readerWriterLock.EnterUpgradeableReadLock();

            // Returned unchanged when process throws: null for reference types, 0 for numbers.
            T value = default(T);

            try
            {
                value = process();
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInUpgradeableReadLock)}<{nameof(T)}>(Func<T>): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitUpgradeableReadLock();
            }

            return value;
        }

        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterWriteLock()"/> and <see cref="ReaderWriterLockSlim.ExitWriteLock()"/>
        /// </summary>
        public static void ProcessInWriteLock(this ReaderWriterLockSlim readerWriterLock, Action process, bool doThrowException = false)
        {
            // The write lock is exclusive and waits until every reader and writer has left.
            readerWriterLock.EnterWriteLock();

            try
            {
                process();
            }
            catch (Exception ex)
            {
                // When true, the exception goes to the caller without being logged. finally still
                // releases the write lock first.
                if (doThrowException)
                {
                    throw ex;
                }

                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInWriteLock)}(Action): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterWriteLock()"/> and <see cref="ReaderWriterLockSlim.ExitWriteLock()"/>
        /// </summary>
        public static T ProcessInWriteLock<T>(this ReaderWriterLockSlim readerWriterLock, Func<T> process)
        {
            // Unlike the Action variant, this one has no rethrow option, so failures always turn
            // into default(T).
            readerWriterLock.EnterWriteLock();

            T value = default(T);

            try
            {
                value = process();
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInWriteLock)}<{nameof(T)}>(Func<T>): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }

            return value;
        }

        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterReadLock()"/> and <see cref="ReaderWriterLockSlim.ExitReadLock()"/>
        /// </summary>
        public static void ProcessInReadLock(this ReaderWriterLockSlim readerWriterLock, Action process, bool doThrowException = false)
        {
            // The read lock is shared, so other readers can run alongside this delegate while
            // writers wait.
            readerWriterLock.EnterReadLock();

            try
            {
                process();
            }
            catch (Exception ex)
            {
                // When true, the exception is rethrown unlogged, and the read lock is still
                // released by finally.
                if (doThrowException)
                {
                    throw ex;
                }

                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInReadLock)}(Action): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }


        /// <summary>
        /// Executes a given action in a block of <see cref="ReaderWriterLockSlim.EnterReadLock()"/> and <see cref="ReaderWriterLockSlim.ExitReadLock()"/>
        /// </summary>
        public static T ProcessInReadLock<T>(this ReaderWriterLockSlim readerWriterLock, Func<T> process)
        {
            // The read lock is shared with other readers. Any exception is logged and the method
            // returns default(T).
            readerWriterLock.EnterReadLock();

            T value = default(T);

            try
            {
                value = process();
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR($"Exception in extension method {nameof(ReaderWriterLockSlim)}.{nameof(ProcessInReadLock)}<{nameof(T)}>(Func<T>): '{ex}' ");
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }

            return value;
        }
    }
}
