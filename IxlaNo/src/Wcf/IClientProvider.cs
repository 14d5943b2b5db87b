/*
 * Disposable source of client objects, covariant in T.
 */
using System;

namespace IxlaNo.Wcf
{
    public interface IClientProvider<out T> : IDisposable
    {
        T GetClient();
    }
}
