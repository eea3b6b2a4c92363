/*
 * Connected remote peer that can be disconnected, checked, and watched for disconnection.
 */
using System;

namespace BeldaRen.AirStream.Protocol
{
    public interface IAirStreamRemotePeer : IAirStreamPeer
    {
        void Disconnect();

        event EventHandler Disconnected;

        bool IsConnected { get; }
    }
}
