/*
 * Declares the gateway's remote contract. It combines the data tunnel, tracing, Appium proxy,
 * Appium device operation, streaming media and configuration interfaces with its own calls for
 * devices, applications, access tickets and USB hubs. Each interface carries a Guid and each
 * method a Slot number. Slot numbers are unique within one interface, but inherited interfaces
 * number their own members, so Slot 0 appears both here and in IAppiumProxyService. Calls
 * returning INull carry no value, so only their completion matters.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Framework;
using System;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("288E88C8-6926-4B93-80B4-EA82A107514C")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAirStreamGatewayService : IDataTunnelService,
        ITraceParticipant,
        IAppiumProxyService,
        IAppiumDeviceOperations,
        IStreamingMediaService,
        IConfigurationService
    {
        [Slot(0)]
        Task<INull> Ping();

        /// <summary>
        /// options may be omitted, in which case null is passed.
        /// </summary>
        [Slot(1)]
        Task<ILaunchResult> LaunchApplication(string vendorUniqueId, string applicationIdentifier, IPropertyValue[] options = null);

        [Slot(2)]
        Task<IOperationResult> TerminateAllApplications(string vendorUniqueId);

        [Slot(3)]
        Task<IOperationResult> TerminateAllConnections(string vendorUniqueId);

        [Slot(5)]
        Task<IOperationResult> InstallApplication(string vendorUniqueId, string applicationBlob);

        [Slot(6)]
        Task<IDeviceHardwareInfo> GetDeviceHardwareInfo(string vendorId);

        [Slot(7)]
        Task<IOperationResult<string>> GetLogBuffer(string vendorUniqueId, string filterSpec);

        [Slot(8)]
        Task<IOperationResult> UninstallApplication(string vendorUniqueId, string applicationIdentifier, bool preserveData);

        [Slot(9)]
        Task<IOperationResult<IDeviceApplicationInfo[]>> GetInstalledApplications(string vendorId);

        [Slot(11)]
        Task<INull> RedeemTicket(IDeviceAccessTicket ticket);

        [Slot(12)]
        Task<INull> SetMinimumTicketSerial(string vendorUniqueId, long serial);

        /// <summary>
        /// Unknown is the first member of ActivityMonitorStatus and therefore its default value.
        /// </summary>
        [Slot(13)]
        Task<INull> SetActivityMonitor(string vendorUniqueId, ActivityMonitorStatus status);

        [Slot(14)]
        Task<INull> UninstallUserApplications(string vendorUniqueId);

        [Slot(15)]
        Task<bool> HasApplicationInstalled(string vendorUniqueId, string bundleId);

        [Slot(16)]
        Task<byte[]> GetLocalPairRecord(string vendorUniqueId);

        [Slot(17)]
        Task<ILaunchResult> LaunchWebBrowser(string vendorUniqueId, IPropertyValue[] options = null);

        [Slot(18)]
        Task<IAirStreamGatewayInformation> GatewayInformation(AirStreamGatewayInformationKind kind);

        /// <summary>
        /// The USB hub calls identify a hub by its serial number and a port by its number, not by a
        /// device vendor id.
        /// </summary>
        [Slot(100)]
        Task<IUsbHub[]> UsbHubList();

        [Slot(101)]
        Task<INull> UsbHubSetDeviceState(string usbHubSerialNumber, int usbHubPortNumber, UsbHubPortState state);

        [Slot(102)]
        Task<INull> UsbHubReboot(string usbHubSerialNumber);

        [Slot(103)]
        Task<string> UsbHubCommand(string usbHubSerialNumber, string command);

        /// <summary>
        /// Sends an AxAction to the device named by vendorUniqueId, unlike the hub calls above.
        /// </summary>
        [Slot(104)]
        Task<INull> BluetoothSendAxAction(string vendorUniqueId, AxAction action);

    }
}
