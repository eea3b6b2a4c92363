// Stand-in for the web browser of each device: this machine's headless Chromium plays it. Its DevTools stand for
// an Android device's port 9222; for an iOS device, a web inspector end at the device's address, port 10170, carries
// the inspector's messages (a 32-bit big-endian length, then JSON) to the same browser.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.IO;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json.Linq;

namespace DeviceConnectServer
{
    public partial class GatewayService
    {
        public const int DevToolsPort = 9222;
        public const int WebInspectorPort = 10170;

        private static readonly Dictionary<Guid, int> _browsers = new Dictionary<Guid, int>();

        /// <summary>
        /// Chromium binds its DevTools to 127.0.0.1 whatever address it is given: the device's port 9222 is the port
        /// its browser was given.
        /// </summary>
        private (string, int) DeviceEndPoint(DeviceRecord device, int port)
        {
            lock (_browsers)
            {
                return port == DevToolsPort && _browsers.TryGetValue(device.Id, out var browserPort) ? ("127.0.0.1", browserPort) : (device.Address, port);
            }
        }

        public async Task<ILaunchResult> LaunchWebBrowser(string vendorUniqueId, IPropertyValue[] options = null)
        {
            var device = this.AdmittedDevice(vendorUniqueId) ?? throw new UnauthorizedAccessException($"No ticket admits the caller to {vendorUniqueId}.");
            int port;

            lock (_browsers)
            {
                if (!_browsers.TryGetValue(device.Id, out port))
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();

                    Process.Start(new ProcessStartInfo("chromium",
                        "--headless --no-sandbox --disable-gpu --disable-dev-shm-usage --no-first-run --disable-background-networking " +
                        $"--disable-component-update --disable-sync --remote-allow-origins=* --remote-debugging-port={port} " +
                        $"--user-data-dir={Path.Combine(Path.GetTempPath(), "DeviceConnectServer-chromium-" + port)} about:blank")
                    { UseShellExecute = false, RedirectStandardError = true }).StandardError.ReadToEndAsync();
                    _browsers[device.Id] = port;

                    if (device.OperatingSystem == DeviceOperatingSystem.Ios)
                    {
                        this.ServeWebInspector(device, port);
                    }
                }
            }

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        await client.DownloadStringTaskAsync($"http://127.0.0.1:{port}/json/version");
                        break;
                    }
                }
                catch (WebException) when (attempt < 100)
                {
                    await Task.Delay(200);
                }
            }

            lock (_farm.Lock)
            {
                var automation = (options ?? new IPropertyValue[0]).Any(o => o.Name == ApplicationLaunchOptions.NativeAutomation && o.Value == "true");
                _farm.Record("BrowserLaunched", null, device, null, "Web browser launched" + (automation ? " with native automation." : "."));
            }

            return ServiceObjectFactory.New<ILaunchResult>();
        }

        private void ServeWebInspector(DeviceRecord device, int browserPort)
        {
            var listener = new TcpListener(IPAddress.Parse(device.Address), WebInspectorPort);
            listener.Start();

            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Bridge(client, browserPort);
                }
            });
        }

        /// <summary>
        /// Reads the web view that the connection is for (the page of its last dot-separated part), then relays the
        /// inspector's messages to that page of the browser and the page's messages back.
        /// </summary>
        private static async Task Bridge(TcpClient client, int browserPort)
        {
            using (client)
            using (var socket = new ClientWebSocket())
            {
                var stream = client.GetStream();
                var webView = await IOSWebDebuggingProtocolClient.ReadMessage(stream, CancellationToken.None);
                var pages = JArray.Parse(await new WebClient().DownloadStringTaskAsync($"http://127.0.0.1:{browserPort}/json")).Where(p => (string)p["type"] == "page").ToArray();
                var page = pages.ElementAtOrDefault(int.Parse(webView.Split('.').Last()));

                if (page == null)
                {
                    return;
                }

                await socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);

                var toBrowser = Task.Run(async () =>
                {
                    string message;

                    while ((message = await IOSWebDebuggingProtocolClient.ReadMessage(stream, CancellationToken.None)) != null)
                    {
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                });

                var buffer = new byte[65536];
                var received = new MemoryStream();

                while (!toBrowser.IsCompleted && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    received.Write(buffer, 0, result.Count);

                    if (result.EndOfMessage)
                    {
                        await IOSWebDebuggingProtocolClient.WriteMessage(stream, Encoding.UTF8.GetString(received.ToArray()), CancellationToken.None);
                        received.SetLength(0);
                    }
                }
            }
        }
    }
}
