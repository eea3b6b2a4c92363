/*
 * Per-thread remote peer slot: ThreadStatic gives each thread its own separate copy of this field.
 */
using BeldaRen.AirStream.Framework.Threading;
using System;
namespace BeldaRen.AirStream.Protocol
{
    public static class ServiceOperationContext
    {
        [ThreadStatic]
        public static ScopedVariable<IAirStreamRemotePeer> RemotePeer;
    }
}
