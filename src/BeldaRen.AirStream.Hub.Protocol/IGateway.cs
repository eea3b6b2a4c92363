/*
 * Describes a Gateway as GatewayList returns it: its id, the pairing request that gives its name
 * and public address, and the USB hubs it reports.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;
using BeldaRen.AirStream.Gateway.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("AE9F1E36-0412-43F0-A1B0-2F59E7A49D04")]
    [ClientDependency(ClientDependency.Required)]
    public interface IGateway
    {
        [Slot(0)]
        Guid Id { get; set; }

        [Slot(1)]
        IGatewayPairingRequest PairingRequest { get; set; }

        [Slot(2)]
        IUsbHub[] UsbHubList { get; set; }
    }
}
