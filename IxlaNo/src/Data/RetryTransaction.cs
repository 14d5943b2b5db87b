/*
 * Retries database work that fails with SQL errors. The generic class runs a delegate inside a
 * TransactionScope. It retries when a SqlException appears anywhere in the exception's inner
 * chain, except number -2, and stops after a set number of attempts. The static Execute opens a
 * local transaction on the context for each attempt and retries only the error numbers and
 * timeouts that ShouldRetryOn accepts. After six such failures it runs the body once more outside
 * any transaction. Both paths wait between attempts using GetNextDelay, whose exponential backoff
 * with jitter draws on one shared static Random.
 */
using System;
using System.Data;
using System.Threading;
using System.Data.SqlClient;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;
using IxlaNo.Logging;

namespace IxlaNo.Data
{
    public class RetryTransaction<TInput, TOutput>
    {
        private readonly SqlDatabaseContext _connectionContext;
        private readonly int _maximumAttempts;
        private readonly Func<SqlDatabaseContext, TInput, TOutput> _transactionBody;
        private readonly TransactionOptions _transactionOptions;

        public RetryTransaction(int maximumAttempts, SqlDatabaseContext connectionContext, Func<SqlDatabaseContext, TInput, TOutput> transactionBody, System.Transactions.IsolationLevel isolationLevel)
        {
            // Attempts are limited to the range 1 through 100. Any value outside that range throws
            // before a field is set.
            if (maximumAttempts < 1)
            {
                throw new ArgumentException("maximumAttempts must be greater than zero");
            }
            if (maximumAttempts > 100)
            {
                throw new ArgumentException("maximumAttempts must be less than 101");
            }
            _maximumAttempts = maximumAttempts;
            _transactionBody = transactionBody;
            _transactionOptions = new TransactionOptions
                {
                    IsolationLevel = isolationLevel,
                    Timeout = new TimeSpan(0)
                };
            _connectionContext = connectionContext;
        }

        public TOutput Execute(TInput input)
        {
            int currentAttempt = 0;

            while(true)
            {
                try
                {
                    // Required joins an ambient transaction when one exists and otherwise starts a
                    // new one. If the body throws, Complete is skipped and disposing the scope
                    // rolls the work back.
                    using (var transactionScope = new TransactionScope(TransactionScopeOption.Required, _transactionOptions, EnterpriseServicesInteropOption.None))
                    {
                        TOutput output = _transactionBody(_connectionContext, input);
                        transactionScope.Complete();
                        return output;
                    }
                }
                catch(Exception ex)
                {
                    SqlException sqlEx = null;
                    // The loop walks the exception and its inner exceptions until it finds the
                    // first SqlException, so SQL errors that arrive wrapped in other exceptions
                    // are still retried.
                    while (sqlEx == null && ex != null)
                    {
                        if (ex is SqlException)
                            sqlEx = (SqlException)ex;

                        ex = ex.InnerException;
                    }

                    // Exceptions with no SqlException in their chain, and SqlExceptions with
                    // number -2, are rethrown at once without logging.
                    if (sqlEx != null && sqlEx.Number != -2)
                    {
                        SystemLog.LogException(sqlEx);
                        currentAttempt++;

                        // With maximumAttempts 3, the first two failures sleep and retry, and the
                        // third rethrows. The bare throw rethrows the exception originally caught,
                        // not the unwrapped SqlException.
                        if (_maximumAttempts == currentAttempt)
                            throw;

                        // The wait grows with the attempt count, so attempt 1 sleeps about 1
                        // second and attempt 3 about 7 seconds.
                        Thread.Sleep(RetryTransaction.GetNextDelay(currentAttempt));
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }
    
    public class RetryTransaction
    {
        public static T Execute<T>(SqlDatabaseContext db, IsolationLevel isolationLevel, Func<T> transactionBody)
        {
            int attempts = 0;
            while (attempts < DefaultMaxRetryCount)
            {
                // Each attempt gets its own local transaction, and the finally block disposes it
                // whether the attempt committed, retried or threw.
                DatabaseContextBase.LocalTransaction localTransaction = db.BeginTransaction(isolationLevel);

                try
                {
                    T returnValue = transactionBody();
                    localTransaction.Commit();
                    return returnValue;
                }
                catch (Exception ex)
                {
                    // Failures that ShouldRetryOn rejects are rethrown immediately, and only
                    // accepted failures count toward the six attempts.
                    if (ShouldRetryOn(ex))
                    {
                        attempts++;
                        Thread.Sleep(GetNextDelay(attempts));
                    }
                    else
                        throw;
                }
                finally
                {
                    localTransaction.Dispose();
                }
            }

            // This point is reached only after six retried failures. The body then runs once more
            // with no transaction, and any exception it throws reaches the caller.
            return transactionBody();
        }

        /// <summary>
        /// Returns true if any error in the SqlException's collection has a listed number, or if
        /// the exception is a TimeoutException. Any other exception, including an exception that
        /// only wraps a SqlException, returns false.
        /// </summary>
        public static bool ShouldRetryOn(Exception ex)
        {
            if (ex is SqlException sqlEx)
            {
                foreach (var error in sqlEx.Errors)
                {
                    switch (((SqlError)error).Number)
                    {
                        case 20: // Instance failure
                        case 64: // A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible
                        case 121: // Semaphore timeout period has expired
                        case 233:
                        case 1205: // Deadlocked on lock resources
                        case 10053: // A transport-level error has occurred when receiving results from the server.
                        case 10054: // A transport-level error has occurred when sending the request to the server.
                        case 10060: // A network-related or instance-specific error occurred while establishing a connection to SQL Server.
                        case 10928: // Resource limit reached
                        case 10929: // Resource limit reached
                        case 40197: // Error processing the request
                        case 40501: // Request is being throttled - please try again later
                        case 40613: // Database unavailable
                        case 41301: // Dependency failure
                        case 41302:
                        case 41305:
                        case 41325:
                        case 41839:
                        case 49918: // Cannot process the request
                        case 49919: // Cannot process the request
                        case 49920: // Cannot process the request
                            return true;
                    }
                }

                return false;
            }
            else if (ex is TimeoutException)
            {
                return true;
            }

            return false;
        }

        public static TimeSpan GetNextDelay(int currentRetryCount)
        {
            // delta is (2^n - 1) times a jitter factor between 1.0 and 1.1. At n=1 this gives 1 to
            // 1.1 seconds, and at n=3 it gives 7 to 7.7 seconds. At n=5 it gives 31 seconds or
            // more, which the cap reduces to 30 seconds.
            double delta = (Math.Pow(DefaultExponentialBase, currentRetryCount) - 1.0) * (1.0 + _random.NextDouble() * (DefaultRandomFactor - 1.0));
            return TimeSpan.FromMilliseconds(Math.Min(_defaultCoefficient.TotalMilliseconds * delta, _defaultMaxDelay.TotalMilliseconds));
        }

        private static readonly TimeSpan _defaultMaxDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _defaultCoefficient = TimeSpan.FromSeconds(1);

        private static readonly Random _random = new Random();

        private const int DefaultMaxRetryCount = 6;
        private const double DefaultRandomFactor = 1.1;
        private const double DefaultExponentialBase = 2.0;
    }
}
