using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    /// <summary>
    /// Admits the holder of a retained device to the device's Gateway.
    /// </summary>
    [Guid("3D9EA664-BD62-4913-B09A-053B08CED853")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDeviceAccessTicket
    {
        [Slot(0)]
        long Serial { get; set; }

        /// <summary>
        /// Holds only the description part of the device, not the full IDevice record.
        /// </summary>
        [Slot(1)]
        IDeviceDescription Device { get; set; }

        [Slot(2)]
        string DeviceVendorUniqueIdentifier { get; set; }

        [Slot(3)]
        string GatewayAddress { get; set; }

        [Slot(4)]
        int GatewayPort { get; set; }
    }
}
