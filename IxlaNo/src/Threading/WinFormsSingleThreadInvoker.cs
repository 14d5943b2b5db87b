using System;
using System.ComponentModel;
using System.Threading;

namespace IxlaNo.Threading
{
    /// <summary>
    /// Implements the ISingleThreadInvoker and the ISynchronizeInvoke interfaces. The 
    /// latter interface makes instances compatible with the Windows Forms subsystem.
    /// This class is intended to ease the effort of making background code thread-aware
    /// in WinForms or WPF apps.
    /// </summary>
    public class WinFormsSingleThreadInvoker : ISingleThreadInvoker, ISynchronizeInvoke
    {
        /// <summary>
        /// Compared by reference against Thread.CurrentThread to decide whether a call must be
        /// marshalled or can run inline.
        /// </summary>
        readonly Thread _guiThread;
        readonly ISynchronizeInvoke _invoker;

        /// <summary>
        /// Static and set at most once per app domain through SetSharedInstance; it stays null
        /// until then.
        /// </summary>
        static WinFormsSingleThreadInvoker _sharedInstance;

        /// <summary>
        /// Construct a new invoker instance. The invoker is used to execute methods
        /// but ensures that the methods are executed on the given GUI thread.
        /// </summary>
        public WinFormsSingleThreadInvoker(ISynchronizeInvoke invoker, Thread guiThread)
        {
            // Neither argument is checked here; a null invoker only fails when a call actually
            // needs marshalling.
            _invoker = invoker;
            _guiThread = guiThread;
        }

        /// <summary>
        /// Construct a new invoker instance. The invoker is used to execute methods
        /// but ensures that the methods are executed on the thread of the given invoker.
        /// </summary>
        public WinFormsSingleThreadInvoker(ISingleThreadInvoker invoker)
        {
            _invoker = invoker;
            // The target thread is read once at construction, so the invoker must already know its
            // thread by then.
            _guiThread = invoker.Thread;
        }

        /// <summary>
        /// Execute a given method on the GUI thread.
        /// </summary>
        /// <param name="method">The method to execute.</param>
        public IAsyncResult BeginInvokeOrCall(Action method)
        {
            // On the GUI thread the method runs synchronously and null is returned, so callers
            // must not pass that result to EndInvoke.
            if (OnDifferentThread == false)
            {
                method();
                return null;
            }

            return BeginInvoke(method, null);
        }

        /// <summary>
        /// Execute a given method on the GUI thread.
        /// </summary>
        /// <param name="method">The method to execute.</param>
        public void InvokeOrCall(Action method)
        {
            // Calling Invoke from the GUI thread itself would re-enter the invoker, so the method
            // is called directly instead.
            if (OnDifferentThread == false)
                method();
            else
                Invoke(method, null);
        }

        /// <summary>
        /// Execute a given method with a set of parameters on the GUI thread.
        /// </summary>
        /// <param name="method">The method to execute.</param>
        /// <param name="args">The arguments to pass to the method.</param>
        /// <returns>The return value from the method.</returns>
        public object InvokeOrCall(Delegate method, object[] args)
        {
            // Reflection is used here, so an exception from the method arrives wrapped in a
            // TargetInvocationException, unlike the marshalled path.
            if (OnDifferentThread == false)
                return method.Method.Invoke(method.Target, args);

            return Invoke(method, args);
        }

        /// <summary>
        /// Returns true if calling the Invoke method will execute the method
        /// on a different thread. Returns false if calling Invoke will execute
        /// the method on the current thread.
        /// </summary>
        public bool OnDifferentThread
        {
            // Also true when no GUI thread was given, because the current thread is never null.
            get { return Thread.CurrentThread != _guiThread; }
        }

        /// <summary>
        /// The GUI thread.
        /// </summary>
        public Thread Thread
        {
            get { return _guiThread;  }
        }

        #region ISynchronizeInvoke Implementation

        /// <summary>
        /// Executes asynchronously on the GUI thread.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return _invoker.BeginInvoke(method, args);
        }

        /// <summary>
        /// Returns the result of calling BeginInvoke().
        /// </summary>
        public object EndInvoke(IAsyncResult result)
        {
            return _invoker.EndInvoke(result);
        }

        /// <summary>
        /// Invokes a delegate.
        /// </summary>
        public object Invoke(Delegate method, object[] args)
        {
            return _invoker.Invoke(method, args);
        }

        /// <summary>
        /// Returns true if the current thread is not the GUI thread.
        /// </summary>
        public bool InvokeRequired
        {
            get { return OnDifferentThread; }
        }

        #endregion

        #region Shared GUI Invoker

        /// <summary>
        /// Returns an instance of a shared GUI thread invoker instance. Must be
        /// configured prior to calling this method.
        /// </summary>
        /// <returns>The shared GUI thread invoker instance.</returns>
        public static WinFormsSingleThreadInvoker GetSharedInstance()
        {
            // Returns null until one of the SetSharedInstance overloads has been called.
            return _sharedInstance;
        }

        /// <summary>
        /// Sets the shared invoker instance. Only one time is setting allowed per app domain.
        /// </summary>
        /// <param name="instance">The ISingleThreadInvoker interface to bind against.</param>
        public static void SetSharedInstance(ISingleThreadInvoker instance)
        {
            if (instance == null)
                throw new ArgumentNullException("Cannot set shared gui invoker instance to null.");
            // This check and the assignment are not synchronized, so two threads setting at once
            // could both pass it.
            if (_sharedInstance != null)
                throw new InvalidOperationException("Can only set shared gui invoker instance once.");

            _sharedInstance = new WinFormsSingleThreadInvoker(instance);
        }

        /// <summary>
        /// Sets the shared invoker instance. Only one time is setting allowed per app domain.
        /// </summary>
        /// <param name="invoker">The ISynchronizeInvoke interface to bind against.
        /// This must be an instnance created on the GUI thread.</param>
        /// <param name="guiThread">The GUI thread.</param>
        public static void SetSharedInstance(ISynchronizeInvoke invoker, Thread guiThread)
        {
            // guiThread is not checked; passing null makes every call take the marshalled path.
            if (invoker == null)
                throw new ArgumentNullException("Cannot set shared gui invoker instance to null.");
            if (_sharedInstance != null)
                throw new InvalidOperationException("Can only set shared gui invoker instance once.");

            _sharedInstance = new WinFormsSingleThreadInvoker(invoker, guiThread);
        }

        #endregion
    }
}
