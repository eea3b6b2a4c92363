using System;
using System.Reflection;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Framework.Protocol.Cpp
{
    public class MetaModule
    {
        public MetaModule(Assembly[] assemblies, ClientDependency dependency) { throw new NotSupportedException("[asidl]"); }
    }
}
