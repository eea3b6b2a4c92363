/*
 * Flattens an IDevice into one row for export by reading its fields once, in the constructor;
 * changes made to the device afterwards do not reach the row. Battery, disk, slot and installed
 * application fields are left out.
 */
using System;

namespace BeldaRen.AirStream.Hub.Protocol.Models
{
    /// <summary>
    /// A row of the exported device list.
    /// </summary>
    public class DeviceListExportModel
    {
        /// <summary>
        /// device must not be null, since the first property read would throw.
        /// </summary>
        public DeviceListExportModel(IDevice device)
        {
            this.Id = device.Id;
            this.Name = device.Name;
            // The row's Model takes FriendlyModel, not IDevice.Model.
            this.Model = device.FriendlyModel;
            this.OperatingSystem = device.OperatingSystem;
            this.OperatingSystemVersion = device.OperatingSystemVersion;
            this.SerialNumber = device.SerialNumber;
            this.VendorUniqueIdentifier = device.VendorUniqueIdentifier;
            this.Availability = device.Availability;
            this.Enabled = device.Enabled;
            // RetainedBy keeps the holder's display name, not RetainedById.
            this.RetainedBy = device.RetainedByDisplayName;
            this.Location = device.Location;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Model { get; set; }

        public DeviceOperatingSystem OperatingSystem { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string SerialNumber { get; set; }

        public string VendorUniqueIdentifier { get; set; }

        public DeviceAvailabilityStatus Availability { get; set; }

        public bool Enabled { get; set; }

        public string RetainedBy { get; set; }

        public string Location { get; set; }
    }
}
