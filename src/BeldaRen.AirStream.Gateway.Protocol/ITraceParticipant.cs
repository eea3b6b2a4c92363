/*
 * Declares an interface without members, fixed by its Guid and tagged Required for clients.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("F050035E-6C24-4FE6-BA1B-839A9C9BCD4D")]
    [ClientDependency(ClientDependency.Required)]
    public interface ITraceParticipant
    {
    }
}
