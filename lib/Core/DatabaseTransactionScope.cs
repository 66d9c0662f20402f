using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;

namespace Melretro.Newsfeed.Core
{
    /// <summary>
    /// A database transaction on one connection (SqlConnection.BeginTransaction), ambient for the
    /// thread that created it. Dispose commits after Complete(), otherwise it rolls back.
    /// </summary>
    public sealed class DatabaseTransactionScope : IDisposable
    {
        [ThreadStatic]
        static DatabaseTransactionScope current;

        readonly DatabaseTransactionScope previous;
        readonly DatabaseTransactionScope root;
        bool completed;
        bool aborted;
        bool disposed;

        internal DatabaseTransactionScope(TransactionScopeOption scopeOption, string connectionString, System.Transactions.IsolationLevel isolationLevel, int commandTimeout)
        {
            previous = current;
            if (scopeOption == TransactionScopeOption.Required && previous != null && previous.Connection != null)
            {
                root = previous.root;
                Connection = previous.Connection;
                Transaction = previous.Transaction;
                CommandTimeout = commandTimeout > 0 ? commandTimeout : previous.CommandTimeout;
            }
            else if (scopeOption != TransactionScopeOption.Suppress)
            {
                root = this;
                Connection = new SqlConnection(connectionString);
                try
                {
                    Connection.Open();
                    Transaction = Connection.BeginTransaction((System.Data.IsolationLevel)Enum.Parse(typeof(System.Data.IsolationLevel), isolationLevel.ToString()));
                }
                catch
                {
                    Connection.Dispose();
                    throw;
                }
                CommandTimeout = commandTimeout;
            }
            current = this;
        }

        /// <summary>
        /// The innermost scope of this thread, or null.
        /// </summary>
        internal static DatabaseTransactionScope Current
        {
            get { return current; }
        }

        /// <summary>
        /// The scope's connection, or null when the scope suppresses the transaction.
        /// </summary>
        internal SqlConnection Connection { get; private set; }

        internal SqlTransaction Transaction { get; private set; }

        /// <summary>
        /// Command timeout in seconds for commands inside the scope; 0 keeps the command default.
        /// </summary>
        internal int CommandTimeout { get; private set; }

        public void Complete()
        {
            completed = true;
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            current = previous;
            if (root == null)
                return;
            if (!completed)
                root.aborted = true;
            if (root != this)
                return;
            try
            {
                if (completed && !aborted)
                    Transaction.Commit();
                else
                    Transaction.Dispose();
            }
            finally
            {
                Connection.Dispose();
            }
        }
    }
}
