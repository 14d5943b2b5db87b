using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Contains functionality for using a given method invocation for a specified type.
    /// </summary>
    /// <typeparam name="TInterface">The type the methods will be used for on playback</typeparam>
    public class InvocationLogPlayer<TInterface>
    {
        /// <summary>
        /// Contains an enumerable list of all the types in the interface type
        /// </summary>
        private IEnumerable<Type> _types;

        /// <summary>
        /// Creates an instance of the player.
        /// </summary>
        public InvocationLogPlayer()
        {
            var type = typeof(TInterface);
            var types = new List<Type>() { type };
            types.AddRange(type.GetInterfaces());

            _types = types.ToArray();
        }

        /// <summary>
        /// Plays back a given collection of method invocations.
        /// </summary>
        /// <param name="instance">The type instance to execute the methods on</param>
        /// <param name="methods">The methods to execute</param>
        public void Playback(TInterface instance, MethodInvocationCollection methods)
        {
            foreach (var method in methods)
            {
                InvokeMethod(instance, method);
            }
        }

        /// <summary>
        /// Invokes a method based on the method name and parameter types.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="methodToInvoke"></param>
        private void InvokeMethod(TInterface instance, MethodInvocation methodToInvoke)
        {
            var callParams = new List<object>();
            foreach (var param in methodToInvoke.Parameters)
            {
                if (param.ArrayAsList)
                {
                    var playBackListGenericType = param.Item.GetType().GetGenericArguments().FirstOrDefault();
                    var playbackList = ((System.Collections.IList)param.Item);
                    var playbackArrayInstance = Array.CreateInstance(playBackListGenericType, playbackList.Count);

                    var index = 0;
                    foreach (var listItem in playbackList)
                    {
                        playbackArrayInstance.SetValue(listItem, index);
                        index++;
                    }

                    callParams.Add(playbackArrayInstance);
                }
                else
                {
                    callParams.Add(param.Item);
                }
            }

            foreach (var type in _types)
            {
                // The argument types pick the overload; a null argument has no type to look the
                // method up by, so then the parameters are matched one by one.
                var method = (callParams.Contains(null) ? null : type.GetMethod(methodToInvoke.MethodName, callParams.Select(cp => cp.GetType()).ToArray()))
                    ?? type.GetMethods().FirstOrDefault(m => m.Name == methodToInvoke.MethodName && Accepts(m.GetParameters(), callParams));
                if (method != default(System.Reflection.MethodInfo))
                {
                    try
                    {
                        method.Invoke(instance, callParams.ToArray());
                        break;
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        // some methods explicitly throw exceptions such as a method
                        // explicitly throwing an exception when data is not found
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Null fits a reference or nullable parameter; any other argument must be an instance of
        /// the parameter type.
        /// </summary>
        private static bool Accepts(System.Reflection.ParameterInfo[] parameters, List<object> arguments)
        {
            return parameters.Length == arguments.Count
                && parameters.Zip(arguments, (p, a) => a == null ? !p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null : p.ParameterType.IsInstanceOfType(a)).All(fits => fits);
        }
    }
}
