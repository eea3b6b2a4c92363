using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Carries TCP connections to a device: the Gateway opens the target and answers on the caller's data sink,
    /// named by the caller; data and close messages carry sequence numbers, counted from 0 per connection.
    /// </summary>
    [Guid("3038D937-78D7-43EB-963A-A72228C0F795")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDataTunnelService
    {
        /// <summary>
        /// connectionId is chosen by the caller and comes back in every sink callback. The sink
        /// service name says where the answers go.
        /// </summary>
        [Slot(0)]
        void Connect(int connectionId, string target, string sinkServiceName);

        [Slot(1)]
        void Send(int connectionId, byte[] data, int sequenceNumber);

        /// <summary>
        /// Close takes the next sequence number after the connection's last Send.
        /// </summary>
        [Slot(2)]
        void Close(int connectionId, int sequenceNumber);
    }
}
