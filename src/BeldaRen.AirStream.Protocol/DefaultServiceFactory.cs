/*
 * Creates service instances by reflection, with no caching or configuration.
 */
using System;

namespace BeldaRen.AirStream.Protocol
{
    public class DefaultServiceFactory : IServiceFactory
    {
        #region IServiceFactory Members

        public object CreateInstance(Type serviceType)
        {
            // Throws when serviceType is null or, for a class, has no public parameterless
            // constructor.
            return Activator.CreateInstance(serviceType);
        }

        #endregion
    }
}
