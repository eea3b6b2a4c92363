using System;
using System.IO;

namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// Local instances and remote proxies share one interface, so callers need not know which they
    /// hold.
    /// </summary>
    public interface IServiceObjectFactory
    {
        /// <summary>
        /// Creates a local object instance that supports the specified interface.
        /// </summary>
        /// <typeparam name="T">The interface type.</typeparam>
        T Create<T>();

        /// <summary>
        /// Non-generic form of Create&lt;T&gt;() for types known only at run time.
        /// </summary>
        object Create(Type type);

        /// <summary>
        /// Creates a proxy object instance that supports the specified interface and
        /// forwards all calls to the associated remote channel.
        /// </summary>
        /// <typeparam name="T">The interface type.</typeparam>
        T Create<T>(IMessagePort sendPort, IServiceObjectContext context);

        /// <summary>
        /// Creates a proxy object instance for the specified type and
        /// forwards all calls to the associated remote channel.
        /// </summary>
        object Create(Type type, IMessagePort sendPort, IServiceObjectContext context);

        /// <summary>
        /// Matches BindObject's messageHandler signature, so the result can be passed straight
        /// there.
        /// </summary>
        Action<Stream, object, IServiceObjectContext, int> GetMessageDispatcher(Type type);

    }
}
