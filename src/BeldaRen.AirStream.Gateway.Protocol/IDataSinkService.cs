using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Receives the answers of the data tunnel for the connections that the caller opened.
    /// </summary>
    [Guid("5A02E16F-A4EF-422C-A903-E90BC466FD12")]
    [ClientDependency(ClientDependency.Required)]
    public interface IDataSinkService
    {
        [Slot(0)]
        void OnConnected(int connectionId);

        /// <summary>
        /// failureCode gives the kind of failure, and reason carries free text.
        /// </summary>
        [Slot(1)]
        void OnConnectionFailed(int connectionId, string reason, ConnectionFailureCode failureCode);

        /// <summary>
        /// Numbered from 0 per connection, with OnDisconnected continuing the same count.
        /// </summary>
        [Slot(2)]
        void OnDataReceived(int connectionId, byte[] data, int sequenceNumber);

        [Slot(3)]
        void OnDisconnected(int connectionId, string reason, int sequenceNumber);
    }
}
