// Stand-in for the Appium server of each device: a plain WebDriver endpoint with sessions, timeouts, url, the
// ml:device script, screenshots (a blank screen), key codes and element searches. The device's screen holds no
// elements, as on a device without the test app.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceConnectServer
{
    public partial class GatewayService
    {
        private static readonly Dictionary<string, string> _appiumSessions = new Dictionary<string, string>();

        public Task<IAppiumResponse> AppiumPerformRequest(string vendorUniqueId, string method, string uri, IPropertyValue[] headers, byte[] body)
        {
            DeviceRecord device;

            lock (_farm.Lock)
            {
                device = _farm.Devices.FirstOrDefault(d => d.VendorUniqueIdentifier == vendorUniqueId && !d.Deleted);
                device?.AppiumLog.Add($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [HTTP] --> {method} {uri}");
            }

            var request = body == null || body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
            var parts = uri.Trim('/').Split('/');
            var session = parts.Length > 1 ? parts[1] : null;
            JToken value;
            var status = 200;

            if (device == null)
            {
                (status, value) = Error(500, "session not created", $"No device with UDID {vendorUniqueId} is attached to this gateway.");
            }
            else if (method == "POST" && uri.TrimEnd('/') == "/session")
            {
                // A new session here is only a fresh GUID recorded against the device, and the
                // response echoes the requested capabilities, whereas Appium starts a driver on
                // the device and returns the capabilities it actually negotiated.
                session = Guid.NewGuid().ToString();

                lock (_appiumSessions)
                {
                    _appiumSessions[session] = vendorUniqueId;
                }

                value = new JObject { ["sessionId"] = session, ["capabilities"] = request["capabilities"]?["alwaysMatch"] ?? request["desiredCapabilities"] };
            }
            else if (!IsSession(session, vendorUniqueId))
            {
                (status, value) = Error(404, "invalid session id", $"The session {session} is not running on {device.Name}.");
            }
            else
            {
                (status, value) = this.Command(device, method, string.Join("/", parts.Skip(2)), request, session);
            }

            lock (_farm.Lock)
            {
                device?.AppiumLog.Add($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [HTTP] <-- {method} {uri} {status}");
            }

            var response = ServiceObjectFactory.New<IAppiumResponse>();
            response.Status = status;
            response.Headers = PropertyValue.CreateArray("Content-Type", "application/json; charset=utf-8");
            response.Content = Encoding.UTF8.GetBytes(new JObject { ["value"] = value }.ToString(Formatting.None));
            return Task.FromResult(response);
        }

        public Task<string> AppiumGetLogBuffer(string vendorUniqueId)
        {
            lock (_farm.Lock)
            {
                return Task.FromResult(string.Join("\n", _farm.Devices.First(d => d.VendorUniqueIdentifier == vendorUniqueId).AppiumLog));
            }
        }

        private static bool IsSession(string session, string vendorUniqueId)
        {
            lock (_appiumSessions)
            {
                return session != null && _appiumSessions.TryGetValue(session, out var owner) && owner == vendorUniqueId;
            }
        }

        private (int, JToken) Command(DeviceRecord device, string method, string command, JObject request, string session)
        {
            switch (method + " " + command)
            {
                case "DELETE ":
                    lock (_appiumSessions)
                    {
                        _appiumSessions.Remove(session);
                    }

                    return (200, JValue.CreateNull());
                // Timeouts, url and key presses are answered with a null value but change nothing
                // in this stub, whereas Appium applies the timeouts, opens the url and sends the
                // key event to the device.
                case "POST timeouts":
                case "POST url":
                case "POST appium/device/press_keycode":
                    return (200, JValue.CreateNull());
                case "POST execute/sync":
                    return (string)request["script"] == "ml:device"
                        ? (200, new JObject
                        {
                            ["udid"] = device.VendorUniqueIdentifier, ["name"] = device.Name, ["model"] = device.FriendlyModel,
                            ["platformName"] = device.OperatingSystem.ToString(), ["platformVersion"] = device.OperatingSystemVersion,
                            ["manufacturer"] = device.Manufacturer
                        })
                        : Error(500, "javascript error", "The device runs no scripts but ml:device.");
                case "GET screenshot":
                    using (var screen = new Bitmap(360, 640))
                    using (var png = new MemoryStream())
                    {
                        screen.Save(png, ImageFormat.Png);
                        return (200, Convert.ToBase64String(png.ToArray()));
                    }
                case "POST elements":
                    return (200, new JArray());
                default:
                    return command.StartsWith("element")
                        ? Error(404, "no such element", $"An element could not be located on the screen of {device.Name} using the given search parameters.")
                        : Error(404, "unknown command", $"{method} {command} is not a known command.");
            }
        }

        private static (int, JToken) Error(int status, string error, string message)
        {
            return (status, new JObject { ["error"] = error, ["message"] = message, ["stacktrace"] = "" });
        }
    }
}
