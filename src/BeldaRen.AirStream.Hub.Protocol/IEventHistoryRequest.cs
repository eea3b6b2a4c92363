/*
 * Filters the event history by an optional date range and by optional user, device and application
 * ids, with three flags alongside.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("323C6CF0-0E53-4249-9968-792826FF64A9")]
    [ClientDependency(ClientDependency.Required)]
    public interface IEventHistoryRequest
    {
        [Slot(0)]
        DateTime? FromDate { get; set; }

        [Slot(1)]
        DateTime? ToDate { get; set; }

        [Slot(2)]
        Guid? InvolvesUserId { get; set; }

        [Slot(3)]
        Guid? DeviceId { get; set; }

        [Slot(4)]
        Guid? ApplicationId { get; set; }

        /// <summary>
        /// RequireUser, RequireDevice and RequireApplication are plain bools, so each is false when
        /// left unset.
        /// </summary>
        [Slot(5)]
        bool RequireUser { get; set; }

        [Slot(6)]
        bool RequireDevice { get; set; }

        [Slot(7)]
        bool RequireApplication { get; set; }
    }
}
