/*
 * Exercises AirStreamPeer end to end over loopback TCP. Each test instance starts a server peer
 * that offers TestService as "test.service" version 2, and a client peer that offers TestCallback
 * as "test.callback" and connects to the server. TestService echoes a nested item, throws, answers
 * with a decimal that cannot be sent, or calls back to its caller. Together the tests cover round
 * trips of objects, arrays and nulls, faults, version binding, callbacks over the client's own
 * connection, and AutoConnectService binding again after the server restarts on the same port.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Protocol;
using Xunit;

namespace DeviceConnect.Tests
{
    /// <summary>
    /// Data object that the tests build with ServiceObjectFactory.New and send through Echo. Count
    /// is nullable, Child and Children let one item hold others, and When checks that a UTC
    /// DateTime survives the trip.
    /// </summary>
    [Guid("6E1B7E0A-3C0E-4D43-9F5C-2D1B6A1C7A01")]
    public interface ITestItem
    {
        [Slot(0)]
        string Name { get; set; }

        [Slot(1)]
        int? Count { get; set; }

        [Slot(2)]
        ITestItem Child { get; set; }

        [Slot(3)]
        ITestItem[] Children { get; set; }

        [Slot(4)]
        DateTime When { get; set; }
    }

    [Guid("6E1B7E0A-3C0E-4D43-9F5C-2D1B6A1C7A02")]
    public interface ITestService
    {
        [Slot(0)]
        Task<ITestItem> Echo(ITestItem item, byte[] data, Guid id);

        [Slot(1)]
        Task<INull> Fail(string message);

        [Slot(2)]
        Task<string> CallBack(string text);

        [Slot(3)]
        Task<decimal> Price();
    }

    [Guid("6E1B7E0A-3C0E-4D43-9F5C-2D1B6A1C7A03")]
    public interface ITestCallback
    {
        [Slot(0)]
        Task<string> Upper(string text);
    }

    public class TestService : ITestService
    {
        /// <summary>
        /// Changes the received item in place and returns it, so the caller sees what the server
        /// got. For Name "root", 300 bytes and id g, the result is "root/300/g". Count becomes 2
        /// for a Children array of one item and one null, because null entries count in Length.
        /// </summary>
        public Task<ITestItem> Echo(ITestItem item, byte[] data, Guid id)
        {
            item.Name += "/" + data.Length + "/" + id;
            item.Count = item.Children.Length;
            return Task.FromResult(item);
        }

        public Task<INull> Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        public async Task<string> CallBack(string text)
        {
            // RemotePeer gives the peer whose call is being served, here the client, so the
            // callback travels back over the connection that client opened; the client never
            // listens.
            var caller = ServiceOperationContext.RemotePeer.Value;
            var callback = await caller.GetService<ITestCallback>("test.callback");
            return await callback.Upper(text);
        }

        /// <summary>
        /// Decimal is a type the peer cannot send, so this call is expected to reach the caller as
        /// a fault rather than as 1.5.
        /// </summary>
        public Task<decimal> Price() => Task.FromResult(1.5m);
    }

    public class TestCallback : ITestCallback
    {
        public Task<string> Upper(string text) => Task.FromResult(text.ToUpperInvariant());
    }

    public class AirStreamPeerTests : IDisposable
    {
        /// <summary>
        /// Not readonly because StartServer replaces it when the auto-connect test restarts the
        /// server.
        /// </summary>
        private AirStreamPeer _server;
        private readonly AirStreamPeer _client = new AirStreamPeer(new AirStreamPeerConfiguration());
        private readonly IAirStreamRemotePeer _remote;
        private readonly int _port;

        public AirStreamPeerTests()
        {
            // Binding to port 0 lets the system choose a free port. The listener stops at once so
            // the server peer can take that port, and _port keeps it for restarts.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            this.StartServer();
            _client.AddService<ITestCallback, TestCallback>("test.callback");
            _remote = _client.Connect("127.0.0.1", _port, "test").Result;
        }

        private void StartServer()
        {
            _server = new AirStreamPeer(new AirStreamPeerConfiguration());
            // Registered as version 2. The tests expect requests for version 1, version 2 and no
            // version to bind, and version 3 to be refused.
            _server.AddService<ITestService, TestService>("test.service", 2);
            _server.Listen(new IPEndPoint(IPAddress.Loopback, _port));
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        [Fact]
        public async Task NestedDataArraysAndNullsMakeTheRoundTrip()
        {
            var service = await _remote.GetService<ITestService>("test.service", 2);
            var item = ServiceObjectFactory.New<ITestItem>();
            item.Name = "root";
            item.When = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            item.Child = ServiceObjectFactory.New<ITestItem>();
            item.Child.Count = -7;
            // The null entry checks that an array element can stay null across the trip.
            item.Children = new[] { ServiceObjectFactory.New<ITestItem>(), null };
            item.Children[0].Name = "first";
            var id = Guid.NewGuid();

            var echo = await service.Echo(item, new byte[300], id);

            Assert.Equal("root/300/" + id, echo.Name);
            Assert.Equal(2, echo.Count);
            Assert.Equal(item.When, echo.When);
            // Child had only Count set, so its Name and its own Child come back null.
            Assert.Null(echo.Child.Name);
            Assert.Equal(-7, echo.Child.Count);
            Assert.Null(echo.Child.Child);
            Assert.Equal("first", echo.Children[0].Name);
            Assert.Null(echo.Children[1]);
        }

        [Fact]
        public async Task AFaultReachesTheCallerWithItsMessage()
        {
            var service = await _remote.GetService<ITestService>("test.service");
            var ex = await Assert.ThrowsAsync<AirStreamPeerException>(() => service.Fail("no such device"));
            Assert.Equal("no such device", ex.Message);
            Assert.Equal(typeof(InvalidOperationException).FullName, ex.FaultDescription.OriginalExceptionType);
        }

        [Fact]
        public async Task AResultThatCannotBeSentIsAnsweredWithItsFault()
        {
            var service = await _remote.GetService<ITestService>("test.service");
            var price = service.Price();
            // Racing the call against a 10-second delay turns a missing answer into a failed
            // assertion instead of a test that waits forever.
            Assert.Same(price, await Task.WhenAny(price, Task.Delay(TimeSpan.FromSeconds(10))));
            var ex = await Assert.ThrowsAsync<AirStreamPeerException>(() => price);
            Assert.Equal("Type System.Decimal cannot be sent.", ex.Message);
        }

        [Fact]
        public async Task TheListeningSideCallsBackOverTheSameConnection()
        {
            var service = await _remote.GetService<ITestService>("test.service", 1);
            Assert.Equal("HELLO", await service.CallBack("hello"));
        }

        [Fact]
        public async Task AutoConnectServiceConnectsAgainAfterTheConnectionIsLost()
        {
            var disconnected = new TaskCompletionSource<bool>();
            _remote.Disconnected += (sender, e) => disconnected.TrySetResult(true);
            var auto = new AutoConnectService<ITestService>(_client, "127.0.0.1", _port, "test.service");
            var first = auto.GetService();
            // Until its connection is lost, AutoConnectService keeps handing out the same bound
            // service object.
            Assert.Same(first, auto.GetService());

            _server.Dispose();
            Assert.Same(disconnected.Task, await Task.WhenAny(disconnected.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.False(_remote.IsConnected);
            // The new server listens on the same _port, so AutoConnectService can reach it at its
            // original address.
            this.StartServer();

            // The service is bound again once its own connection is seen to be lost.
            var second = auto.GetService();

            // Polls every 20 ms for up to 10 seconds until GetService returns a new object. If
            // none comes, the NotSame assertion below fails.
            for (var waited = Stopwatch.StartNew(); second == first && waited.Elapsed < TimeSpan.FromSeconds(10); second = auto.GetService())
            {
                await Task.Delay(20);
            }

            Assert.NotSame(first, second);
            // This also shows the new connection still lets the server call back to _client.
            Assert.Equal("AGAIN", await second.CallBack("again"));
        }

        [Fact]
        public async Task AnUnknownServiceOrVersionIsRefused()
        {
            var ex = await Assert.ThrowsAsync<AirStreamPeerException>(() => _remote.GetService<ITestService>("test.nothing"));
            Assert.Contains("test.nothing", ex.Message);
            // test.service exists only as version 2, so asking for version 3 is refused.
            await Assert.ThrowsAsync<AirStreamPeerException>(() => _remote.GetService<ITestService>("test.service", 3));
        }
    }
}
