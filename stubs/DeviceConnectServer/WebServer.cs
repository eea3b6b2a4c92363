// Stand-in for the Hub's web server: /Appium forwards each WebDriver request through AppiumProxyServiceHttpAdapter to
// the device's Gateway, and /Device/LaunchViewer admits a viewer holding an access token that the Hub issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json.Linq;

namespace DeviceConnectServer
{
    public class WebServer
    {
        private readonly Farm _farm;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Lazy<IAirStreamGatewayService> _gateway;

        public WebServer(Farm farm)
        {
            _farm = farm;
            _listener.Prefixes.Add($"http://127.0.0.1:{farm.WebPort}/");
            _gateway = new Lazy<IAirStreamGatewayService>(() =>
            {
                var peer = new AirStreamPeer(new AirStreamPeerConfiguration()).Connect("127.0.0.1", farm.Gateway.Port, "Web:Gateway").Result;
                return peer.GetService<IAirStreamGatewayService>(AirStreamGatewayServiceConstants.ServiceName, AirStreamGatewayServiceConstants.ServiceVersion).Result;
            });
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => this.Serve(context));
                }
            });
        }

        private async Task Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            byte[] answer;
            var status = 200;

            try
            {
                if (path.StartsWith("/Appium/", StringComparison.OrdinalIgnoreCase))
                {
                    answer = await this.Appium(context.Request, path.Substring("/Appium".Length));
                }
                else if (path.Equals("/Device/LaunchViewer", StringComparison.OrdinalIgnoreCase))
                {
                    (status, answer) = this.LaunchViewer(context.Request.QueryString);
                }
                else
                {
                    (status, answer) = (404, Encoding.UTF8.GetBytes("Not found."));
                }
            }
            catch (Exception ex)
            {
                (status, answer) = (500, Encoding.UTF8.GetBytes(ex.GetBaseException().Message));
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = path.StartsWith("/Appium/", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(answer, 0, answer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Opens a session on the device that the udid capability names, for a user whose API key the capabilities
        /// carry; later requests go to the device of their session.
        /// </summary>
        private async Task<byte[]> Appium(HttpListenerRequest request, string path)
        {
            var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            var parts = path.Trim('/').Split('/');
            string udid;

            if (parts.Length == 1 && parts[0] == "session")
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
                var capabilities = json["capabilities"]?["alwaysMatch"] ?? json["desiredCapabilities"];
                udid = (string)capabilities?["udid"];

                lock (_farm.Lock)
                {
                    if (!_farm.Users.Any(u => u.UserName == (string)capabilities?["deviceConnectUserName"] && u.ApiKey == (string)capabilities?["deviceConnectApiKey"]))
                    {
                        return Encoding.UTF8.GetBytes("{\"value\":{\"error\":\"session not created\",\"message\":\"Invalid user name or API key.\"}}");
                    }
                }
            }
            else
            {
                lock (_sessions)
                {
                    _sessions.TryGetValue(parts.Length > 1 ? parts[1] : "", out udid);
                }
            }

            var adapter = new AppiumProxyServiceHttpAdapter(udid ?? "", _gateway.Value);
            var headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k]);
            var answer = await adapter.Request(path, request.HttpMethod, body.ToArray(), (int)body.Length, headers, CancellationToken.None);

            if (parts.Length == 1 && request.HttpMethod == "POST")
            {
                var session = (string)JObject.Parse(Encoding.UTF8.GetString(answer))["value"]?["sessionId"];

                lock (_sessions)
                {
                    _sessions[session ?? ""] = udid;
                }
            }

            return answer;
        }

        private (int, byte[]) LaunchViewer(System.Collections.Specialized.NameValueCollection query)
        {
            lock (_farm.Lock)
            {
                var device = _farm.Devices.FirstOrDefault(d => d.Id.ToString() == query["deviceId"]);
                var app = _farm.Apps.FirstOrDefault(a => a.Id.ToString() == query["applicationId"]);
                var token = query["accessToken"] ?? "";

                if (device == null || app == null || !_farm.AccessTokens.TryGetValue(token, out var session))
                {
                    return (403, Encoding.UTF8.GetBytes("The access token, device or application is not valid."));
                }

                var user = _farm.User(_farm.Sessions[session]);
                return (200, Encoding.UTF8.GetBytes($"Viewing {app.DisplayName} on {device.Name} for {user.UserName}, session {session}."));
            }
        }
    }
}
