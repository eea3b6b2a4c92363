/*
 * Turns the Hub service's asynchronous calls into blocking calls for a command-line tool. Connect
 * must run first: it builds the local peer, connects to the given host and port, and fetches the
 * Hub service object that every other method calls through Hub, which is null until then. Each
 * call goes through Wait, which blocks on the task and turns an AirStreamPeerException into a
 * CliException coded HubFault. Uninstall, launch and log-buffer calls also go through Check, which
 * raises OperationFailed with the result's message. Dispose disconnects the Hub connection before
 * disposing the local peer.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.DeviceConnect.Cli
{
    /// <summary>
    /// The client of the DeviceConnect Hub: one AirStream connection to the Hub service, and the session logged in on it.
    /// </summary>
    public class DeviceConnectApi : IDisposable
    {
        /// <summary>
        /// Passed to GetService in Connect to pick the Hub service, and its version, on the remote
        /// peer.
        /// </summary>
        public const string HubServiceName = "com.lanvinor.airstream.hub";
        public const int HubServiceVersion = 1;

        /// <summary>
        /// Set by Connect and cleared by Dispose: _peer is the local endpoint, and _hubPeer is the
        /// connection it opened to the Hub.
        /// </summary>
        private AirStreamPeer _peer;
        private IAirStreamRemotePeer _hubPeer;

        public IAirStreamHubService Hub { get; private set; }

        public void Connect(string host, int port)
        {
            _peer = new AirStreamPeer(new AirStreamPeerConfiguration());
            // Blocks until the connection is up. An AirStreamPeerException becomes a HubFault
            // through Wait, and other exceptions pass through unchanged.
            _hubPeer = Wait(_peer.Connect(host, port, "dC CLI:Hub"));
            // Hub is assigned only after the connection exists. If this call fails, _peer and
            // _hubPeer stay set, so Dispose still tears them down.
            Hub = Wait(_hubPeer.GetService<IAirStreamHubService>(HubServiceName, HubServiceVersion));
        }

        public IUserSession Login(string user, string password)
        {
            return Wait(Hub.Login(user, password));
        }

        public IUserSession LoginWithApiKey(string user, string apiKey)
        {
            return Wait(Hub.LoginWithApiKey(user, apiKey));
        }

        public IUserSession ResumeSession(string sessionToken)
        {
            return Wait(Hub.ResumeSession(sessionToken));
        }

        public IDevice[] GetAllDevices()
        {
            return Wait(Hub.GetAllDevices());
        }

        public IDevice GetDevice(Guid deviceId, IQueryOption[] options)
        {
            return Wait(Hub.GetDevice(deviceId, options));
        }

        public IApplication[] GetAllApplications(bool includeDisabled)
        {
            return Wait(Hub.GetAllApplications(includeDisabled));
        }

        public string GetMyApiToken()
        {
            return Wait(Hub.GetMyApiToken(false));
        }

        public IApplication Upload(Stream stream, string fileName)
        {
            // The whole input is buffered in memory because Hub.Upload takes a byte array, so
            // memory use grows with the file size. The input stream is not disposed here; the
            // caller keeps ownership of it.
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return Wait(Hub.Upload(fileName, buffer.ToArray()));
            }
        }

        public void RenameApplication(Guid applicationId, string name)
        {
            Wait(Hub.RenameApplication(applicationId, name));
        }

        public byte[] DownloadOriginal(IApplication application)
        {
            return Wait(Hub.DownloadOriginal(application.Id));
        }

        public void DeleteApplication(IApplication application)
        {
            Wait(Hub.DeleteApplication(application.Id));
        }

        /// <summary>
        /// Unlike uninstall and launch, the result is returned without Check. A failed install
        /// reaches the caller as a result with IsSuccess false, not as an exception.
        /// </summary>
        public IOperationResult InstallApplication(IDevice device, IApplication application, IPropertyValue[] options, bool force)
        {
            return Wait(Hub.InstallApplication(device.Id, application.Id, options, force));
        }

        public void UninstallApplication(IDevice device, IApplication application, bool preserveData)
        {
            Check(Wait(Hub.UninstallApplication(device.Id, application.Id, preserveData)));
        }

        public void LaunchApplication(IDevice device, IApplication application)
        {
            // No launch options are sent; null goes in their place.
            Check(Wait(Hub.LaunchApplication(device.Id, application.Id, null)));
        }

        public string GetLogBuffer(Guid deviceId, string filterSpec)
        {
            // Check throws on a failed result before Data is read, so only a successful result's
            // Data is returned.
            return Check(Wait(Hub.GetLogBuffer(deviceId, filterSpec))).Data;
        }

        /// <summary>
        /// The returned ticket is what DeviceConnectProxyAsync takes and redeems on the device's
        /// Gateway.
        /// </summary>
        public IDeviceAccessTicket RetainDevice(IDevice device)
        {
            return Wait(Hub.RetainDevice(device.Id));
        }

        public void ReleaseDevice(IDevice device)
        {
            Wait(Hub.ReleaseDevice(device.Id));
        }

        public void RebootDevice(IDevice device)
        {
            Wait(Hub.RebootDevice(device.Id));
        }

        public void UpdateDeviceName(IDevice device, string name)
        {
            Wait(Hub.UpdateDeviceName(device.Id, name));
        }

        public void EnableDevice(IDevice device)
        {
            Wait(Hub.EnableDevice(device.Id));
        }

        public void DisableDevice(IDevice device)
        {
            Wait(Hub.DisableDevice(device.Id));
        }

        public string CreateAccessTokenForSessionToken(string sessionToken)
        {
            return Wait(Hub.CreateAccessTokenForSessionToken(sessionToken));
        }

        public IEventHistory GetEventHistory(IEventHistoryRequest request)
        {
            return Wait(Hub.GetEventHistory(request));
        }

        public IDeviceUsageSummary[] GetDeviceUsageSummary(IEventHistoryRequest request)
        {
            return Wait(Hub.GetDeviceUsageSummary(request));
        }

        public void Dispose()
        {
            // Nulling each field after use makes a second Dispose do nothing, and also lets
            // Dispose run safely before Connect.
            if (_hubPeer != null)
            {
                _hubPeer.Disconnect();
                _hubPeer = null;
            }

            if (_peer != null)
            {
                _peer.Dispose();
                _peer = null;
            }
        }

        /// <summary>
        /// Waits for a call to the Hub; a fault that the Hub answers is raised as the CLI's own error, with its message.
        /// </summary>
        private static T Wait<T>(Task<T> call)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, which is what lets the catch below match
                // AirStreamPeerException.
                return call.GetAwaiter().GetResult();
            }
            catch (AirStreamPeerException ex)
            {
                throw new CliException("HubFault", ex.Message, ex);
            }
        }

        /// <summary>
        /// The generic constraint keeps the caller's concrete result type, so GetLogBuffer can read
        /// Data from what Check returns.
        /// </summary>
        private static T Check<T>(T result)
            where T : IOperationResult
        {
            if (!result.IsSuccess)
            {
                throw new CliException("OperationFailed", result.Message);
            }

            return result;
        }
    }
}
