/*
 * Declares streaming media negotiation per device. StreamingMediaRequestOffer returns an offer
 * string, and StreamingMediaAnswerOffer takes the answer SDP string for a device.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Protocol;
using BeldaRen.AirStream.Gateway.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("39C805F8-F641-446D-B4AA-FD39A92090A0")]
    [ClientDependency(ClientDependency.Required)]
    public interface IStreamingMediaService
    {
        [Slot(0)]
        Task<string> StreamingMediaRequestOffer(string vendorUniqueId);

        [Slot(1)]
        Task<INull> StreamingMediaAnswerOffer(string vendorUniqueId, string answerSdp);
    }
}
