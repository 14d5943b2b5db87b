/*
 * Disposable holder that exposes a Stream through GetStream.
 */
using System;
using System.IO;

namespace IxlaNo.Net
{
    public interface IStreamOwner : IDisposable
    {
        Stream GetStream();
    }
}
