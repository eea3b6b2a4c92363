/*
 * Wraps the entries that GetEventHistory returns for one IEventHistoryRequest.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("AD5AFBA0-A696-4F0B-AF9E-581BAEA5457B")]
    [ClientDependency(ClientDependency.Required)]
    public interface IEventHistory
    {
        [Slot(0)]
        IEventHistoryEntry[] Events { get; set; }
    }
}
