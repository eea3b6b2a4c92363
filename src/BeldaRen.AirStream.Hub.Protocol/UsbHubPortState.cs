using System;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [ClientDependency(ClientDependency.Required)]
    public enum UsbHubPortState
    {
        NoDevice,
        Locked,
        Device
    }

    public static class UsbHubPortStateResolver
    {
        /// <summary>
        /// Gets the port state for a mode name: "off" turns the port off (no device), "charge" locks it to charging,
        /// "on" and "sync" connect the device; the state names themselves are accepted too.
        /// </summary>
        public static UsbHubPortState FromName(string stateName, string paramName)
        {
            // Null counts as empty, and case and surrounding spaces are ignored, so " Sync " gives
            // Device; an empty name falls to the default and throws.
            switch ((stateName ?? "").Trim().ToLowerInvariant())
            {
                case "off":
                case "nodevice":
                    return UsbHubPortState.NoDevice;
                case "charge":
                case "locked":
                    return UsbHubPortState.Locked;
                case "on":
                case "sync":
                case "device":
                    return UsbHubPortState.Device;
                default:
                    // The message lists only the mode names, though the state names are accepted
                    // as well.
                    throw new ArgumentOutOfRangeException(paramName, stateName, "Unknown usb hub port state. Valid states: off, charge, on, sync.");
            }
        }
    }
}
