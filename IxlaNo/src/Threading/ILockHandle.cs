using System;

namespace IxlaNo.Threading
{
    /// <summary>
    /// A held lock; disposing it releases the lock.
    /// </summary>
    public interface ILockHandle : IDisposable
    {
    }
}
