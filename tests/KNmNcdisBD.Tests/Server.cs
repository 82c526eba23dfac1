using System;
using System.ServiceModel;
using Xunit;

namespace KNmNcdisBD.Tests
{
    /// <summary>The stand-in application server, hosted in the test process on a loopback port.</summary>
    public class Server : IDisposable
    {
        public const string BaseAddress = "net.tcp://localhost:18523", ServiceName = "KNmNcdisWCF";
        private ServiceHost host;

        public Server() { Start(); }
        public void Stop() => host.Abort();
        public void Start() => host = AppServer.Program.Start(BaseAddress + "/" + ServiceName);
        public void Restart() { Stop(); Start(); }
        public void Dispose() => Stop();

        /// <summary>A KNmNcdis as the Delphi client makes it: Set_Appserver first, then the login.</summary>
        public static KNmNcdis Connect(string user)
        {
            var client = new KNmNcdis();
            client.Set_Appserver(BaseAddress, ServiceName);
            client.ProgramLogin(new object[] { user, "secret" }, out object data, out string error);
            return client;
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<Server> { }
}
