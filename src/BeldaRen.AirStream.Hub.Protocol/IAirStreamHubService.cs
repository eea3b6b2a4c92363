/*
 * Declares the Hub's remote service, with every call asynchronous and placed at a fixed Slot from
 * 0 to 33. A caller first obtains an IUserSession by password, by API key or by resuming an
 * earlier session token; the other calls cover devices, applications, users, event history,
 * gateways and USB hub ports. Calls with nothing to return give Task<INull>. Calls that report an
 * outcome give IOperationResult, which carries success, a message and whether a failure is
 * recoverable, and the generic form adds data.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("DAD20B92-DDCC-4BE6-8369-87CA1A391253")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAirStreamHubService
    {
        [Slot(0)]
        Task<IUserSession> Login(string userName, string password);

        [Slot(1)]
        Task<IUserSession> LoginWithApiKey(string userName, string apiKey);

        /// <summary>
        /// The token comes from the SessionToken of an IUserSession returned earlier by Login or
        /// LoginWithApiKey.
        /// </summary>
        [Slot(2)]
        Task<IUserSession> ResumeSession(string sessionToken);

        [Slot(3)]
        Task<IDevice[]> GetAllDevices();

        /// <summary>
        /// The options are name/value pairs, such as those built by QueryOption.Create.
        /// </summary>
        [Slot(4)]
        Task<IDevice> GetDevice(Guid deviceId, IQueryOption[] options);

        [Slot(5)]
        Task<IApplication[]> GetAllApplications(bool includeDisabled);

        [Slot(6)]
        Task<IApplication> Upload(string fileName, byte[] data);

        [Slot(7)]
        Task<INull> RenameApplication(Guid applicationId, string name);

        [Slot(8)]
        Task<byte[]> DownloadOriginal(Guid applicationId);

        [Slot(9)]
        Task<INull> DeleteApplication(Guid applicationId);

        [Slot(10)]
        Task<IOperationResult> InstallApplication(Guid deviceId, Guid applicationId, IPropertyValue[] options, bool force);

        [Slot(11)]
        Task<IOperationResult> UninstallApplication(Guid deviceId, Guid applicationId, bool preserveData);

        [Slot(12)]
        Task<IOperationResult> LaunchApplication(Guid deviceId, Guid applicationId, IPropertyValue[] options);

        /// <summary>
        /// filterSpec defaults to null; the log text comes back in the result's Data.
        /// </summary>
        [Slot(13)]
        Task<IOperationResult<string>> GetLogBuffer(Guid deviceId, string filterSpec = null);

        [Slot(14)]
        Task<string> AppiumGetLogBuffer(Guid deviceId);

        /// <summary>
        /// The returned ticket names the Gateway address and port through which the retained device
        /// is reached.
        /// </summary>
        [Slot(15)]
        Task<IDeviceAccessTicket> RetainDevice(Guid deviceId);

        [Slot(16)]
        Task<INull> ReleaseDevice(Guid deviceId);

        [Slot(17)]
        Task<INull> RebootDevice(Guid deviceId);

        [Slot(18)]
        Task<INull> UpdateDeviceName(Guid deviceId, string name);

        [Slot(19)]
        Task<INull> EnableDevice(Guid deviceId);

        [Slot(20)]
        Task<INull> DisableDevice(Guid deviceId);

        /// <summary>
        /// Both flags are nullable, so a caller can leave either unset instead of choosing false.
        /// </summary>
        [Slot(21)]
        Task<INull> ResetDevice(Guid deviceId, bool? uninstallAll, bool? reboot);

        [Slot(22)]
        Task<string> GetMyApiToken(bool createNew);

        [Slot(23)]
        Task<string> CreateAccessTokenForSessionToken(string sessionToken);

        /// <summary>
        /// Each criterion matches a field to a value, as built by QueryCriteria.Equal.
        /// </summary>
        [Slot(24)]
        Task<IUser[]> QueryUsers(IQueryCriteria[] criteria, IQueryOption[] options);

        [Slot(25)]
        Task<IOperationResult> UpdateUser(IUser user, string password);

        /// <summary>
        /// UserImport takes the same IUserExport records that UserExport returns; its string array
        /// comes back in the result's Data.
        /// </summary>
        [Slot(26)]
        Task<IOperationResult<string[]>> UserImport(IUserExport[] users);

        [Slot(27)]
        Task<IOperationResult<IUserExport[]>> UserExport();

        [Slot(28)]
        Task<IEventHistory> GetEventHistory(IEventHistoryRequest request);

        [Slot(29)]
        Task<IDeviceUsageSummary[]> GetDeviceUsageSummary(IEventHistoryRequest request);

        [Slot(30)]
        Task<IGateway[]> GatewayList();

        /// <summary>
        /// Two overloads reach a port, either by device id or by hub serial number plus port
        /// number; UsbHubPortStateResolver.FromName turns a mode name into the state.
        /// </summary>
        [Slot(31)]
        Task<INull> UsbHubSetDeviceState(Guid deviceId, UsbHubPortState state);

        [Slot(32)]
        Task<INull> UsbHubSetDeviceState(string usbHubSerialNumber, int usbHubPortNumber, UsbHubPortState state);

        [Slot(33)]
        Task<INull> UsbHubReboot(string usbHubSerialNumber);
    }
}
