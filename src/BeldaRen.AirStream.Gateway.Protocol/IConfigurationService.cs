/*
 * Declares an empty interface, identified by its fixed Guid and marked as a required client
 * dependency.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("624A3191-A68D-4EF0-88C6-F722C4213F37")]
    [ClientDependency(ClientDependency.Required)]
    public interface IConfigurationService
    {
    }
}
