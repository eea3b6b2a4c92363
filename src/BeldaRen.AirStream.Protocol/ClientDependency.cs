/*
 * Declares three dependency levels and an attribute that marks an interface, class or enum with
 * one of them; types derived from a marked type do not inherit the mark.
 */
using System;

namespace BeldaRen.AirStream.Protocol
{
    public enum ClientDependency
    {
        Optional,
        Required,
        Mobile
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Enum, Inherited = false)]
    public class ClientDependencyAttribute : Attribute
    {
        public ClientDependency Dependency { get; private set; }

        public ClientDependencyAttribute(ClientDependency dependency)
        {
            this.Dependency = dependency;
        }
    }
}
