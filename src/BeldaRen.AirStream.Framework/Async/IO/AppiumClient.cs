/*
 * Speaks the WebDriver protocol over HTTP: HttpRequest carries the raw bytes, while AppiumClient
 * builds JSON commands, opens a session in its constructor and prefixes every later command with
 * that session's id. Every answer passes through Request, which raises a non-JSON body or an error
 * object and hands back only "value". Initialized must complete before other calls, and Close ends
 * the server session before Dispose releases the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async;
using BeldaRen.AirStream.Framework.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace BeldaRen.AirStream.Framework.Async.IO
{
    public enum AndroidKeyCode
    {
        Back = 4
    }

    /// <summary>
    /// Sends HTTP requests to one server, answering with the body of the response whatever its status.
    /// </summary>
    public class HttpRequest : IHttpRequest, IDisposable
    {
        /// <summary>
        /// An infinite timeout leaves the cancellation token as the only way to stop waiting on a
        /// slow server.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _baseAddress;

        public HttpRequest(string baseAddress)
        {
            _baseAddress = baseAddress.TrimEnd('/');
        }

        public async Task<byte[]> Request(string path, string method, byte[] body, int bodyLength, Dictionary<string, string> headers, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), _baseAddress + path))
            {
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body, 0, bodyLength);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
                }

                foreach (var header in headers ?? new Dictionary<string, string>())
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using (var response = await _client.SendAsync(request, cancel).ConfigureAwait(false))
                {
                    // No status check is made, so an error status still returns its body for the
                    // caller to read.
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// A W3C WebDriver client for the Appium endpoint of DeviceConnect: a session opens from the capabilities, and
    /// an error that the server answers is raised with the server's message.
    /// </summary>
    public class AppiumClient : IDisposable
    {
        private const string ElementKey = "element-6066-11e4-a52e-4f735466cecf";

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private readonly IHttpRequest _http;
        private string _sessionId;

        /// <summary>
        /// Gets or sets a value indicating whether each request and response is logged.
        /// </summary>
        public static bool Trace { get; set; }

        public AppiumClient(string host, string path, Dictionary<string, object> capabilities, CancellationToken cancel)
        {
            _http = new HttpRequest("http://" + host + path);
            // The session request starts here without being awaited; until Initialized completes,
            // _sessionId is null and Send would build a path with an empty session segment.
            Initialized = this.CreateSession(capabilities, cancel);
        }

        public Task Initialized { get; private set; }

        private async Task CreateSession(Dictionary<string, object> capabilities, CancellationToken cancel)
        {
            // The capabilities go both in the W3C "capabilities" form, with one empty firstMatch
            // entry, and in the "desiredCapabilities" form, so a server reading either finds them.
            var body = new JObject
            {
                ["capabilities"] = new JObject { ["alwaysMatch"] = JObject.FromObject(capabilities), ["firstMatch"] = new JArray(new JObject()) },
                ["desiredCapabilities"] = JObject.FromObject(capabilities)
            };
            var value = await this.Request("POST", "/session", body, cancel).ConfigureAwait(false);
            // Request copies a top-level sessionId into the value, so this read works whether the
            // server puts the id there or inside "value".
            _sessionId = (string)value["sessionId"];
        }

        public Task SetImplicitTimeout(TimeSpan timeout, CancellationToken cancel)
        {
            // The timeout goes in whole milliseconds, so 2.5 seconds becomes 2500.
            return this.Send("POST", "timeouts", new JObject { ["implicit"] = (long)timeout.TotalMilliseconds }, cancel);
        }

        public async Task Close(CancellationToken cancel)
        {
            if (_sessionId != null)
            {
                // Request is called directly because the session path has no command part; if it
                // throws, the id stays set and Close can be called again.
                await this.Request("DELETE", "/session/" + _sessionId, null, cancel).ConfigureAwait(false);
                _sessionId = null;
            }
        }

        public async Task<byte[]> Screenshot(CancellationToken cancel)
        {
            // The server answers with the image as a base64 string.
            return Convert.FromBase64String((string)await this.Send("GET", "screenshot", null, cancel).ConfigureAwait(false));
        }

        public async Task<T> ExecuteScript<T>(string script, CancellationToken cancel)
        {
            var value = await this.Send("POST", "execute/sync", new JObject { ["script"] = script, ["args"] = new JArray() }, cancel).ConfigureAwait(false);
            return value.ToObject<T>();
        }

        public Task Navigate(string url, CancellationToken cancel)
        {
            return this.Send("POST", "url", new JObject { ["url"] = url }, cancel);
        }

        public async Task<AppiumElement> Query(string by, string selector, CancellationToken cancel)
        {
            var value = await this.Send("POST", "element", new JObject { ["using"] = by, ["value"] = selector }, cancel).ConfigureAwait(false);
            return this.Element(value);
        }

        public async Task<AppiumElement[]> QueryAll(string by, string selector, CancellationToken cancel)
        {
            var value = await this.Send("POST", "elements", new JObject { ["using"] = by, ["value"] = selector }, cancel).ConfigureAwait(false);
            // Each entry of the returned array becomes one element.
            return value.Select(this.Element).ToArray();
        }

        public Task PressKeyCode(AndroidKeyCode keyCode, CancellationToken cancel)
        {
            return this.Send("POST", "appium/device/press_keycode", new JObject { ["keycode"] = (int)keyCode }, cancel);
        }

        /// <summary>
        /// Only the HTTP client is released; the server session stays open unless Close ran first.
        /// </summary>
        public void Dispose()
        {
            (_http as IDisposable)?.Dispose();
        }

        internal Task<JToken> Send(string method, string command, JObject body, CancellationToken cancel)
        {
            // For example, command "element/e1/click" in session "s1" goes to
            // "/session/s1/element/e1/click".
            return this.Request(method, $"/session/{_sessionId}/{command}", body, cancel);
        }

        private AppiumElement Element(JToken value)
        {
            // A JSON null gives a null element; otherwise the id is read from the W3C element key,
            // or from "ELEMENT" when that key is absent.
            return value.Type == JTokenType.Null ? null : new AppiumElement(this, (string)(value[ElementKey] ?? value["ELEMENT"]));
        }

        private async Task<JToken> Request(string method, string path, JObject body, CancellationToken cancel)
        {
            var bytes = body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None));

            if (Trace)
            {
                _log.Trace("Appium {0} {1} {2}", method, path, body?.ToString(Formatting.None));
            }

            var response = Encoding.UTF8.GetString(await _http.Request(path, method, bytes, bytes?.Length ?? 0, null, cancel).ConfigureAwait(false));

            if (Trace)
            {
                _log.Trace("Appium {0} {1} answered {2}", method, path, response);
            }

            JObject answer;

            try
            {
                answer = JObject.Parse(response);
            }
            catch (JsonReaderException)
            {
                // A body that is not JSON is raised with its raw text, method and path.
                throw new Exception($"Appium answered {method} {path} with: {response}");
            }

            var value = answer["value"];
            var error = value as JObject;

            // Because HttpRequest returns bodies of every status, errors are found here by
            // content: {"value":{"error":"no such element","message":"m"}} raises "no such
            // element: m".
            if (error != null && error["error"] != null)
            {
                throw new Exception($"{error["error"]}: {error["message"]}");
            }

            var session = value as JObject;

            // With a top-level sessionId and an object value lacking one, the id is added to a
            // copy, so {"sessionId":"s1","value":{"a":1}} returns {"a":1,"sessionId":"s1"};
            // otherwise "value" is returned unchanged.
            return answer["sessionId"] != null && session != null && session["sessionId"] == null
                ? new JObject(session.Properties()) { ["sessionId"] = answer["sessionId"] }
                : value;
        }
    }
}
