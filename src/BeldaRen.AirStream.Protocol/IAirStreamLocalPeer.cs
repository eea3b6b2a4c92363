/*
 * Local peer that connects out to a host and port, listens on an endpoint, and registers named
 * service implementations.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Protocol
{
    public interface IAirStreamLocalPeer : IAirStreamPeer, IDisposable
    {
        Task<IAirStreamRemotePeer> Connect(string hostName, int port);

        void Listen(IPEndPoint endPoint);

        void AddService<TInterface, TImplementation>(string serviceName);
    }
}
