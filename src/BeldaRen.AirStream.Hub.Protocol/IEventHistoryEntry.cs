/*
 * Describes one event in the history: when it happened, its type, a message, and the user, device
 * and application involved, each given by id and name.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;
using System.Collections.Generic;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("12EEEDC5-9942-4AFB-9C4E-B12D55534942")]
    [ClientDependency(ClientDependency.Required)]
    public interface IEventHistoryEntry
    {
        [Slot(0)]
        DateTime Date { get; set; }

        [Slot(1)]
        string EventType { get; set; }

        /// <summary>
        /// The user, device and application ids are nullable, so an entry can lack any of them.
        /// </summary>
        [Slot(2)]
        Guid? UserId { get; set; }

        [Slot(3)]
        string UserName { get; set; }

        [Slot(4)]
        Guid? DeviceId { get; set; }

        [Slot(5)]
        string DeviceName { get; set; }

        [Slot(6)]
        Guid? ApplicationId { get; set; }

        [Slot(7)]
        string ApplicationName { get; set; }

        [Slot(8)]
        string Message { get; set; }

        /// <summary>
        /// DateAugmented has no Slot attribute, unlike the members above.
        /// </summary>
        Dictionary<string, object> DateAugmented { get; set; }
    }
}
