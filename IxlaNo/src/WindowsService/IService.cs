/*
 * Disposable service with a single Start entry point.
 */
using System;

namespace IxlaNo.WindowsService
{
    public interface IService : IDisposable
    {
        void Start();
    }
}
