/*
 * Declares the remote calls that manage an Appium proxy per device. They start and stop the
 * service, send HTTP requests, read the log buffer, and check or fetch sessions.
 * AppiumPerformRequest is the call AppiumProxyServiceHttpAdapter uses, passing the path as uri and
 * the headers as property values.
 */
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("B0D0035A-58C7-4707-A20A-1300A3C1E393")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAppiumProxyService
    {
        [Slot(0)]
        Task<AppiumStartServiceResult> AppiumStartService(string vendorUniqueId, IPropertyValue[] options);

        [Slot(1)]
        Task<INull> AppiumStopService(string vendorUniqueId, string reason, string sessionId = null);

        [Slot(2)]
        Task<IAppiumResponse> AppiumPerformRequest(string vendorUniqueId, string method, string uri, IPropertyValue[] headers, byte[] body);

        [Slot(3)]
        Task<string> AppiumGetLogBuffer(string vendorUniqueId);

        /// <summary>
        /// This is the only call here not keyed by a device; it takes an operating system and an
        /// Appium version instead.
        /// </summary>
        [Slot(4)]
        Task<IVersion> AppiumGetMaxOSSupported(DeviceOperatingSystem operatingSystem, string appiumVersion);

        [Slot(5)]
        Task<bool> AppiumIsSessionAlive(string vendorUniqueId, string sessionId);

        [Slot(6)]
        Task<IAppiumSessionInfo> AppiumGetSessionId(string vendorUniqueId);

    }
}
