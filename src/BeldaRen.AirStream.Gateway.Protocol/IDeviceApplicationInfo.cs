/*
 * Declares an interface with no slots, marked by a fixed Guid as a required client dependency.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("145301E2-4193-4BE6-9FB7-4590127CE7A0")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDeviceApplicationInfo
    {
    }
}
