// Stand-in for the DeviceConnect farm's servers: the Hub (AirStream, 127.0.0.1:10160), the Gateway of farm.json and the
// Hub's web server. They command other machines and devices in the real farm; here one process plays them from farm.json.
using System;
using System.IO;
using System.Net;
using System.Threading;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using BeldaRen.DeviceConnect.Cli;

namespace DeviceConnectServer
{
    public static class Program
    {
        public const int HubPort = 10160;

        public static void Main(string[] args)
        {
            var farm = Farm.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.json"));

            var hub = new AirStreamPeer(new AirStreamPeerConfiguration { ServiceFactory = new ServiceFactory(farm) });
            hub.AddService<IAirStreamHubService, HubService>(DeviceConnectApi.HubServiceName, DeviceConnectApi.HubServiceVersion);
            hub.Listen(new IPEndPoint(IPAddress.Loopback, HubPort));
            Console.WriteLine("Hub listening on 127.0.0.1:{0}", HubPort);

            var gateway = new AirStreamPeer(new AirStreamPeerConfiguration { ServiceFactory = new ServiceFactory(farm) });
            gateway.AddService<IAirStreamGatewayService, GatewayService>(AirStreamGatewayServiceConstants.ServiceName, AirStreamGatewayServiceConstants.ServiceVersion);
            gateway.Listen(new IPEndPoint(IPAddress.Loopback, farm.Gateway.Port));
            Console.WriteLine("{0} listening on 127.0.0.1:{1}", farm.Gateway.Name, farm.Gateway.Port);
            new WebServer(farm).Start();
            Console.WriteLine("Web server listening on 127.0.0.1:{0}", farm.WebPort);

            Console.WriteLine("Ready");

            Thread.Sleep(Timeout.Infinite);
        }

        private class ServiceFactory : IServiceFactory
        {
            private readonly Farm _farm;

            public ServiceFactory(Farm farm)
            {
                _farm = farm;
            }

            public object CreateInstance(Type serviceType)
            {
                return Activator.CreateInstance(serviceType, _farm);
            }
        }
    }
}
