/*
 * Client provider that can also hand out clients acting as a given user.
 */
using System;

namespace IxlaNo.Wcf
{
    public interface IActAsUserClientProvider<out T> : IClientProvider<T>, IDisposable
    {
        T GetClientActingAs(Guid userId, short? applicationId = null, Guid? sessionId = null);
    }
}
