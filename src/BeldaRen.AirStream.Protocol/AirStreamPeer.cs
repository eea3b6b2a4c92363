/*
 * Runs the AirStream protocol over TCP. Every connection, whether opened by Connect or accepted by
 * Listen, becomes a Connection. A Connection frames messages as a 32-bit length, a varint channel
 * and a body, and routes each incoming body by channel to a bound object and its handler. Channel
 * 0 on both ends is a ServiceBinder: a remote GetService asks it to create a registered service on
 * a new channel, and calls then travel through a MessagePort for that channel. Answers are read in
 * order on the receive loop, and calls run on the thread pool. Dispose stops the listeners, then
 * disconnects every connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Threading;

namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// The local end of AirStream connections: it listens for and opens TCP connections, serves its registered services
    /// on each of them and binds the services of the remote end.
    /// </summary>
    public class AirStreamPeer : IAirStreamLocalPeer
    {
        /// <summary>
        /// Supplies ServiceFactory, which builds service instances, and ServiceObjectFactory, which
        /// builds proxies and message dispatchers.
        /// </summary>
        private readonly AirStreamPeerConfiguration _configuration;
        /// <summary>
        /// Registrations by service name, guarded by locking the dictionary itself; a later
        /// AddService with the same name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, ServiceRegistration> _services = new Dictionary<string, ServiceRegistration>();
        /// <summary>
        /// Listeners started by Listen, kept so Dispose can stop them.
        /// </summary>
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        /// <summary>
        /// Live connections; each removes itself on its Disconnected event.
        /// </summary>
        private readonly List<Connection> _connections = new List<Connection>();
        /// <summary>
        /// Accept loops see this only at their next check; stopping the listener is what ends an
        /// accept already waiting.
        /// </summary>
        private bool _disposed;

        public AirStreamPeer(AirStreamPeerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<IAirStreamRemotePeer> Connect(string hostName, int port)
        {
            return this.Connect(hostName, port, null);
        }

        /// <summary>
        /// A failed connect closes the client and raises AirStreamPeerException, with the cause as
        /// inner exception.
        /// </summary>
        public async Task<IAirStreamRemotePeer> Connect(string hostName, int port, string connectionName)
        {
            var client = new TcpClient();

            try
            {
                await client.ConnectAsync(hostName, port).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // No Connection owns the client yet, so it is closed here.
                client.Close();
                throw new AirStreamPeerException($"Unable to connect {connectionName ?? "peer"} to {hostName}:{port}: {ex.Message}", ex);
            }

            // Without a name the connection is called host:port, e.g. "hub:4000", and that name
            // appears in its disconnect errors.
            return this.Start(client, connectionName ?? $"{hostName}:{port}");
        }

        public void Listen(IPEndPoint endPoint)
        {
            var listener = new TcpListener(endPoint);
            // Start binds at once, so a port already in use fails here, synchronously, before any
            // loop runs.
            listener.Start();

            lock (_listeners)
            {
                _listeners.Add(listener);
            }

            // The accept loop runs on the thread pool and returns on the first accept failure,
            // which Dispose causes by stopping the listener.
            Task.Run(async () =>
            {
                while (!_disposed)
                {
                    TcpClient client;

                    try
                    {
                        client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Each accepted client is named after the text of its remote endpoint.
                    this.Start(client, client.Client.RemoteEndPoint.ToString());
                }
            });
        }

        public void AddService<TInterface, TImplementation>(string serviceName)
        {
            this.AddService<TInterface, TImplementation>(serviceName, 0);
        }

        /// <summary>
        /// Only the types are stored; ServiceFactory is asked for an instance on each remote bind
        /// and each local GetService.
        /// </summary>
        public void AddService<TInterface, TImplementation>(string serviceName, int version)
        {
            lock (_services)
            {
                _services[serviceName] = new ServiceRegistration
                {
                    Interface = typeof(TInterface),
                    Implementation = typeof(TImplementation),
                    Version = version
                };
            }
        }

        public Task<T> GetService<T>(string serviceName)
        {
            return this.GetService<T>(serviceName, 0);
        }

        /// <summary>
        /// Local lookup returns the implementation itself, cast to T, in a completed task; an
        /// unknown name, a too-high version or a bad cast throws synchronously instead of faulting
        /// the task.
        /// </summary>
        public Task<T> GetService<T>(string serviceName, int version)
        {
            return Task.FromResult((T)this.CreateService(serviceName, version).Item2);
        }

        public void Dispose()
        {
            // Listeners stop before connections are disconnected, so accepting ends first.
            _disposed = true;

            lock (_listeners)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }

            Connection[] connections;

            lock (_connections)
            {
                // A copy is taken because each Disconnect raises Disconnected, whose handler
                // removes the connection from this list under the same lock.
                connections = _connections.ToArray();
            }

            foreach (var connection in connections)
            {
                connection.Disconnect();
            }
        }

        private Connection Start(TcpClient client, string name)
        {
            // NoDelay turns off Nagle's algorithm, so the separate header and body writes of a
            // small message go out without waiting.
            client.NoDelay = true;
            // The connection is listed before its receive loop starts, so even one that drops at
            // once finds itself in the list to remove.
            var connection = new Connection(this, client, name);

            lock (_connections)
            {
                _connections.Add(connection);
            }

            connection.Disconnected += (sender, e) =>
            {
                lock (_connections)
                {
                    _connections.Remove(connection);
                }
            };

            connection.Start();
            return connection;
        }

        /// <summary>
        /// A registration serves any requested version up to its own; e.g. one registered at 2
        /// serves requests for 0, 1 or 2 and refuses 3.
        /// </summary>
        private Tuple<ServiceRegistration, object> CreateService(string serviceName, int version)
        {
            ServiceRegistration registration;

            lock (_services)
            {
                _services.TryGetValue(serviceName, out registration);
            }

            if (registration == null)
            {
                throw new AirStreamPeerException($"Service '{serviceName}' is not available.");
            }

            if (registration.Version < version)
            {
                throw new AirStreamPeerException($"Service '{serviceName}' version {version} is not available (version {registration.Version} is).");
            }

            // Item1 keeps the registration so the binder can reach its Interface type.
            return Tuple.Create(registration, _configuration.ServiceFactory.CreateInstance(registration.Implementation));
        }

        /// <summary>
        /// Interface selects the message dispatcher, Implementation is instantiated, and Version is
        /// the highest version served.
        /// </summary>
        private class ServiceRegistration
        {
            public Type Interface;
            public Type Implementation;
            public int Version;
        }

        /// <summary>
        /// Binds the services of the local peer for the remote end; a request names the service and, after a '/', its version.
        /// </summary>
        private class ServiceBinder : IServiceBinder
        {
            private readonly Connection _connection;

            public ServiceBinder(Connection connection)
            {
                _connection = connection;
            }

            /// <summary>
            /// "Name/2" binds version 2 of Name, and a name without '/' means version 0;
            /// LastIndexOf lets the name contain '/', so "a/b/3" is "a/b" at version 3. A
            /// non-numeric version makes int.Parse throw.
            /// </summary>
            public Task<int> BindService(string serviceName)
            {
                var separator = serviceName.LastIndexOf('/');
                var version = separator < 0 ? 0 : int.Parse(serviceName.Substring(separator + 1));
                var service = _connection.Peer.CreateService(separator < 0 ? serviceName : serviceName.Remove(separator), version);
                // The dispatcher is chosen by the registered interface, not by the implementation
                // type.
                var dispatcher = _connection.Peer._configuration.ServiceObjectFactory.GetMessageDispatcher(service.Item1.Interface);

                // The new instance gets the next free channel on this connection, and that number
                // goes back to the remote end.
                return Task.FromResult(_connection.BindObject(service.Item2, dispatcher));
            }
        }

        /// <summary>
        /// One TCP connection. Each message is a 32-bit length, then the varint channel it is sent to, then its body;
        /// channel 0 is the service binder of each end.
        /// </summary>
        private class Connection : IAirStreamRemotePeer, IServiceObjectContext
        {
            private readonly TcpClient _client;
            private readonly Stream _stream;
            private readonly string _name;
            /// <summary>
            /// Keeps a frame's header and body together on the stream when several threads send.
            /// </summary>
            private readonly object _sendLock = new object();
            /// <summary>
            /// Maps each local channel to its target object and the handler that reads a message
            /// into it.
            /// </summary>
            private readonly Dictionary<int, Tuple<object, Action<Stream, object, IServiceObjectContext, int>>> _objects =
                new Dictionary<int, Tuple<object, Action<Stream, object, IServiceObjectContext, int>>>();
            /// <summary>
            /// Numbers interfaces for outgoing serialization, from 1, in order of first use.
            /// </summary>
            private readonly Dictionary<Guid, int> _typeIds = new Dictionary<Guid, int>();
            /// <summary>
            /// Reverse table for incoming messages, filled by
            /// SetInterfaceIdentifierForDeserialization.
            /// </summary>
            private readonly Dictionary<int, Guid> _interfaceIds = new Dictionary<int, Guid>();
            /// <summary>
            /// Channel 0 is reserved for the binder, so bound objects start at 1.
            /// </summary>
            private int _nextChannel = 1;
            /// <summary>
            /// 1 while connected; Disconnect swaps it to 0 exactly once.
            /// </summary>
            private int _connected = 1;

            public readonly AirStreamPeer Peer;

            public event EventHandler Disconnected;

            public Connection(AirStreamPeer peer, TcpClient client, string name)
            {
                this.Peer = peer;
                _client = client;
                _stream = client.GetStream();
                _name = name;

                var factory = peer._configuration.ServiceObjectFactory;
                // Channel 0 is bound before Start, so the other end can bind services from its
                // first message.
                _objects[0] = Tuple.Create<object, Action<Stream, object, IServiceObjectContext, int>>(
                    new ServiceBinder(this), factory.GetMessageDispatcher(typeof(IServiceBinder)));
            }

            public bool IsConnected => _connected == 1;

            private IServiceObjectFactory Factory => this.Peer._configuration.ServiceObjectFactory;

            public void Start()
            {
                // Call this once, after construction; Receive then runs on the thread pool until
                // the stream ends or fails.
                Task.Run(this.Receive);
            }

            public Task<T> GetService<T>(string serviceName)
            {
                return this.GetService<T>(serviceName, 0);
            }

            /// <summary>
            /// Asks the remote binder on channel 0 for the service, e.g. "Name/2" for version 2,
            /// then makes a proxy whose messages go to the returned channel; version 0 sends the
            /// bare name, which the binder reads as 0.
            /// </summary>
            public async Task<T> GetService<T>(string serviceName, int version)
            {
                var binder = this.Factory.Create<IServiceBinder>(this.GetRemoteChannelPort(0), this);
                var channel = await binder.BindService(version == 0 ? serviceName : serviceName + "/" + version).ConfigureAwait(false);

                return this.Factory.Create<T>(this.GetRemoteChannelPort(channel), this);
            }

            public void Disconnect()
            {
                // Only the first caller passes, so the close, the failing of waiters and the event
                // happen once even when Send and Receive both end the connection.
                if (System.Threading.Interlocked.Exchange(ref _connected, 0) == 0)
                {
                    return;
                }

                _client.Close();

                Tuple<object, Action<Stream, object, IServiceObjectContext, int>>[] pending;

                lock (_objects)
                {
                    // Every bound object is dropped; those that are TaskCompletionSource<object>
                    // are failed, so whoever awaits them gets AirStreamPeerException instead of
                    // waiting forever.
                    pending = _objects.Values.ToArray();
                    _objects.Clear();
                }

                foreach (var completion in pending.Select(p => p.Item1).OfType<TaskCompletionSource<object>>())
                {
                    completion.TrySetException(new AirStreamPeerException($"The connection {_name} was closed."));
                }

                // Raised outside the lock; the peer's handler removes this connection from its
                // list.
                this.Disconnected?.Invoke(this, EventArgs.Empty);
            }

            public int BindObject(object obj, Action<Stream, object, IServiceObjectContext, int> messageHandler)
            {
                lock (_objects)
                {
                    // Channel numbers only rise, so a released number is not handed out again.
                    var channel = _nextChannel++;
                    _objects[channel] = Tuple.Create(obj, messageHandler);
                    return channel;
                }
            }

            /// <summary>
            /// After removal, Dispatch drops any later message for this channel.
            /// </summary>
            public void ReleaseObject(int channelNumber)
            {
                lock (_objects)
                {
                    _objects.Remove(channelNumber);
                }
            }

            public IMessagePort GetRemoteChannelPort(int channelNumber)
            {
                return new MessagePort(this, channelNumber);
            }

            /// <summary>
            /// Numbers each interface Guid on first use: the first Guid gets 1 with isNew true, and
            /// later calls for it get 1 with isNew false. Count + 1 is the next number because
            /// entries are never removed.
            /// </summary>
            public int GetTypeIdentifierForSerialization(Guid interfaceId, out bool isNew)
            {
                lock (_typeIds)
                {
                    int typeId;
                    isNew = !_typeIds.TryGetValue(interfaceId, out typeId);

                    if (isNew)
                    {
                        typeId = _typeIds.Count + 1;
                        _typeIds[interfaceId] = typeId;
                    }

                    return typeId;
                }
            }

            public Guid GetInterfaceIdentifierForDeserialization(int typeId)
            {
                lock (_interfaceIds)
                {
                    Guid interfaceId;
                    // An unknown type number gives Guid.Empty instead of throwing.
                    return _interfaceIds.TryGetValue(typeId, out interfaceId) ? interfaceId : Guid.Empty;
                }
            }

            public void SetInterfaceIdentifierForDeserialization(Guid interfaceId, int typeId)
            {
                lock (_interfaceIds)
                {
                    _interfaceIds[typeId] = interfaceId;
                }
            }

            /// <summary>
            /// Turns an exception and its inner chain into nested IFaultDescription objects; the
            /// recursion ends at a null inner exception, which leaves InnerFault null.
            /// </summary>
            public IFaultDescription GetFaultDescription(Exception exception)
            {
                if (exception == null)
                {
                    return null;
                }

                var fault = this.Factory.Create<IFaultDescription>();
                fault.Message = exception.Message;
                fault.OriginalExceptionType = exception.GetType().FullName;
                fault.StackTrace = exception.StackTrace;
                fault.InnerFault = this.GetFaultDescription(exception.InnerException);
                return fault;
            }

            public void Send(int channel, byte[] buffer, int offset, int length)
            {
                using (var header = new MemoryStream())
                using (var writer = new BinaryWriter(header))
                {
                    // Four placeholder bytes, then the varint channel; the length written over the
                    // placeholder counts the channel and the body but not itself.
                    writer.Write(0);
                    Codec.WriteVarint(writer, channel);
                    writer.Flush();

                    var frame = header.ToArray();
                    // E.g. a one-byte channel and a 10-byte body give a 5-byte frame and a written
                    // length of 5 - 4 + 10 = 11. BitConverter uses the machine's byte order, and
                    // Receive reads it back with BitConverter.ToInt32, so both ends must share
                    // that order.
                    BitConverter.GetBytes(frame.Length - 4 + length).CopyTo(frame, 0);

                    try
                    {
                        // Both writes sit under one lock, so frames from different threads cannot
                        // interleave.
                        lock (_sendLock)
                        {
                            _stream.Write(frame, 0, frame.Length);
                            _stream.Write(buffer, offset, length);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write ends the whole connection, and the failure then reaches
                        // the caller as AirStreamPeerException.
                        this.Disconnect();
                        throw new AirStreamPeerException($"The connection {_name} was closed.", ex);
                    }
                }
            }

            private async Task Receive()
            {
                try
                {
                    var header = new byte[4];

                    // Each message is dispatched before the next header is read; the loop ends
                    // when the stream ends, a message is cut short or a read throws.
                    while (await this.ReadExactly(header).ConfigureAwait(false))
                    {
                        // The header holds the length of the channel and body that follow.
                        var body = await this.ReadMessage(BitConverter.ToInt32(header, 0)).ConfigureAwait(false);

                        if (body == null)
                        {
                            // A null body means the stream ended partway through a message.
                            break;
                        }

                        this.Dispatch(body);
                    }
                }
                catch (Exception)
                {
                    // The connection was reset or disposed; either way it ends here.
                }

                // Every way out of the loop ends the connection, which also fails any answers
                // still awaited.
                this.Disconnect();
            }

            /// <summary>
            /// Fills the buffer from offset to its end; returns false if the stream ends first.
            /// </summary>
            private async Task<bool> ReadExactly(byte[] buffer, int offset = 0)
            {
                while (offset < buffer.Length)
                {
                    var read = await _stream.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);

                    if (read == 0)
                    {
                        return false;
                    }

                    offset += read;
                }

                return true;
            }

            /// <summary>
            /// Reads a message of the length that its header gives, or null at the end of the stream; the buffer grows
            /// with the bytes that arrive, not with the length that the header claims.
            /// </summary>
            private async Task<byte[]> ReadMessage(int length)
            {
                // E.g. a length of 200000 reads 65536 bytes, grows to 131072, then to 200000. A
                // length of 0 gives an empty body. A negative length throws here, which ends
                // Receive.
                var body = new byte[Math.Min(length, 0x10000)];
                var offset = 0;

                while (await this.ReadExactly(body, offset).ConfigureAwait(false))
                {
                    if (body.Length == length)
                    {
                        return body;
                    }

                    offset = body.Length;
                    // The 2L product keeps the doubling from overflowing int before Math.Min caps
                    // it at length.
                    Array.Resize(ref body, (int)Math.Min(length, 2L * body.Length));
                }

                return null;
            }

            private void Dispatch(byte[] body)
            {
                // After the channel is read, the stream stays positioned at the body, so the
                // handler reads from there.
                var stream = new MemoryStream(body, false);
                var channel = (int)Codec.ReadVarint(new BinaryReader(stream));
                Tuple<object, Action<Stream, object, IServiceObjectContext, int>> target;

                lock (_objects)
                {
                    _objects.TryGetValue(channel, out target);
                }

                if (target == null)
                {
                    // Messages for unknown or released channels are dropped without error.
                    return;
                }

                if (target.Item1 is TaskCompletionSource<object>)
                {
                    // An answer only completes its call: read it here, in order.
                    target.Item2(stream, target.Item1, this, channel);
                    return;
                }

                // Other targets are incoming calls; each runs on the thread pool, so a slow
                // service does not block reading, and calls may finish out of order.
                Task.Run(() =>
                {
                    // The previous value is saved and restored in finally, so RemotePeer names
                    // this connection only for the length of the call.
                    var previous = ServiceOperationContext.RemotePeer;
                    ServiceOperationContext.RemotePeer = new ScopedVariable<IAirStreamRemotePeer>(this);

                    try
                    {
                        target.Item2(stream, target.Item1, this, channel);
                    }
                    finally
                    {
                        ServiceOperationContext.RemotePeer = previous;
                    }
                });
            }
        }

        /// <summary>
        /// Sends to one fixed channel of the remote end through the connection's framing;
        /// GetRemoteChannelPort makes a new one on each call.
        /// </summary>
        private class MessagePort : IMessagePort
        {
            private readonly Connection _connection;
            private readonly int _channel;

            public MessagePort(Connection connection, int channel)
            {
                _connection = connection;
                _channel = channel;
            }

            public void Send(byte[] buffer, int offset, int length)
            {
                _connection.Send(_channel, buffer, offset, length);
            }
        }
    }
}
