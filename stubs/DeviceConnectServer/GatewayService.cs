// Stand-in for the DeviceConnect Gateway service: admits the holders of tickets that the Hub issued, tunnels TCP
// connections to the devices, which this machine plays at their loopback addresses, serves each device's Appium and
// starts its web browser. One instance serves one connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.IO;
using BeldaRen.AirStream.Framework.Collections;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace DeviceConnectServer
{
    public partial class GatewayService : IAirStreamGatewayService
    {
        private readonly Farm _farm;
        private readonly HashSet<string> _admitted = new HashSet<string>();
        private readonly Dictionary<int, Tunnel> _tunnels = new Dictionary<int, Tunnel>();
        private readonly Dictionary<string, Task<IDataSinkService>> _sinks = new Dictionary<string, Task<IDataSinkService>>();

        public GatewayService(Farm farm)
        {
            _farm = farm;
        }

        private class Tunnel
        {
            public TcpClient Client;
            public readonly EventSequence Sequence = new EventSequence();
        }

        /// <summary>
        /// Admits the caller to the ticket's device when the Hub issued the ticket for that device and the device is
        /// still held by the ticket's user.
        /// </summary>
        public Task<INull> RedeemTicket(IDeviceAccessTicket ticket)
        {
            lock (_farm.Lock)
            {
                var issued = ticket == null ? null : _farm.Tickets.FirstOrDefault(t => t.Serial == ticket.Serial);
                var device = issued == null ? null : _farm.Device(issued.DeviceId);

                if (device == null || device.VendorUniqueIdentifier != ticket.DeviceVendorUniqueIdentifier || device.RetainedById != issued.UserId)
                {
                    throw new UnauthorizedAccessException("The ticket was not issued for this device, or the device was released.");
                }

                lock (_admitted)
                {
                    _admitted.Add(device.VendorUniqueIdentifier);
                }

                return Task.FromResult<INull>(null);
            }
        }

        /// <summary>
        /// Opens "vendor id:port" on the device and answers on the caller's data sink.
        /// </summary>
        public void Connect(int connectionId, string target, string sinkServiceName)
        {
            var sink = this.GetSink(sinkServiceName);
            var slash = target.IndexOf('/');
            var resource = slash < 0 ? null : target.Substring(slash + 1);
            var endPoint = slash < 0 ? target : target.Remove(slash);
            var separator = endPoint.LastIndexOf(':');
            var vendorId = separator < 0 ? endPoint : endPoint.Remove(separator);
            int port;

            Task.Run(async () =>
            {
                var device = this.AdmittedDevice(vendorId);

                if (device == null || !int.TryParse(endPoint.Substring(separator + 1), out port))
                {
                    (await sink).OnConnectionFailed(connectionId, $"No ticket admits this connection to {target}.", ConnectionFailureCode.InvalidTarget);
                    return;
                }

                var tunnel = new Tunnel { Client = new TcpClient { NoDelay = true } };

                try
                {
                    var (address, devicePort) = this.DeviceEndPoint(device, port);
                    await tunnel.Client.ConnectAsync(address, devicePort);

                    if (resource != null)
                    {
                        await IOSWebDebuggingProtocolClient.WriteMessage(tunnel.Client.GetStream(), resource, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    (await sink).OnConnectionFailed(connectionId, ex.Message, ConnectionFailureCode.ConnectionRefused);
                    return;
                }

                lock (_tunnels)
                {
                    _tunnels[connectionId] = tunnel;
                }

                (await sink).OnConnected(connectionId);
                await Pump(connectionId, tunnel, await sink);
            });
        }

        public void Send(int connectionId, byte[] data, int sequenceNumber)
        {
            this.InSequence(connectionId, sequenceNumber, tunnel => tunnel.Client.GetStream().Write(data, 0, data.Length));
        }

        public void Close(int connectionId, int sequenceNumber)
        {
            this.InSequence(connectionId, sequenceNumber, tunnel => tunnel.Client.Close());
        }

        private void InSequence(int connectionId, int sequenceNumber, Action<Tunnel> action)
        {
            Tunnel tunnel;

            lock (_tunnels)
            {
                _tunnels.TryGetValue(connectionId, out tunnel);
            }

            try
            {
                tunnel?.Sequence.AddAndExecute(sequenceNumber, () => action(tunnel));
            }
            catch (Exception)
            {
                tunnel.Client.Close();
            }
        }

        private static async Task Pump(int connectionId, Tunnel tunnel, IDataSinkService sink)
        {
            var sequenceNumber = 0;
            var reason = "The device closed the connection.";
            var buffer = new byte[65536];

            try
            {
                var stream = tunnel.Client.GetStream();
                int read;

                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    sink.OnDataReceived(connectionId, data, sequenceNumber++);
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            tunnel.Client.Close();

            try
            {
                sink.OnDisconnected(connectionId, reason, sequenceNumber);
            }
            catch (AirStreamPeerException)
            {
                // The caller is gone.
            }
        }

        private Task<IDataSinkService> GetSink(string sinkServiceName)
        {
            var caller = ServiceOperationContext.RemotePeer.Value;

            lock (_sinks)
            {
                if (!_sinks.TryGetValue(sinkServiceName, out var sink))
                {
                    sink = caller.GetService<IDataSinkService>(sinkServiceName);
                    _sinks[sinkServiceName] = sink;
                }

                return sink;
            }
        }

        private DeviceRecord AdmittedDevice(string vendorId)
        {
            lock (_admitted)
            {
                if (!_admitted.Contains(vendorId))
                {
                    return null;
                }
            }

            lock (_farm.Lock)
            {
                return _farm.Devices.First(d => d.VendorUniqueIdentifier == vendorId);
            }
        }

        public Task<INull> Ping() => Task.FromResult<INull>(null);
        public Task<ILaunchResult> LaunchApplication(string vendorUniqueId, string applicationIdentifier, IPropertyValue[] options = null) => throw new NotSupportedException();
        public Task<IOperationResult> TerminateAllApplications(string vendorUniqueId) => throw new NotSupportedException();
        public Task<IOperationResult> TerminateAllConnections(string vendorUniqueId) => throw new NotSupportedException();
        public Task<IOperationResult> InstallApplication(string vendorUniqueId, string applicationBlob) => throw new NotSupportedException();
        public Task<IDeviceHardwareInfo> GetDeviceHardwareInfo(string vendorId) => throw new NotSupportedException();
        public Task<IOperationResult<string>> GetLogBuffer(string vendorUniqueId, string filterSpec) => throw new NotSupportedException();
        public Task<IOperationResult> UninstallApplication(string vendorUniqueId, string applicationIdentifier, bool preserveData) => throw new NotSupportedException();
        public Task<IOperationResult<IDeviceApplicationInfo[]>> GetInstalledApplications(string vendorId) => throw new NotSupportedException();
        public Task<INull> SetMinimumTicketSerial(string vendorUniqueId, long serial) => throw new NotSupportedException();
        public Task<INull> SetActivityMonitor(string vendorUniqueId, ActivityMonitorStatus status) => throw new NotSupportedException();
        public Task<INull> UninstallUserApplications(string vendorUniqueId) => throw new NotSupportedException();
        public Task<bool> HasApplicationInstalled(string vendorUniqueId, string bundleId) => throw new NotSupportedException();
        public Task<byte[]> GetLocalPairRecord(string vendorUniqueId) => throw new NotSupportedException();
        public Task<IAirStreamGatewayInformation> GatewayInformation(AirStreamGatewayInformationKind kind) => throw new NotSupportedException();
        public Task<IUsbHub[]> UsbHubList() => throw new NotSupportedException();
        public Task<INull> UsbHubSetDeviceState(string usbHubSerialNumber, int usbHubPortNumber, UsbHubPortState state) => throw new NotSupportedException();
        public Task<INull> UsbHubReboot(string usbHubSerialNumber) => throw new NotSupportedException();
        public Task<string> UsbHubCommand(string usbHubSerialNumber, string command) => throw new NotSupportedException();
        public Task<INull> BluetoothSendAxAction(string vendorUniqueId, AxAction action) => throw new NotSupportedException();
        public Task<AppiumStartServiceResult> AppiumStartService(string vendorUniqueId, IPropertyValue[] options) => throw new NotSupportedException();
        public Task<INull> AppiumStopService(string vendorUniqueId, string reason, string sessionId = null) => throw new NotSupportedException();
        public Task<IVersion> AppiumGetMaxOSSupported(DeviceOperatingSystem operatingSystem, string appiumVersion) => throw new NotSupportedException();
        public Task<bool> AppiumIsSessionAlive(string vendorUniqueId, string sessionId) => throw new NotSupportedException();
        public Task<IAppiumSessionInfo> AppiumGetSessionId(string vendorUniqueId) => throw new NotSupportedException();
        public Task<IOperationResult> RebootDevice(string vendorUniqueId, IPropertyValue[] options = null) => throw new NotSupportedException();
        public Task<string> StreamingMediaRequestOffer(string vendorUniqueId) => throw new NotSupportedException();
        public Task<INull> StreamingMediaAnswerOffer(string vendorUniqueId, string answerSdp) => throw new NotSupportedException();
    }
}
