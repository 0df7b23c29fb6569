/*
 * Ties a mutex to a transaction so that a block of database work runs under one lock and ends with
 * one commit, meant to be used in a using block. The constructor waits for the mutex and can begin
 * a transaction at once, releasing the mutex if that fails. Dispose commits through the provider
 * and releases the mutex even when the commit throws. A Mutex belongs to the thread that acquired
 * it, so Dispose must run on the constructing thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Ellemex.Framework.SmmBasics;


namespace Ellemex.Framework.ObjectIdPathMapper
{
    internal class PathMapperLock : IDisposable
    {
        private Mutex mutex;
        private ITransaction trans;
        
        public PathMapperLock(Mutex mutex, ITransaction transactionProvider, bool startTransactionAnyway)
        {
            this.mutex = mutex;
            this.trans = transactionProvider;            
            // This waits with no timeout. The mutex is taken before any transaction starts, so
            // work under the same mutex does not overlap.
            this.mutex.WaitOne();
            try
            {
                if (startTransactionAnyway)
                {
                    trans.BeginTransaction();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("OIDPathMapper:Cannot begin a transaction: {0}", ex.Message);
                mutex.ReleaseMutex();
                throw;
            }
        }

        /// <summary>
        /// Lets a caller that passed false start the transaction later, only when it actually needs
        /// one.
        /// </summary>
        public void BeginTransaction()
        {
            trans.BeginTransaction();
        }

        #region IDisposable Members

        public void Dispose()
        {            
            try
            {
                // Failures are logged and rethrown, and the finally block still frees the mutex so
                // other waiters are not blocked.
                trans.CommitTransaction();
            }
            catch (Exception ex)
            {
                Trace.TraceError("OIDPathMapper:Cannot commit anything into database: {0}", ex.Message);
                throw;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        #endregion
    }
}
