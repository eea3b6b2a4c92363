/*
 * Gives a device's charging state; Unknown, the first member, is the default value.
 */
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [ClientDependency(ClientDependency.Required)]
    public enum DeviceBatteryStatus
    {
        Unknown,
        Charging,
        Discharging,
        Full
    }
}
