/*
 * Holds the settings a peer is built from: connection limit, network buffer sizes and the two
 * factories for services and service objects. The constructor fills in defaults, and any of them
 * can be replaced through the setters before use.
 */
namespace BeldaRen.AirStream.Protocol
{
    public class AirStreamPeerConfiguration
    {
        public int MaximumConnectionCount { get; set; }
        public int TotalNetworkBufferSize { get; set; }
        public int BufferSize { get; set; }

        public IServiceFactory ServiceFactory { get; set; }
        public IServiceObjectFactory ServiceObjectFactory { get; set; }

        public AirStreamPeerConfiguration()
        {
            // 32 * 1024 * 1024 bytes is 32 MiB in total, while BufferSize is the size of each
            // single buffer.
            this.TotalNetworkBufferSize = 32 * 1024 * 1024;
            this.BufferSize = 1260;

            this.MaximumConnectionCount = 8192;
            this.ServiceFactory = new DefaultServiceFactory();
            this.ServiceObjectFactory = BeldaRen.AirStream.Protocol.ServiceObjectFactory.Default;
        }
    }

}
