/*
 * Describes the reported state of one USB hub, as listed in IGateway.UsbHubList: its identity and
 * firmware, an error flag with its message, readings, and the devices attached to it.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("F38F420B-A8AD-42BF-92DF-E88EAEE6232E")]
    [ClientDependency(ClientDependency.Required)]
    public interface IUsbHub
    {
        [Slot(0)]
        string SerialNumber { get; set; }

        [Slot(1)]
        bool IsErrored { get; set; }

        [Slot(2)]
        string ErrorMessage { get; set; }

        [Slot(3)]
        string Firmware { get; set; }

        [Slot(4)]
        double FiveVoltNow { get; set; }

        [Slot(5)]
        TimeSpan Uptime { get; set; }

        /// <summary>
        /// Each entry names its own port through UsbHubPortNumber, so entries are matched to ports
        /// by that number rather than by position.
        /// </summary>
        [Slot(6)]
        IUsbHubDevice[] Devices { get; set; }
    }
}
