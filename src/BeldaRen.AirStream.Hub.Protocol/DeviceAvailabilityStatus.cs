/*
 * Tells whether a device can be used; CanUserRetain rejects Unavailable but accepts Busy.
 */
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [ClientDependency(ClientDependency.Required)]
    public enum DeviceAvailabilityStatus
    {
        Unavailable,
        Available,
        Busy
    }
}
