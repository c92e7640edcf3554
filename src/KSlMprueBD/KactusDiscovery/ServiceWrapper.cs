/*
 * Creates a channel of contract T to the KSlMprueWCF endpoint at the given server and port, over
 * net.tcp with no transport security.
 */
using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/KSlMprueWCF"));
            Channel = factory.CreateChannel();
        }
    }
}
