/*
 * Derived classes supply only a connection factory and a command factory, and every Execute method
 * goes through ExecuteOnConnection or its async twin. Those look in the calling thread's slot for
 * a LocalTransaction that BeginTransaction put there. If one is found, the command is enlisted in
 * it and runs on its open connection, which stays open. If not, a new connection is opened for
 * that single call and disposed afterwards. Either way the command is disposed when the call ends,
 * and disposing the transaction empties the slot of the thread that disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaNo.Data
{
    /// <summary>
    /// Runs commands on a connection of its own per call, or, while the calling thread has a local
    /// transaction open, on that transaction's connection inside the transaction.
    /// </summary>
    public abstract class DatabaseContextBase : IDatabaseContext
    {
        /// <summary>
        /// Holds one value per thread, so a transaction begun on one thread is not seen by commands
        /// run on other threads; null means this thread has no transaction open.
        /// </summary>
        private readonly ThreadLocal<LocalTransaction> _localTransaction = new ThreadLocal<LocalTransaction>();

        /// <summary>
        /// A database transaction on a connection held open until it is disposed; disposing it
        /// without Commit rolls it back.
        /// </summary>
        public class LocalTransaction : IDisposable
        {
            /// <summary>
            /// Kept so that Dispose can empty the owning context's per-thread slot.
            /// </summary>
            private readonly DatabaseContextBase _context;

            internal LocalTransaction(DatabaseContextBase context, IsolationLevel isolationLevel)
            {
                _context = context;
                // The connection must be open before BeginTransaction can be called on it.
                Connection = context.CreateConnection();
                Connection.Open();
                Transaction = Connection.BeginTransaction(isolationLevel);
            }

            internal DbConnection Connection { get; private set; }
            internal DbTransaction Transaction { get; private set; }

            public void Commit()
            {
                Transaction.Commit();
            }

            public void Dispose()
            {
                // The slot is emptied first, so later commands on this thread open their own
                // connections again.
                _context._localTransaction.Value = null;
                // The transaction is disposed before the connection it runs on.
                Transaction.Dispose();
                Connection.Dispose();
            }
        }

        /// <summary>
        /// Called once per command run outside a transaction and once per LocalTransaction; callers
        /// open the connection themselves.
        /// </summary>
        public abstract DbConnection CreateConnection();

        /// <summary>
        /// Called once per Execute call; ExecuteOnConnection disposes the command it returns when
        /// that call ends.
        /// </summary>
        public abstract DbCommand CreateCommand(CommandWrapper wrapper);

        /// <summary>
        /// The transaction is the calling thread's until it is disposed.
        /// </summary>
        public LocalTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            var localTransaction = new LocalTransaction(this, isolationLevel);
            // Beginning a second transaction on the same thread overwrites the slot, so commands
            // then go to the newer one.
            _localTransaction.Value = localTransaction;
            return localTransaction;
        }

        public int ExecuteNonQuery(CommandWrapper commandWrapper)
        {
            return ExecuteOnConnection(commandWrapper, (connection, command) => connection.ExecuteNonQuery(command));
        }

        public T ExecuteSingleRow<T>(CommandWrapper commandWrapper, Func<IDataReader, T> rowReader)
        {
            return ExecuteOnConnection(commandWrapper, (connection, command) => connection.ExecuteSingleRow(command, rowReader));
        }

        public T[] ExecuteArray<T>(CommandWrapper commandWrapper, Func<IDataReader, T> rowReader)
        {
            // Builds the whole List first and then copies it into an array.
            return ExecuteList(commandWrapper, rowReader).ToArray();
        }

        public T Execute<T>(CommandWrapper commandWrapper, Func<IDataReader, T> reader)
        {
            return ExecuteOnConnection(commandWrapper, (connection, command) => connection.ExecuteReader(command, reader));
        }

        public Task<T> ExecuteAsync<T>(CommandWrapper commandWrapper, Func<IDataReader, T> reader)
        {
            return ExecuteOnConnectionAsync(commandWrapper, (connection, command) => connection.ExecuteReaderAsync(command, reader));
        }

        public List<T> ExecuteList<T>(CommandWrapper commandWrapper, Func<IDataReader, T> rowReader)
        {
            return ExecuteOnConnection(commandWrapper, (connection, command) => connection.ExecuteList(command, rowReader));
        }

        public Task<List<T>> ExecuteListAsync<T>(CommandWrapper commandWrapper, Func<IDataReader, T> rowReader)
        {
            return ExecuteOnConnectionAsync(commandWrapper, (connection, command) => connection.ExecuteListAsync(command, rowReader));
        }

        public object ExecuteScalar(CommandWrapper commandWrapper)
        {
            return ExecuteOnConnection(commandWrapper, (connection, command) => connection.ExecuteScalar(command));
        }

        /// <summary>
        /// The rows are read before this returns.
        /// </summary>
        public IEnumerable<T> ExecuteEnumerable<T>(CommandWrapper command, Func<IDataReader, T> rowReader)
        {
            // Returns the List that is already filled, so the connection is gone before the caller
            // starts enumerating.
            return ExecuteList(command, rowReader);
        }

        /// <summary>
        /// Example: ExecuteScalar with no transaction open creates the command, opens a new
        /// connection, runs, then disposes the connection and after it the command.
        /// </summary>
        private T ExecuteOnConnection<T>(CommandWrapper commandWrapper, Func<DbConnection, DbCommand, T> execute)
        {
            using (var command = CreateCommand(commandWrapper))
            {
                var localTransaction = _localTransaction.Value;
                // Inside a transaction the connection is not disposed here, because it belongs to
                // the LocalTransaction and must stay open for the next command.
                if (localTransaction != null)
                {
                    // Enlists the command, so its work commits or rolls back with the transaction.
                    command.Transaction = localTransaction.Transaction;
                    return execute(localTransaction.Connection, command);
                }

                using (var connection = CreateConnection())
                {
                    connection.Open();
                    return execute(connection, command);
                }
            }
        }

        /// <summary>
        /// Awaiting inside the using blocks keeps the command and the connection alive until the
        /// asynchronous work completes; ConfigureAwait(false) lets the continuations resume on any
        /// thread.
        /// </summary>
        private async Task<T> ExecuteOnConnectionAsync<T>(CommandWrapper commandWrapper, Func<DbConnection, DbCommand, Task<T>> execute)
        {
            using (var command = CreateCommand(commandWrapper))
            {
                // The slot is read on the thread that started the call, before any await.
                var localTransaction = _localTransaction.Value;
                if (localTransaction != null)
                {
                    command.Transaction = localTransaction.Transaction;
                    return await execute(localTransaction.Connection, command).ConfigureAwait(false);
                }

                using (var connection = CreateConnection())
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    return await execute(connection, command).ConfigureAwait(false);
                }
            }
        }
    }
}
