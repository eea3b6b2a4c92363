/*
 * Forwards TCP connections accepted on the loopback interface to a port on a remote device,
 * through an AirStream gateway. Start connects to the gateway, redeems the access ticket and runs
 * the accept loop in the background. Each accepted client gets a connection id and asks the
 * gateway to connect, then waits to be signalled and pumps its bytes to the gateway in numbered
 * chunks. Calls arriving through the registered data sink service wake that waiting thread, write
 * incoming data to the socket and close connections. The _clients dictionary, locked on itself, is
 * the state that the reader threads and these callbacks share.
 */
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using BeldaRen.AirStream.Framework.Collections;

namespace BeldaRen.DeviceConnect.Cli
{
    /// <summary>
    /// The same instance is its own IServiceFactory, so data sink calls land on this object, where
    /// _clients lives.
    /// </summary>
    public class DeviceConnectProxy : IDataSinkService, IServiceFactory
    {
        public const string DataSinkServiceName = "com.lanvinor.datasink";
        public const int DataSinkServiceVersion = 1;

        static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        static readonly Guid DataTunnelApplicationId = new Guid("{BC52C921-5675-4E79-BAB2-67C44CFF6CDE}");
        static readonly Guid InstanceId = Guid.NewGuid();

        IAirStreamGatewayService _gateway;
        AirStreamPeer _peer;
        IAirStreamRemotePeer _gatewayPeer;
        IDeviceAccessTicket _ticket;
        /// <summary>
        /// Used as the gateway host only when the ticket carries no gateway address.
        /// </summary>
        string _fallbackAddress;

        TraceScope _trace;

        private Dictionary<int, Client> _clients;
        /// <summary>
        /// Incremented atomically, so the first connection gets id 1 and each later accepted
        /// connection gets the next number.
        /// </summary>
        private int _connectionCounter;

        public DeviceConnectProxy(IDeviceAccessTicket ticket, string fallbackAddress)
        {
            if (ticket == null)
            {
                throw new ArgumentNullException(nameof(ticket));
            }

            _ticket = ticket;
            _fallbackAddress = fallbackAddress;

            _clients = new Dictionary<int, Client>();

            _trace = new TraceScope(null, DataTunnelApplicationId, InstanceId);
        }

        /// <summary>
        /// Each gateway step blocks on .Result. A failure to connect, to get the gateway service or
        /// to redeem the ticket therefore throws here, wrapped in an AggregateException, before the
        /// listener is opened.
        /// </summary>
        public void Start(int listenPort, int remotePort)
        {
            _peer = new AirStreamPeer(new AirStreamPeerConfiguration { ServiceFactory = this, TotalNetworkBufferSize = 0x100000 });
            _peer.AddService<IDataSinkService, DeviceConnectProxy>(DataSinkServiceName, DataSinkServiceVersion);

            _gatewayPeer = _peer.Connect(_ticket.GatewayAddress ?? _fallbackAddress, _ticket.GatewayPort, "dC CLI:Gateway").Result;
            _gateway = _gatewayPeer.GetService<IAirStreamGatewayService>(AirStreamGatewayServiceConstants.ServiceName, AirStreamGatewayServiceConstants.ServiceVersion).Result;

            var redeemResult = _gateway.RedeemTicket(_ticket).Result;

            // Binding to loopback means only processes on this machine can open the tunnel.
            var listener = new TcpListener(IPAddress.Loopback, listenPort);
            listener.Start();

            // The accept loop runs on its own task, so Start returns once the listener is up.
            Task.Factory.StartNew(() => AcceptConnections(listener, remotePort));
        }

        void AcceptConnections(TcpListener listener, int remotePort)
        {
            // The loop never exits. Each client is handled on its own task, so one long-lived
            // connection does not hold up accepting the next.
            while (true)
            {
                var tcpClient = listener.AcceptTcpClient();

                // Turning off Nagle's algorithm sends small writes at once instead of holding them
                // for batching.
                tcpClient.NoDelay = true;

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        ConnectToDevice(tcpClient, remotePort);
                    }
                    catch (Exception ex)
                    {
                        // Cancellations are logged only at debug level and all other exceptions as
                        // errors. The finally block closes the socket in every case.
                        if (ex is TaskCanceledException)
                        {
                            // ignore, this is unfortunately normal.
                            _log.Debug("Unhandled exception in deviceConnect tunnel thread: TaskCanceledException");
                        }
                        else
                        {
                            _log.Error(ex, "Unhandled exception in deviceConnect tunnel thread.");
                        }
                    }
                    finally
                    {
                        tcpClient.Close();
                    }
                });
            }
        }

        /// <summary>
        /// Per-connection state, shared between the reader thread in ConnectToDevice and the data
        /// sink callbacks.
        /// </summary>
        class Client
        {
            public TcpClient TcpClient { get; set; }
            public ManualResetEvent ConnectEvent { get; set; }
            public bool IsConnected { get; set; }
            public EventSequence SendQueue { get; private set; }

            public Client()
            {
                SendQueue = new EventSequence();
            }

            /// <summary>
            /// Writes go through SendQueue, keyed by the gateway's sequence number, instead of
            /// going straight to the socket. OnDisconnected passes its close action through the
            /// same queue with its own sequence number.
            /// </summary>
            public void Write(int sequenceNumber, byte[] data, int offset, int length)
            {
                SendQueue.AddAndExecute(sequenceNumber, () => TcpClient.GetStream().Write(data, offset, length));
            }
        }

        /// <summary>
        /// The client is registered in _clients before the gateway is asked to connect, so a
        /// callback that arrives quickly can already find it.
        /// </summary>
        void ConnectToDevice(TcpClient tcpClient, int remotePort)
        {
            var connectionId = Interlocked.Increment(ref _connectionCounter);
            var stream = tcpClient.GetStream();
            var client = new Client() { TcpClient = tcpClient, ConnectEvent = new ManualResetEvent(false) };

            lock (_clients)
            {
                _clients[connectionId] = client;
            }

            // The target is the device's vendor identifier and remotePort joined by a colon, so
            // port 8100 gives a target ending in ":8100".
            _gateway.Connect(connectionId, $"{_ticket.DeviceVendorUniqueIdentifier}:{remotePort}", DataSinkServiceName);

            var data = new byte[8192];
            var bytesRead = 0;
            // This blocks, with no timeout, until OnConnected, OnConnectionFailed, OnDisconnected
            // or CloseConnection sets the event. IsConnected then tells success apart from
            // failure.
            client.ConnectEvent.WaitOne();
            if (!client.IsConnected)
            {
                // The connection failed, or ended at once, and was closed.
                client.ConnectEvent.Dispose();
                return;
            }

            var i = 0;
            try
            {
                _trace.Write("BeforeClientRead", "ConnectionId", connectionId, "SequenceNumber", i);
                {
                    // Read returns 0 when the local client closes its side, which ends the loop.
                    while ((bytesRead = stream.Read(data, 0, data.Length)) > 0)
                    {
                        _trace.Write("BeforeHubSend", "ConnectionId", connectionId, "SequenceNumber", i, "Length", bytesRead);

                        // A full buffer is passed as is. A shorter read is copied into an array of
                        // exactly that size, so a 100-byte read sends a 100-byte array.
                        if (bytesRead == data.Length)
                        {
                            // i counts chunks, so sequence numbers run 0, 1, 2 and so on.
                            _gateway.Send(connectionId, data, i++);
                        }
                        else
                        {
                            var sendData = new byte[bytesRead];
                            System.Buffer.BlockCopy(data, 0, sendData, 0, bytesRead);
                            _gateway.Send(connectionId, sendData, i++);
                        }
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                var message = $"Error reading from stream: {ex.Message}";
                _trace.Write("ConnectionException", "ConnectionId", connectionId, "Message", ex.Message);
                _log.Error(message);
            }
            catch (Exception ex)
            {
                _trace.Write("ConnectionException", "ConnectionId", connectionId, "Message", ex.Message);
                _log.Error(ex, "Unhandled exception .");
            }

            // Whether reading ended by the client closing or by an error, the gateway close
            // carries the next sequence number (3 after chunks 0 to 2), and local cleanup follows.
            _trace.Write("ConnectionEnd", "ConnectionId", connectionId);

            // We are done reading from the stream. Close the data sink connection
            _gateway.Close(connectionId, i++);
            CloseConnection(connectionId);
            // By this point CloseConnection has removed the client from _clients, so later
            // callbacks no longer find this event through the dictionary.
            client.ConnectEvent.Dispose();
        }

        /// <summary>
        /// Wakes the waiting reader with IsConnected true. Ids not in _clients are ignored.
        /// </summary>
        void IDataSinkService.OnConnected(int connectionId)
        {
            _log.Info("Connection {0} was connected.", connectionId);

            _trace.Write("OnConnected", "ConnectionId", connectionId);

            lock (_clients)
            {
                Client client;
                if (_clients.TryGetValue(connectionId, out client))
                {
                    client.IsConnected = true;
                    client.ConnectEvent.Set();
                }
            }
        }

        /// <summary>
        /// IsConnected is set false before the event, so the reader returns without reading.
        /// CloseConnection then closes the socket and drops the entry.
        /// </summary>
        void IDataSinkService.OnConnectionFailed(int connectionId, string reason, ConnectionFailureCode failureCode)
        {
            _trace.Write("OnConnectionFailed", "ConnectionId", connectionId, "Reason", reason);

            _log.Info($"Connection {connectionId} failed because: {reason}");
            lock (_clients)
            {
                Client client;
                if (_clients.TryGetValue(connectionId, out client))
                {
                    client.IsConnected = false;
                    client.ConnectEvent.Set();
                }
            }
            CloseConnection(connectionId);
        }

        /// <summary>
        /// The write starts under the _clients lock, so CloseConnection, which takes the same lock,
        /// cannot remove the client at the same moment. Data for unknown ids is dropped, and a
        /// socket IOException closes the connection.
        /// </summary>
        void IDataSinkService.OnDataReceived(int connectionId, byte[] data, int sequenceNumber)
        {
            lock (_clients)
            {
                try
                {
                    _trace.Write("OnDataReceived", "ConnectionId", connectionId, "SequenceNumber", sequenceNumber, "Length", data.Length);

                    Client client;
                    if (_clients.TryGetValue(connectionId, out client))
                    {
                        client.Write(sequenceNumber, data, 0, data.Length);
                    }
                }
                catch (System.IO.IOException)
                {
                    CloseConnection(connectionId);
                }
            }
        }

        /// <summary>
        /// For a known client, the close is queued with the disconnect's sequence number on the
        /// same queue as the writes. For an unknown id, CloseConnection only logs.
        /// </summary>
        void IDataSinkService.OnDisconnected(int connectionId, string reason, int sequenceNumber)
        {
            _trace.Write("OnDisconnected", "ConnectionId", connectionId, "SequenceNumber", sequenceNumber, "Reason", reason);

            lock (_clients)
            {
                Client client;
                if (_clients.TryGetValue(connectionId, out client))
                {
                    client.SendQueue.AddAndExecute(sequenceNumber, () =>
                    {
                        client.IsConnected = false;
                        client.ConnectEvent.Set();
                        CloseConnection(connectionId);
                    });
                }
                else
                {
                    CloseConnection(connectionId);
                }
            }
        }

        /// <summary>
        /// Hands out this same instance, and only for the DeviceConnectProxy type registered in
        /// Start; any other type throws.
        /// </summary>
        object IServiceFactory.CreateInstance(Type serviceType)
        {
            if (serviceType != typeof(DeviceConnectProxy))
            {
                throw new ArgumentOutOfRangeException(nameof(serviceType), "Service type not supported.");
            }

            return this;
        }

        /// <summary>
        /// Can be called more than once: later calls find no entry and only log. Setting the event
        /// wakes a reader still waiting in ConnectToDevice, which then sees IsConnected false.
        /// </summary>
        void CloseConnection(int connectionId)
        {
            _log.Info("Shutting down connection {0}", connectionId);

            _trace.Write("ClientCloseConnection", "ConnectionId", connectionId);

            lock (_clients)
            {
                Client client;
                if (_clients.TryGetValue(connectionId, out client))
                {
                    client.IsConnected = false;
                    client.TcpClient.Close();
                    client.ConnectEvent.Set();

                    _clients.Remove(connectionId);
                }
            }
        }
    }
}
