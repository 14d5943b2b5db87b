using IxlaNo.Diagnostics;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Serialization;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// A proxy for a type enabling the ability for proxy method calls to an instance of {TType}.
    /// </summary>
    /// <typeparam name="TType"></typeparam>
    public class InvocationLoggingProxyFactory<TType> : RealProxy
    {
        /// <summary>
        /// Maintains the instance that will have its method calls proxied.
        /// </summary>
        private TType _typeInstance;

        /// <summary>
        /// Represents a listener for an invocation that happens against the type instance.
        /// </summary>
        private IInvocationListener _logger;

        /// <summary>
        /// Creates an instance of the proxy factory of RealProxy.
        /// </summary>
        /// <param name="typeInstance">The type instance</param>
        /// <param name="listener">The listener that will be used to obtain invocation information.</param>
        public InvocationLoggingProxyFactory(TType typeInstance, IInvocationListener listener)
            : base(typeof(TType))
        {
            _typeInstance = typeInstance;
            _logger = listener;
        }

        /// <summary>
        /// Invokes the underlying type instance.
        /// </summary>
        /// <param name="msg">The parameters used for the method call</param>
        /// <returns>A new ReturnMessage result</returns>
        public override IMessage Invoke(IMessage msg)
        {
            var methodCall = (IMethodCallMessage)msg;
            var invocation = new MethodInvocation()
            {
                MethodName = methodCall.MethodName
            };

            foreach (var arg in methodCall.InArgs)
            {
                var argumentType = arg?.GetType();
                if (argumentType != null && argumentType.IsArray)
                {
                    var newGenericType = typeof(List<>).MakeGenericType(new Type[] { argumentType.GetElementType() });
                    var listInstance = Activator.CreateInstance(newGenericType, new object[] { arg });
                    invocation.Parameters.Add(new MethodParameter() { Item = listInstance, ArrayAsList = true });
                }
                else
                {
                    invocation.Parameters.Add(new MethodParameter() { Item = arg, ArrayAsList = false });
                }
            }

            _logger.LogMethodInvocation(invocation);
            try
            {
                return new ReturnMessage(methodCall.MethodBase.Invoke(_typeInstance, methodCall.Args), null, 0, methodCall.LogicalCallContext, methodCall);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // The caller gets the target's own exception, as without the proxy.
                return new ReturnMessage(e.InnerException, methodCall);
            }
        }

        /// <summary>
        /// Get the proxied type instance.
        /// </summary>
        /// <returns>
        /// The proxied type instance.
        /// </returns>
        public TType GetProxy()
        {
            return (TType)this.GetTransparentProxy();
        }
    }
}
