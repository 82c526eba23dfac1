// Stand-in for the discovery library's ServiceWrapper: builds a WCF session channel to
// <base address>/<service name> over net.tcp without security.
using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string baseAddress, string serviceName)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), baseAddress + "/" + serviceName);
            Channel = factory.CreateChannel();
        }

        public T Channel { get; }
    }
}
