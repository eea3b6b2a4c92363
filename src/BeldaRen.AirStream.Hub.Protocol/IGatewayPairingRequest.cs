/*
 * Carries a Gateway's name and the public address and port it can be reached at.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("D61A6B0E-86EB-4165-B035-C8F244F44690")]
    [ClientDependency(ClientDependency.Required)]
    public interface IGatewayPairingRequest
    {
        [Slot(0)]
        string Name { get; set; }

        [Slot(1)]
        string PublicAddress { get; set; }

        [Slot(2)]
        int PublicPort { get; set; }
    }
}
