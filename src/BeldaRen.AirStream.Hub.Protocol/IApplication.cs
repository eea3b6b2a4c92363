/*
 * Describes an uploaded application as the Hub returns it from Upload and GetAllApplications, and
 * as a device lists it in InstalledApplications.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("EA2D7AA3-A4A1-4BF1-90E7-217FEC43B467")]
    [ClientDependency(ClientDependency.Required)]
    public interface IApplication
    {
        [Slot(0)]
        Guid Id { get; set; }

        [Slot(1)]
        string FileName { get; set; }

        [Slot(2)]
        string ApplicationIdentifier { get; set; }

        [Slot(3)]
        DeviceOperatingSystem OperatingSystem { get; set; }

        [Slot(4)]
        string DisplayName { get; set; }

        [Slot(5)]
        string Version { get; set; }

        [Slot(6)]
        string BuildVersion { get; set; }

        /// <summary>
        /// OrderByLatestFirst sorts by CreatedDate, newest first, and breaks ties by the higher
        /// VersionCounter.
        /// </summary>
        [Slot(7)]
        int VersionCounter { get; set; }

        [Slot(8)]
        string MinimumOperatingSystemVersion { get; set; }

        [Slot(9)]
        DateTime CreatedDate { get; set; }

        [Slot(10)]
        bool Enabled { get; set; }

        [Slot(11)]
        int RemotePort { get; set; }
    }
}
