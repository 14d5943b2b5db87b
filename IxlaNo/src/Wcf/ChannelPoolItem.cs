/*
 * Pairs a channel with the ChannelFactory that created it, which lets a pool tell the channel's
 * transport apart, as MulticastChannelPool.NoteException does.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public class ChannelPoolItem<T>
    {
        public ChannelPoolItem(ChannelFactory<T> channelFactory, T channel)
        {
            ChannelFactory = channelFactory;
            Channel = channel;
        }

        public ChannelFactory<T> ChannelFactory { get; }

        public T Channel { get; }
    }
}
