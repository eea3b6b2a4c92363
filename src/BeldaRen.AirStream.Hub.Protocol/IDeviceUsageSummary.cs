/*
 * Describes a span in which a user held a device, as returned by GetDeviceUsageSummary for an
 * IEventHistoryRequest, with names beside the ids.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;
using System.Collections.Generic;

namespace BeldaRen.AirStream.Hub.Protocol
{
    /// <summary>
    /// A span during which a user retained a device, within the span of the request.
    /// </summary>
    [Guid("EF13AD4E-92C2-4B1E-BC57-60A757C203DD")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDeviceUsageSummary
    {
        [Slot(0)]
        Guid DeviceId { get; set; }

        [Slot(1)]
        string DeviceName { get; set; }

        [Slot(2)]
        Guid UserId { get; set; }

        [Slot(3)]
        string UserName { get; set; }

        [Slot(4)]
        DateTime StartDate { get; set; }

        [Slot(5)]
        DateTime EndDate { get; set; }

        /// <summary>
        /// Minutes is a double, so a part of a minute is kept.
        /// </summary>
        [Slot(6)]
        double Minutes { get; set; }

        /// <summary>
        /// This member and EndDateAugmented have no Slot attribute, unlike the members above.
        /// </summary>
        Dictionary<string, object> StartDateAugmented { get; set; }

        Dictionary<string, object> EndDateAugmented { get; set; }
    }
}
