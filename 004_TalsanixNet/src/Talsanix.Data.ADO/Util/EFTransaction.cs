/*
 * Lets only one transaction run at a time: every instance takes a shared static lock when it is
 * built and keeps it until Dispose, and wraps a TransactionScope. Calling Complete before disposal
 * commits the work; otherwise disposing the scope rolls it back.
 */
using System;
using System.Transactions;

namespace Talsanix.Data.ADO.Util
{
    public class EFTransaction : IDisposable
    {
        private static readonly object _MyLock = new object();
        private TransactionScope tran = null;
        public EFTransaction()
        {
            System.Threading.Monitor.Enter(_MyLock);
            tran = new TransactionScope();
        }
        public EFTransaction(TransactionScopeOption scopeOption, TransactionOptions option)
        {
            System.Threading.Monitor.Enter(_MyLock);
            try
            {
                tran = new TransactionScope(scopeOption, option);
            }
            catch
            {
                // The constructor throws, so no object is returned and Dispose can never run; the
                // lock has to be released here.
                System.Threading.Monitor.Exit(_MyLock);
                throw;
            }
        }
        public void Complete()
        {
            tran.Complete();
        }
        public void Rollback()
        {
            if (tran != null)
                tran.Dispose();
        }
        public void Dispose()
        {
            if (tran != null)
                tran.Dispose();
            // Monitor.Exit must run on the thread that entered the lock in the constructor, so
            // create and dispose each instance on the same thread.
            System.Threading.Monitor.Exit(_MyLock);
        }
    }
}
