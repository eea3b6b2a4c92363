/*
 * Describes a device in full, adding to IDeviceDescription's slots 0 to 5 the vendor,
 * availability, battery, disk, holder, location and state fields from slot 10 on.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("028CB4BE-57B1-449A-AD57-6128C094F366")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDevice : IDeviceDescription
    {
        [Slot(10)]
        string VendorUniqueIdentifier { get; set; }

        [Slot(11)]
        DeviceAvailabilityStatus Availability { get; set; }

        [Slot(12)]
        string Model { get; set; }

        [Slot(13)]
        string MacAddress { get; set; }

        [Slot(14)]
        string Manufacturer { get; set; }

        [Slot(15)]
        string VendorDeviceName { get; set; }

        [Slot(16)]
        DeviceBatteryStatus BatteryStatus { get; set; }

        [Slot(17)]
        int BatteryPercentCharged { get; set; }

        [Slot(18)]
        long DiskSpace { get; set; }

        [Slot(19)]
        long DiskSpaceUsed { get; set; }

        [Slot(20)]
        string RetainedByDisplayName { get; set; }

        /// <summary>
        /// CanUserRetain treats both null and Guid.Empty as not held; otherwise only the user with
        /// this id may retain the device.
        /// </summary>
        [Slot(21)]
        Guid? RetainedById { get; set; }

        [Slot(22)]
        string Location { get; set; }

        [Slot(23)]
        int? SlotNumber { get; set; }

        /// <summary>
        /// CanUserRetain needs Enabled true and Deleted false, besides an availability other than
        /// Unavailable.
        /// </summary>
        [Slot(24)]
        bool Enabled { get; set; }

        [Slot(25)]
        bool Deleted { get; set; }

        [Slot(26)]
        IApplication[] InstalledApplications { get; set; }
    }
}
