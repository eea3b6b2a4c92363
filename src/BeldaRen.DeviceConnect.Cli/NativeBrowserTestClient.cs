namespace BeldaRen.DeviceConnect.Cli {
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using BeldaRen.AirStream.Framework.Async;
    using BeldaRen.AirStream.Framework.Async.Diagnostics;
    using BeldaRen.AirStream.Framework.Async.IO;
    using BeldaRen.AirStream.Framework.Diagnostics;
    using BeldaRen.AirStream.Framework.IO;
    using BeldaRen.AirStream.Gateway.Protocol;
    using BeldaRen.AirStream.Hub.Protocol;
    using BeldaRen.AirStream.Protocol;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NLog;

    /// <summary>
    /// Implements a tool for self-testing the DeviceConnect server.
    /// </summary>
    internal class NativeBrowserTestClient : IServiceFactory, IDisposable {
        /// <summary>
        /// The static NLog logger for this type.
        /// </summary>
        private static readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The NLog logger, which defaults to a null logger.
        /// </summary>
        private static Logger _trace = LogManager.CreateNullLogger();

        /// <summary>
        /// Gets or sets a value indicating whether to trace log tool operation.
        /// </summary>
        [Configurable(ConfigurableSettings.Public)]
        public static bool Trace { get; set; }

        /// <summary>
        /// The IP address of the DeviceConnect server.
        /// </summary>
        private readonly string _host;

        /// <summary>
        /// The OS to target.
        /// </summary>
        private readonly DeviceOperatingSystem _os;

        /// <summary>
        /// The UDID to target.
        /// </summary>
        private readonly string _udid;

        /// <summary>
        /// The device access ticket.
        /// </summary>
        private readonly IDeviceAccessTicket _ticket;

        /// <summary>
        /// A CancellationToken for canceling asynchronous operations.
        /// </summary>
        private readonly CancellationToken _cancel;

        /// <summary>
        /// The AirStream client.
        /// </summary>
        private RemoteWebDebuggingProtocolClient _client;

        /// <summary>
        /// The proxy that takes care of making connections to Deviec Connect agents.
        /// </summary>
        private DeviceConnectProxyAsync _proxy;

        /// <summary>
        /// The local AirStream peer, used to initiate connections to Device Connect.
        /// </summary>
        private AirStreamPeer _peer;

        /// <summary>
        /// The remote gateway connection, if any.
        /// </summary>
        private IAirStreamRemotePeer _gatewayPeer;

        /// <summary>
        /// The AirStream Gateway service, available only after the gateway connection is established.
        /// </summary>
        private IAirStreamGatewayService _gateway;

        /// <summary>
        /// Indicates whether initialization has completed.
        /// </summary>
        public readonly Task Initialized;

        /// <summary>
        /// Initializes a new instance of the NativeBrowserTestClient type.
        /// </summary>
        /// <param name="host">The IP address of the DeviceConnect server.</param>
        /// <param name="os">The OS to target.</param>
        /// <param name="udid">The UDID to target.</param>
        /// <param name="ticket">The ticket to use.</param>
        /// <param name="cancel">A CancellationToken for canceling asynchronous operations.</param>
        public NativeBrowserTestClient(
            string host,
            DeviceOperatingSystem os,
            string udid,
            IDeviceAccessTicket ticket,
            CancellationToken cancel) {
            // _trace is static. Turning Trace on routes tracing for this and every later instance
            // to _log, and later setting Trace to false does not restore the null logger.
            if (Trace) {
                _trace = _log;
            }

            _trace.Debug("Create NativeBrowserTestClient: {0}, {1}, {2}", host, os, udid);

            _host = host;
            _os = os;
            _udid = udid;
            _ticket = ticket;
            _cancel = cancel;

            // The total network buffer size is 1 MiB.
            _peer = new AirStreamPeer(new AirStreamPeerConfiguration { ServiceFactory = this, TotalNetworkBufferSize = 1048576 });
            // CreateInstance answers this service with _proxy, which stays null until the
            // OS-specific initialization creates it.
            _peer.AddService<IDataSinkService, DeviceConnectProxyAsync>(DeviceConnectProxyAsync.DataSinkServiceName, 1);

            // Initialization runs asynchronously. Callers await Initialized to see its failures.
            Initialized = InitializeAsync();
        }

        /// <summary>
        /// Called by the constructor to complete portions of initialization that cannot be initialized synchronously.
        /// </summary>
        /// <returns>A Task that represents the asynchronous operation.</returns>
        public async Task InitializeAsync() {
            // Each step depends on the previous one: the gateway service comes from this peer, and
            // the browser launch uses that service. The ticket's gateway address takes precedence
            // over the server host.
            _gatewayPeer = await _peer.Connect(_ticket.GatewayAddress ?? _host, _ticket.GatewayPort, "NativeBrowserTestClient");

            _gateway = await _gatewayPeer.GetService<IAirStreamGatewayService>(AirStreamGatewayServiceConstants.ServiceName, AirStreamGatewayServiceConstants.ServiceVersion);

            await _gateway.RedeemTicket(_ticket);

            await LaunchWebBrowser();

            switch (_os) {
                case DeviceOperatingSystem.Ios:
                    _client = await InitializeIOSWebDebuggingProtocolClient();

                    break;

                case DeviceOperatingSystem.Android:
                    _client = await InitializeChromeDebuggingProtocolClient();

                    break;

                default:
                    // Any other OS fails initialization, and the failure surfaces through
                    // Initialized.
                    throw new Exception("Android or iOS must be specified");
            }
        }

        /// <summary>
        /// Initializes an IOSWebDebuggingProtocolClient.
        /// </summary>
        /// <returns>A Task that can be awaited to obtain the IOSWebDebuggingProtocolClient.</returns>
        private async Task<IOSWebDebuggingProtocolClient> InitializeIOSWebDebuggingProtocolClient() {
            _proxy = new DeviceConnectProxyAsync(_host, _peer, _ticket, new DefaultLogProvider(), "NativeBrowserTestClient", _cancel);
            await _proxy.Initialized;

            var webViewDebugProcessId = new IOSWebViewDebugProcessId(0, IOSWebViewKind.WKWebViewNative, 0);
            var client = new IOSWebDebuggingProtocolClient(webViewDebugProcessId);
            // _client is assigned before connecting, so Dispose also closes a client whose
            // connection attempt failed.
            _client = client;
            var deviceIdentifier = webViewDebugProcessId.ToString();
            var deviceLocalPort = 10170;
            var resource = new DeviceConnectProxyAsync.Resource(deviceLocalPort.ToString(), deviceIdentifier);

            // Note: the target local port does not matter for an in-process connection.
            var localPort = _proxy.Listen(_ticket.Device, 0, resource, "NativeBrowserSelfTester");
            _trace.Debug(string.Format("Proxy for {0}:{1}:{2} listening on local port {3}", _host, deviceLocalPort, deviceIdentifier, localPort));

            // The debugging client reaches the device only through the proxy's local port.
            await client.Connect("localhost", localPort, _cancel);
            _trace.Debug(string.Format("Connected to local port {0}.", localPort));

            return client;
        }

        /// <summary>
        /// Initializes a ChromeDebuggingProtocolClient.
        /// </summary>
        /// <returns>A Task that can be awaited to obtain the ChromeDebuggingProtocolClient.</returns>
        private async Task<ChromeDebuggingProtocolClient> InitializeChromeDebuggingProtocolClient() {
            var client = new ChromeDebuggingProtocolClient();
            // Assigned before the proxy starts, so Dispose closes the client if a later step
            // fails.
            _client = client;

            _proxy = new DeviceConnectProxyAsync(_host, _peer, _ticket, new DefaultLogProvider(), "NativeBrowserTestClient", _cancel);
            await _proxy.Initialized;

            var deviceLocalPort = 9222;

            // Note: the target local port does not matter for an in-process connection.
            var localPort = _proxy.Listen(_ticket.Device, 0, deviceLocalPort.ToString());
            _trace.Debug(string.Format("Proxy for {0}:{1} listening on local port {2}", _host, deviceLocalPort, localPort));

            using (var webClient = new WebClient()) {
                webClient.BaseAddress = string.Format("http://localhost:{0}", localPort);

                _trace.Debug(string.Format("Downloading {0}/json", webClient.BaseAddress));
                // "/json" lists the pages open for debugging; the first page's
                // webSocketDebuggerUrl is used.
                var result = webClient.DownloadString("/json");
                _trace.Debug(string.Format("json: {0}", result));

                var array = JsonConvert.DeserializeObject<JArray>(result);
                if (array.Count == 0) {
                    throw new Exception("The browser has no page to debug.");
                }

                var url = (string)(array[0]["webSocketDebuggerUrl"]);
                _trace.Debug(string.Format("Connecting CDBP WS URL: {0}", url));
                await client.Connect(url, _cancel);
                _trace.Debug("Connected");

                // The result is discarded; only a failed request stops initialization.
                await client.DOMGetDocument(_cancel);
            }

            return client;
        }

        /// <summary>
        /// Performs implicit disposal of released resources.
        /// </summary>
        public void Dispose() {
            // Resources are disposed in reverse order of creation: the client, then the proxy it
            // runs over, then the peer.
            _trace.Debug("Dispose NativeBrowserTestClient: {0}, {1}, {2}", _host, _os, _udid);

            Disposal.Silent(ref _client);
            Disposal.Silent(ref _proxy);
            Disposal.Silent(ref _peer);
        }

        /// <summary>
        /// Called be PeerConnection to constuct services exposed by this peer.
        /// </summary>
        /// <param name="serviceType">The type of service required.</param>
        /// <returns>The requested service.</returns>
        object IServiceFactory.CreateInstance(Type serviceType) {
            // Only the proxy type is supplied, and it is the current _proxy field, which is null
            // before the proxy exists.
            if (serviceType == typeof(DeviceConnectProxyAsync)) {
                return _proxy;
            } else {
                throw new ArgumentOutOfRangeException("serviceType", "Service type not supported.");
            }
        }

        /// <summary>
        /// Checks a ChromeDebuggingProtocolMessage for failure.
        /// </summary>
        /// <param name="message">The ChromeDebuggingProtocolMessage received as a response from a command.</param>
        /// <param name="source">The method from which this method was called.</param>
        private void CheckMessage(ChromeDebuggingProtocolMessage message, string source) {
            // Error is checked before ExceptionDetails. Either one throws with the step name as a
            // prefix, for example "[Navigate] ...".
            if (message.Error != null) {
                throw new Exception("[" + source + "] " + message.Error);
            }

            if (message.ExceptionDetails != null) {
                throw new Exception("[" + source + "] " + message.ExceptionDetails);
            }
        }

        /// <summary>
        /// Launch web browser.
        /// </summary>
        /// <returns>A Task that can be awaited for completion.</returns>
        private async Task LaunchWebBrowser() {
            _trace.Debug("Launching web browser...");
            // The browser is launched with the native automation option set to "true".
            var properties = PropertyValue.CreateArray(ApplicationLaunchOptions.NativeAutomation, "true");
            await _gateway.LaunchWebBrowser(_ticket.DeviceVendorUniqueIdentifier, properties);
            _trace.Debug("Web browser launched.");
        }

        /// <summary>
        /// Calls Page.Navigate
        /// </summary>
        /// <param name="uri">The URI to navigate to.</param>
        /// <param name="cancel">A CancellationToken for cancelling asynchronous operations.</param>
        /// <returns>A Task that can be awaited for completion.</returns>
        public async Task Navigate(string uri, CancellationToken cancel) {
            _trace.Debug(string.Format("Navigate to \"{0}\".", uri));
            var result = await _client.PageNavigate(uri, cancel);
            CheckMessage(result, "Navigate");
        }

        /// <summary>
        /// Inject the test inventory script into the web browser.
        /// </summary>
        /// <param name="cancel">A CancellationToken for cancelling asynchronous operations.</param>
        /// <returns>A Task that can be awaited for completion.</returns>
        public async Task InjectInventoryScript(CancellationToken cancel) {
            _trace.Debug("Inject inventory script");
            // The embedded "inventory.js" resource is read again on every injection.
            using (var stream = Resources.GetResource(Assembly.GetExecutingAssembly(), "inventory.js"))
            using (var reader = new StreamReader(stream)) {
                string script = await reader.ReadToEndAsync();
                ChromeDebuggingProtocolMessage message = await _client.RuntimeEvaluate(script, cancel);
                CheckMessage(message, "InjectInventoryScript");
            }
        }

        /// <summary>
        /// Gets the inventory string from the test client.
        /// </summary>
        /// <param name="cancel">A CancellationToken for cancelling asynchronous operations.</param>
        /// <returns>A Task that can be awaited to obtain the inventory string.</returns>
        public async Task<string> GetInventory(CancellationToken cancel) {
            _trace.Debug("Get inventory");
            // The scenarios inject the inventory script after every Navigate before calling this.
            ChromeDebuggingProtocolMessage message = await _client.RuntimeEvaluate("__trust__.inventoryWithContentGeometry()", cancel);
            CheckMessage(message, "GetInventory");
            // Returns null, instead of throwing, when the response has no result or no "value".
            var result = message.Result?["value"]?.ToString();
            _trace.Debug(string.Format("Inventory: {0}", result));
            return result;
        }

        /// <summary>
        /// Gets the DOM document as HTML from the test client.
        /// </summary>
        /// <param name="cancel">A CancellationToken for cancelling asynchronous operations.</param>
        /// <returns>A Task that can be awaited to obtain the HTML as a string.</returns>
        public async Task<string> GetDocument(CancellationToken cancel) {
            _trace.Debug("Get document");
            ChromeDebuggingProtocolMessage message = await _client.DOMGetDocument(cancel);
            CheckMessage(message, "GetDocument");
            var result = message.Result?["value"]?.ToString();
            _trace.Debug(string.Format("DOM.GetDocument: {0}", result));
            return result;
        }
    }
}
