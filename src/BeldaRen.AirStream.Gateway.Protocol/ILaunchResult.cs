/*
 * Declares an empty interface with a fixed Guid, tagged as a required client dependency.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("41850674-E25A-4E09-B82C-7661D9BFB7BA")]
    [ClientDependency(ClientDependency.Required)]
    public interface ILaunchResult
    {
    }
}
