/*
 * Extends ISynchronizeInvoke with helpers tied to one Thread: OnDifferentThread tells callers
 * whether marshaling is needed before invoking or calling a delegate.
 */
using System;
using System.Threading;
using System.ComponentModel;

namespace IxlaNo.Threading
{
    public interface ISingleThreadInvoker : ISynchronizeInvoke
    {
        bool OnDifferentThread { get; }
        Thread Thread { get; }
        IAsyncResult BeginInvokeOrCall(Action method);
        void InvokeOrCall(Action method);
        object InvokeOrCall(Delegate method, object[] args);
    }
}
