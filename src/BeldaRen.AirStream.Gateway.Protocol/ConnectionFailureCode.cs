/*
 * Lists why a tunnelled connection failed; Unknown, the first member, is the default.
 */
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [ClientDependency(ClientDependency.Required)]
    public enum ConnectionFailureCode
    {
        Unknown,
        InvalidTarget,
        ConnectionRefused
    }
}
