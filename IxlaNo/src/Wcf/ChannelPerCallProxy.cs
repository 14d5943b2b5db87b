/*
 * Remoting proxy that presents T and sends each method call over a channel taken from an
 * IChannelPool<T>. After a success the channel goes back to the pool; after any exception it is
 * disposed. Communication errors that are not faults are retried with exponential backoff:
 * endpoint-not-found retries never stop, with an error logged every tenth attempt, while other
 * communication errors are tried four times. Faults, non-communication errors, and any error when
 * retries are disabled go straight back to the caller. An optional message header is attached to
 * every outgoing call through an OperationContextScope.
 */
using IxlaNo.Logging;
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace IxlaNo.Wcf
{
    public class ChannelPerCallProxy<T> : RealProxy
    {
        private readonly IChannelPool<T> _channelPool;
        private readonly MessageHeader _identityHeader;
        private readonly bool _doNotRetry;

        public ChannelPerCallProxy(IChannelPool<T> channelPool, MessageHeader identityHeader = null)
            : this(channelPool, false, identityHeader)
        {
        }

        public ChannelPerCallProxy(IChannelPool<T> channelPool, bool doNotRetry, MessageHeader identityHeader = null)
            : base(typeof(T))
        {
            _channelPool = channelPool;
            _identityHeader = identityHeader;
            _doNotRetry = doNotRetry;
        }

        /// <summary>
        /// The remoting runtime routes every call on the transparent proxy here; the method's
        /// return value, or the unwrapped inner exception, is wrapped in a ReturnMessage that the
        /// runtime unpacks for the caller.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var methodCall = (IMethodCallMessage)msg;
            var attempt = 0;
            while (true)
            {
                var channel = _channelPool.Take();
                // scope is null when no identity header was supplied; otherwise it is disposed in
                // the finally block, so the previous OperationContext is back in place before the
                // next attempt.
                var scope = CreateScope(channel.Channel as IContextChannel);
                {
                    var dispose = false;
                    try
                    {
                        return new ReturnMessage(((MethodInfo)methodCall.MethodBase).Invoke(channel.Channel, methodCall.InArgs), null, 0, methodCall.LogicalCallContext, methodCall);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Any exception from the call marks the channel for disposal instead of
                        // returning it to the pool.
                        dispose = true;
                        if (e.InnerException is CommunicationException closeException && !(closeException is FaultException) && _doNotRetry == false)
                        {
                            if (closeException is EndpointNotFoundException endpointException)
                            {
                                // Endpoint-not-found never ends the loop; logging only on attempts
                                // 9, 19, 29 and so on writes one entry per ten retries.
                                if (attempt % 10 == 9) SystemLog.Error($"{typeof(T).Name} service is unavailable. Will continue retrying. {endpointException.Message}");
                            }
                            else
                            {
                                // Attempts count from 0, so other communication errors run
                                // attempts 0 to 3, four in all, before the exception is handed
                                // back.
                                if (attempt >= 3)
                                {
                                    return new ReturnMessage(e.InnerException, methodCall);
                                }
                            }
                        }
                        else
                        {
                            return new ReturnMessage(e.InnerException, methodCall);
                        }
                        // Reached only on a retry path; the pool can react to the failure, for
                        // example by dropping idle channels, before the next Take.
                        _channelPool.NoteException(channel, closeException);
                    }
                    finally
                    {
                        scope?.Dispose();
                        if (dispose)
                        {
                            _channelPool.Dispose(channel);
                        }
                        else
                        {
                            _channelPool.Return(channel);
                        }
                    }
                }

                // The wait comes after the finally block, so the failed channel is already
                // disposed while the thread sleeps.
                Wait(attempt);
                attempt++;
            }
        }

        /// <summary>
        /// The scope is opened on the call's own channel, so the header added to
        /// OperationContext.Current goes out with this call only.
        /// </summary>
        private OperationContextScope CreateScope(IContextChannel channel)
        {
            OperationContextScope scope = null;
            if (_identityHeader != null)
            {
                scope = new OperationContextScope(channel);
                OperationContext.Current.OutgoingMessageHeaders.Add(_identityHeader);
            }

            return scope;
        }

        private static void Wait(int attempt)
        {
            // The delay doubles from 100 ms and stops growing at attempt 7: 100, 200, 400 up to
            // 12800 ms, and 12800 ms for every later attempt.
            attempt = Math.Min(7, attempt);
            Thread.Sleep(100 * (int)Math.Pow(2, attempt));
        }

        /// <summary>
        /// Calls on the returned object are routed through Invoke.
        /// </summary>
        public T GetProxy()
        {
            return (T)GetTransparentProxy();
        }
    }
}
