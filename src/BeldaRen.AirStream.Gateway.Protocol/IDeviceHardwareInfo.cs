using System.Runtime.InteropServices;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using System;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Returned by GetDeviceHardwareInfo. Slot 3 is unused, and slot 4 is obsolete.
    /// </summary>
    [Guid("D057C942-EAC3-4CEF-972C-AD32ED23956D")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDeviceHardwareInfo
    {
        [Slot(0)]
        DeviceBatteryStatus BatteryStatus { get; set; }

        [Slot(1)]
        int BatteryPercentCharged { get; set; }

        [Slot(2)]
        long DiskSpace { get; set; }

        /// <summary>
        /// Marked obsolete; GetInstalledApplications also returns IDeviceApplicationInfo[].
        /// </summary>
        [Slot(4)]
        [Obsolete]
        IDeviceApplicationInfo[] InstalledApplications { get; set; }

        /// <summary>
        /// If current platform supports reporting how much disk is used - this numer will
        /// be greater than zero. Otherwise it is zero
        /// </summary>
        [Slot(5)]
        long DiskSpaceUsed { get; set; }
    }
}
