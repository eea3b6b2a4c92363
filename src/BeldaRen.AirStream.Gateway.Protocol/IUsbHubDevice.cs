/*
 * Describes one port of a USB hub: which port it is, what state it is in, its charging figures and
 * the serial number of what is attached.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;
using BeldaRen.AirStream.Hub.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("DF4F7EAF-5395-4F10-A93F-18848C4BAF71")]
    [ClientDependency(ClientDependency.Required)]
    public interface IUsbHubDevice
    {
        [Slot(0)]
        int UsbHubPortNumber { get; set; }

        /// <summary>
        /// The state is one of NoDevice, Locked or Device; UsbHubPortStateResolver.FromName maps
        /// "off", "charge", "on" and "sync" onto them.
        /// </summary>
        [Slot(1)]
        UsbHubPortState State { get; set; }

        [Slot(2)]
        TimeSpan ChargingTime { get; set; }

        [Slot(3)]
        int ChargingProfile { get; set; }

        [Slot(4)]
        int Milliamps { get; set; }

        [Slot(5)]
        string SerialNumber { get; set; }
    }
}
