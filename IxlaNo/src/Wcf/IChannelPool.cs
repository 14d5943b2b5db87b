/*
 * Pool of WCF channels: take one, then return it for reuse, dispose it, or report a communication
 * exception against it.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public interface IChannelPool<T>
    {
        ChannelPoolItem<T> Take();
        void Return(ChannelPoolItem<T> channel);
        void Dispose(ChannelPoolItem<T> channel);
        void NoteException(ChannelPoolItem<T> channel, CommunicationException communicationException);
    }
}
