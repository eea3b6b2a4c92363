using System;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.Diagnostics;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.DeviceConnect.Cli
{
    public class DeviceConnectProxyAsync : IDataSinkService, IDisposable
    {
        public class Resource
        {
            public Resource(string devicePort, string deviceIdentifier) { }
        }

        public DeviceConnectProxyAsync(string host, AirStreamPeer peer, IDeviceAccessTicket ticket, DefaultLogProvider logProvider, string name, CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
        public Task Initialized { get; }
        public int Listen(IDeviceDescription device, int localPort, Resource resource, string name) { throw new NotSupportedException("[browser]"); }
        public int Listen(IDeviceDescription device, int localPort, string devicePort) { throw new NotSupportedException("[browser]"); }
        void IDataSinkService.OnConnected(int connectionId) { }
        void IDataSinkService.OnConnectionFailed(int connectionId, string reason, ConnectionFailureCode failureCode) { }
        void IDataSinkService.OnDataReceived(int connectionId, byte[] data, int sequenceNumber) { }
        void IDataSinkService.OnDisconnected(int connectionId, string reason, int sequenceNumber) { }
        public void Dispose() { }
    }
}
