/*
 * Names a device's platform; SupportsNativeAutomation accepts only Android and Ios, each with its
 * own version check.
 */
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [ClientDependency(ClientDependency.Required)]
    public enum DeviceOperatingSystem
    {
        Unknown,
        Auto,
        Ios,
        Android,
        Browser
    }
}
