/*
 * Limits and reuses TCP connections. Callers get lightweight owners that take a connection from
 * the pool on their first GetStream and give it back on Dispose. Idle connections sit on a stack,
 * so the most recently returned one is reused first. Handed-out ones are tracked in a set, and new
 * ones are created only while idle plus in-use stay under maxPoolSize. When none is free, a caller
 * blocks on the lock's monitor until another owner returns or drops one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.IO;
using IxlaNo.Configuration;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Net
{
    public class PoolingTcpStreamOwnerProvider : IDisposable
    {
        private object _lock = new object();
        private ConfiguredTcpStreamOwnerProvider _tcpStreamOwnerProvider;
        private Stack<TcpStreamOwner> _available;
        private HashSet<TcpStreamOwner> _inUse;
        private int _maxPoolSize;

        public PoolingTcpStreamOwnerProvider(TcpClientConfiguration tcpConfig, int maxPoolSize)
            : this(tcpConfig, maxPoolSize, null) { }

        public PoolingTcpStreamOwnerProvider(TcpClientConfiguration tcpConfig, int maxPoolSize, Func<Stream, Stream> streamDecorator)
        {
            _maxPoolSize = maxPoolSize;
            _available = new Stack<TcpStreamOwner>(maxPoolSize);
            _inUse = new HashSet<TcpStreamOwner>();
            _tcpStreamOwnerProvider = new ConfiguredTcpStreamOwnerProvider(tcpConfig, streamDecorator);
        }

        public IStreamOwner GetStreamOwner()
        {
            return new PooledTcpStreamOwner(this);
        }

        public void Dispose()
        {
            // Connections still held by callers are closed as well.
            _available.ForEach(c => c.Dispose());
            _inUse.ForEach(c => c.Dispose());
        }

        private TcpStreamOwner GetFromPool()
        {
            TcpStreamOwner client;
            lock (_lock)
            {
                // A new connection is opened and connected while the lock is held, so other
                // callers wait meanwhile.
                client = GetFromPoolOrNull();

                while ((client == null))
                {
                    // Wait releases the lock until pulsed and then retakes it. The loop rechecks
                    // because another caller may take the freed connection first.
                    System.Threading.Monitor.Wait(_lock);
                    client = GetFromPoolOrNull();
                }

                // Counting it as in use before releasing the lock keeps the size check correct for
                // the next caller.
                _inUse.Add(client);
            }
            return client;
        }

        private void ReturnToPool(TcpStreamOwner client)
        {
            lock (_lock)
            {
                _inUse.Remove(client);
                _available.Push(client);
                // Wakes one waiter, which can now pop this connection.
                System.Threading.Monitor.Pulse(_lock);
            }
        }

        private void RemoveFromPool(TcpStreamOwner client)
        {
            lock (_lock)
            {
                // no longer in use, but also no longer available as well
                _inUse.Remove(client);
                // Dropping a connection frees a slot under maxPoolSize, so a woken waiter can
                // create a new one.
                System.Threading.Monitor.Pulse(_lock);
            }
        }

        private TcpStreamOwner GetFromPoolOrNull()
        {
            if (_available.Any())
            {
                // pull the next one out of the available stack
                return _available.Pop();
            }

            // Creation happens only when the stack is empty, so idle plus in-use never exceeds the
            // limit; with a limit of 2 and two in use, null is returned and the caller waits.
            if (_inUse.Count < _maxPoolSize)
            {
                // create a new connection
                return _tcpStreamOwnerProvider.GetStreamOwner();
            }

            return null;
        }

        /// <summary>
        /// Depends on one <see cref="Stream"/> from a <see cref="TcpClient"/>. Return the client to a pool when disposing.
        /// </summary>
        private class PooledTcpStreamOwner : IStreamOwner
        {
            private TcpStreamOwner _tcpStreamOwner;
            private PoolingTcpStreamOwnerProvider _pool;

            public PooledTcpStreamOwner(PoolingTcpStreamOwnerProvider pool)
            {
                _pool = pool;
            }

            public Stream GetStream()
            {
                // Each owner holds at most one connection; after Dispose clears it, GetStream may
                // take another.
                if (_tcpStreamOwner != null) throw new InvalidOperationException("Cannot provide a second stream");
                _tcpStreamOwner = _pool.GetFromPool();
                return _tcpStreamOwner.GetStream();
            }

            public void Dispose()
            {
                if (_tcpStreamOwner == null) return;

                try
                {
                    // A still-connected client goes back for reuse; a disconnected one is closed
                    // and its slot released.
                    if (_tcpStreamOwner.TcpClient.Connected)
                    {
                        _pool.ReturnToPool(_tcpStreamOwner);
                    }
                    else
                    {
                        try
                        {
                            _tcpStreamOwner.Dispose();
                        }
                        finally
                        {
                            // Runs in finally so the slot is freed even if closing throws;
                            // otherwise the pool would shrink and waiters could block forever.
                            _pool.RemoveFromPool(_tcpStreamOwner);
                        }
                    }
                }
                finally
                {
                    // Clearing the field makes a second Dispose do nothing.
                    _tcpStreamOwner = null;
                }
            }
        }
    }
}
