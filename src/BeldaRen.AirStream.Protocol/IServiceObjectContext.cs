using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.IO;

namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// Outgoing and incoming type ids are kept apart: serialization ids are handed out here, while
    /// deserialization ids are recorded through SetInterfaceIdentifierForDeserialization.
    /// </summary>
    public interface IServiceObjectContext
    {
        /// <summary>
        /// Binds an object to a new channel number.
        /// </summary>
        int BindObject(object obj, Action<Stream, object, IServiceObjectContext, int> messageHandler);

        /// <summary>
        /// Releases an object from an existing channel number.
        /// </summary>
        void ReleaseObject(int channelNumber);

        /// <summary>
        /// Port for sending to the channel with this number on the other side.
        /// </summary>
        IMessagePort GetRemoteChannelPort(int channelNumber);

        /// <summary>
        /// Gets the type identifier associated with the specified interface identifier.
        /// </summary>
        /// <param name="interfaceId">The interface identifier.</param>
        /// <param name="isNew">True if the mapping is new; otherwise false.</param>
        /// <returns>The type identifier.</returns>
        int GetTypeIdentifierForSerialization(Guid interfaceId, out bool isNew);

        /// <summary>
        /// Resolves a typeId previously recorded by SetInterfaceIdentifierForDeserialization.
        /// </summary>
        Guid GetInterfaceIdentifierForDeserialization(int typeId);

        /// <summary>
        /// Sets the type identifier associated with the specified interface identifier.
        /// </summary>
        /// <param name="interfaceId">The interface identifier.</param>
        /// <param name="typeId">The type identifier.</param>
        void SetInterfaceIdentifierForDeserialization(Guid interfaceId, int typeId);

        /// <summary>
        /// Converts an exception into a fault description to send back.
        /// </summary>
        IFaultDescription GetFaultDescription(Exception exception);
    }
}
