// Stand-in for the remote application server: hosts BridgeService at the address given as the
// first argument and runs until it is stopped.
using System;
using System.ServiceModel;
using System.Threading;
using KNmNcdisBD.ServiceReference;

namespace AppServer
{
    public static class Program
    {
        public static ServiceHost Start(string address)
        {
            var host = new ServiceHost(typeof(BridgeService));
            host.AddServiceEndpoint(typeof(IBridgeService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
