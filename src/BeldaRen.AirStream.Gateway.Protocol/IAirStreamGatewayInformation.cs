/*
 * Declares an interface with no members, carrying a fixed Guid and the Required client dependency.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("2E58476B-0816-4727-B4E6-1A5C88770231")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAirStreamGatewayInformation
    {
    }
}
