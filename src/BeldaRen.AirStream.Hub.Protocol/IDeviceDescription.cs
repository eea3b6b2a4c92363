/*
 * Holds the identifying fields of a device that IDevice extends and that IDeviceAccessTicket
 * carries.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("52CB2166-725C-4A12-BDED-E012210EB0BF")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDeviceDescription
    {
        [Slot(0)]
        Guid Id { get; set; }

        [Slot(1)]
        string Name { get; set; }

        [Slot(2)]
        string FriendlyModel { get; set; }

        [Slot(3)]
        DeviceOperatingSystem OperatingSystem { get; set; }

        /// <summary>
        /// SupportsNativeAutomation parses the text before the first dot as the major version;
        /// "9.3" gives 9, and null or non-numeric text gives false.
        /// </summary>
        [Slot(4)]
        string OperatingSystemVersion { get; set; }

        [Slot(5)]
        string SerialNumber { get; set; }
    }
}
