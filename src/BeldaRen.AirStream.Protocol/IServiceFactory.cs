/*
 * Creates an object instance for a given service type.
 */
using System;

namespace BeldaRen.AirStream.Protocol
{
    public interface IServiceFactory
    {
        object CreateInstance(System.Type serviceType);
    }
}
