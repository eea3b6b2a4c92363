/*
 * Keeps a single connection to one host and port and the service bound by name on it. GetService
 * hands back the cached service while the peer stays connected, and otherwise connects and binds
 * again. The lock makes concurrent callers wait, so that only one of them reconnects.
 */
namespace BeldaRen.AirStream.Protocol
{
    public class AutoConnectService<T> where T : class
    {
        private readonly IAirStreamLocalPeer _localPeer;
        private readonly string _host;
        private readonly int _port;
        private readonly string _serviceName;
        private IAirStreamRemotePeer _remotePeer;
        private T _boundService;

        public AutoConnectService(IAirStreamLocalPeer localPeer, string host, int port, string serviceName)
        {
            _localPeer = localPeer;
            _host = host;
            _port = port;
            _serviceName = serviceName;
        }

        /// <summary>
        /// Blocks on the Connect and GetService tasks through Result. If Connect throws, both
        /// fields stay null and the next call tries again. If binding fails, the peer is kept but
        /// the service stays null, so the next call disconnects and starts over.
        /// </summary>
        public T GetService()
        {
            lock (this)
            {
                if (_remotePeer != null && _remotePeer.IsConnected && _boundService != null)
                {
                    return _boundService;
                }

                // A peer that has dropped, or a service that failed to bind, is torn down before a
                // fresh connection is made.
                if (_remotePeer != null)
                {
                    _remotePeer.Disconnect();
                    _remotePeer = null;
                }

                _boundService = null;

                _remotePeer = _localPeer.Connect(_host, _port).Result;

                _boundService = _remotePeer.GetService<T>(_serviceName).Result;
            }

            return _boundService;
        }
    }
}
