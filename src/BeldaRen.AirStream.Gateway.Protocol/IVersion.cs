/*
 * Declares an interface with no members, holding a fixed Guid and the Required client dependency.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("3EB53CB1-E307-4C0A-B56F-CC9AC9C8E98E")]
    [ClientDependency(ClientDependency.Required)]
    public interface IVersion
    {
    }
}
