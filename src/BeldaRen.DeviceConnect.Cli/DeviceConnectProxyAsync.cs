/*
 * Forwards TCP connections accepted on local loopback ports to ports on a device through a
 * Gateway. The constructor starts InitializeAsync, which connects to the Gateway named in the
 * ticket, gets its service and redeems the ticket. Until that finishes, _gateway is null: a
 * connection accepted earlier throws inside Carry, and that connection is closed. Each Listen
 * starts an accept loop that hands every client to Carry. Carry registers a Tunnel under a new id,
 * asks the Gateway to connect, and once OnConnected answers, sends the client's bytes with rising
 * sequence numbers. Data coming back arrives on the IDataSinkService callbacks, which find the
 * Tunnel by id. Canceling the token, or calling Dispose, runs Close.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.Diagnostics;
using BeldaRen.AirStream.Framework.Collections;
using BeldaRen.AirStream.Framework.Threading;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using NLog;

namespace BeldaRen.DeviceConnect.Cli
{
    /// <summary>
    /// Carries the connections accepted on local ports to a device through its Gateway's data tunnel, on a Gateway
    /// connection of its own that redeems the ticket; the Gateway answers on the data sink that the peer serves.
    /// </summary>
    public class DeviceConnectProxyAsync : IDataSinkService, IDisposable
    {
        /// <summary>
        /// Sent with every Gateway.Connect as the name of the data-sink service that should receive
        /// that connection's callbacks.
        /// </summary>
        public const string DataSinkServiceName = "com.beldareninc.datasinkasync";

        /// <summary>
        /// A resource behind a device port, such as one web view of the web inspector.
        /// </summary>
        public class Resource
        {
            public Resource(string devicePort, string deviceIdentifier)
            {
                this.DevicePort = devicePort;
                this.DeviceIdentifier = deviceIdentifier;
            }

            public string DevicePort { get; private set; }

            public string DeviceIdentifier { get; private set; }
        }

        /// <summary>
        /// Per-connection state. Connected completes with true from OnConnected, or with false from
        /// CloseConnection. RunContinuationsAsynchronously keeps Carry's continuation from running
        /// inline on the thread that completes it. Received is given each inbound sequence number
        /// together with the action to run for it.
        /// </summary>
        private class Tunnel
        {
            public TcpClient Client;
            public readonly TaskCompletionSource<bool> Connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly EventSequence Received = new EventSequence();
        }

        private readonly IDeviceAccessTicket _ticket;
        private readonly ILogger _log;
        private readonly CancellationTokenSource _cancel;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly Dictionary<int, Tunnel> _tunnels = new Dictionary<int, Tunnel>();
        private IAirStreamGatewayService _gateway;
        private IAirStreamRemotePeer _gatewayPeer;
        /// <summary>
        /// Incremented with Interlocked, so concurrent accepts get distinct ids. The first
        /// connection gets id 1.
        /// </summary>
        private int _connectionCounter;

        public DeviceConnectProxyAsync(string host, AirStreamPeer peer, IDeviceAccessTicket ticket, DefaultLogProvider logProvider, string name, CancellationToken cancel)
        {
            _ticket = ticket;
            _log = logProvider.GetLogger(name);
            // The linked source lets both the caller's token and Dispose cancel. If the token is
            // already canceled, Register runs Close immediately, while nothing has been opened
            // yet.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            _cancel.Token.Register(this.Close);
            // Connect or redemption failures surface only when Initialized is awaited.
            Initialized = this.InitializeAsync(host, peer, name);
        }

        public Task Initialized { get; private set; }

        private async Task InitializeAsync(string host, AirStreamPeer peer, string name)
        {
            // A ticket without a Gateway address falls back to the host the caller passed in.
            _gatewayPeer = await peer.Connect(_ticket.GatewayAddress ?? host, _ticket.GatewayPort, name);
            _gateway = await _gatewayPeer.GetService<IAirStreamGatewayService>(AirStreamGatewayServiceConstants.ServiceName, AirStreamGatewayServiceConstants.ServiceVersion);
            await _gateway.RedeemTicket(_ticket);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) for connections to a resource of the device; returns the port.
        /// </summary>
        public int Listen(IDeviceDescription device, int localPort, Resource resource, string name)
        {
            // A resource with DevicePort "9222" and DeviceIdentifier "x" gives the target "<vendor
            // id>:9222/x". Here device is used only for logging.
            return this.ListenOn(device, localPort, $"{_ticket.DeviceVendorUniqueIdentifier}:{resource.DevicePort}/{resource.DeviceIdentifier}");
        }

        public int Listen(IDeviceDescription device, int localPort, string devicePort)
        {
            return this.ListenOn(device, localPort, $"{_ticket.DeviceVendorUniqueIdentifier}:{devicePort}");
        }

        private int ListenOn(IDeviceDescription device, int localPort, string target)
        {
            // A localPort of 0 lets the system pick a free port, which is read back from
            // LocalEndpoint for the log line and the return value.
            var listener = new TcpListener(IPAddress.Loopback, localPort);
            listener.Start();

            lock (_listeners)
            {
                _listeners.Add(listener);
            }

            // Close may already have stopped every listener before this one was added, so this
            // listener is stopped too. Because it is added under the lock before the check, either
            // Close or this check catches it.
            if (_cancel.IsCancellationRequested)
            {
                listener.Stop();
            }

            _log.Debug("Forwarding 127.0.0.1:{0} to {1} ({2})", ((IPEndPoint)listener.LocalEndpoint).Port, target, device?.Name);

            // The loop ends only when AcceptTcpClientAsync throws, which happens once the listener
            // is stopped.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;

                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Not awaited, so accepting continues while each connection runs on its own.
                    this.Carry(client, target).Forget();
                }
            });

            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private async Task Carry(TcpClient client, string target)
        {
            var connectionId = Interlocked.Increment(ref _connectionCounter);
            var tunnel = new Tunnel { Client = client };
            client.NoDelay = true;

            lock (_tunnels)
            {
                // Registered before Gateway.Connect so that OnConnected for this id can find the
                // tunnel.
                _tunnels[connectionId] = tunnel;
            }

            var sequenceNumber = 0;

            try
            {
                // The answer comes back through OnConnected or OnConnectionFailed, and those
                // callbacks complete tunnel.Connected.
                _gateway.Connect(connectionId, target, DataSinkServiceName);

                // This is false when CloseConnection ran first, for example after
                // OnConnectionFailed, and then nothing is sent.
                if (await tunnel.Connected.Task)
                {
                    var buffer = new byte[65536];
                    int read;

                    // A read of 0 means the local client closed its side. Cancellation or a closed
                    // client throws instead, and control goes to the catch.
                    while ((read = await client.GetStream().ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
                    {
                        // The data is copied because buffer is reused for the next read while the
                        // Gateway may still hold the sent array.
                        var data = new byte[read];
                        Buffer.BlockCopy(buffer, 0, data, 0, read);
                        // Sequence numbers start at 0. After three chunks numbered 0, 1 and 2,
                        // Close carries 3, so the close follows the last chunk in order.
                        _gateway.Send(connectionId, data, sequenceNumber++);
                    }

                    _gateway.Close(connectionId, sequenceNumber);
                }
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "Connection {0} to {1} ended.", connectionId, target);
            }

            // Reached on every path, whether the connection ended normally or with an exception,
            // so the tunnel is always removed and the client closed.
            this.CloseConnection(connectionId);
        }

        private Tunnel Find(int connectionId)
        {
            lock (_tunnels)
            {
                Tunnel tunnel;
                _tunnels.TryGetValue(connectionId, out tunnel);
                return tunnel;
            }
        }

        /// <summary>
        /// Lookup and removal take the lock separately. A second call for the same id finds nothing
        /// and does nothing. Completing Connected with false releases a Carry still waiting, and
        /// closing the client ends Carry's read loop.
        /// </summary>
        private void CloseConnection(int connectionId)
        {
            var tunnel = this.Find(connectionId);

            lock (_tunnels)
            {
                _tunnels.Remove(connectionId);
            }

            tunnel?.Connected.TrySetResult(false);
            tunnel?.Client.Close();
        }

        /// <summary>
        /// An id that is already closed is not found, so the callback is ignored.
        /// </summary>
        void IDataSinkService.OnConnected(int connectionId)
        {
            this.Find(connectionId)?.Connected.TrySetResult(true);
        }

        void IDataSinkService.OnConnectionFailed(int connectionId, string reason, ConnectionFailureCode failureCode)
        {
            _log.Info("Connection {0} failed ({1}): {2}", connectionId, failureCode, reason);
            this.CloseConnection(connectionId);
        }

        void IDataSinkService.OnDataReceived(int connectionId, byte[] data, int sequenceNumber)
        {
            var tunnel = this.Find(connectionId);

            try
            {
                // A failed write, such as one to a local client that has gone away, closes the
                // connection.
                tunnel?.Received.AddAndExecute(sequenceNumber, () => tunnel.Client.GetStream().Write(data, 0, data.Length));
            }
            catch (Exception)
            {
                this.CloseConnection(connectionId);
            }
        }

        void IDataSinkService.OnDisconnected(int connectionId, string reason, int sequenceNumber)
        {
            // The close goes through the same Received sequence as the writes, with the sequence
            // number the Gateway sent.
            this.Find(connectionId)?.Received.AddAndExecute(sequenceNumber, () => this.CloseConnection(connectionId));
        }

        public void Dispose()
        {
            // Dispose only cancels. Close then runs through the registration made in the
            // constructor.
            _cancel.Cancel();
        }

        /// <summary>
        /// Stops listening and closes every connection, when the proxy is disposed or its work canceled.
        /// </summary>
        private void Close()
        {
            lock (_listeners)
            {
                // Stopping a listener makes its accept loop's await throw, which ends that loop.
                _listeners.ForEach(l => l.Stop());
            }

            lock (_tunnels)
            {
                foreach (var tunnel in _tunnels.Values)
                {
                    // Closing a client makes its Carry fail its read, and that Carry then removes
                    // the tunnel through CloseConnection once this lock is released.
                    tunnel.Client.Close();
                }
            }

            // The Gateway connection is null when Close runs before InitializeAsync has connected.
            _gatewayPeer?.Disconnect();
        }
    }
}
