/*
 * Empty interface with a fixed Guid, used as the value type of answers that carry no value.
 */
#pragma warning disable 108, 114

using System;
using System.Runtime.InteropServices;

namespace BeldaRen.AirStream.Protocol
{
    [Guid ("0D2B0E4B-7C52-4F83-9C1B-5A3A3F0C9E11")]
    [ClientDependency(ClientDependency.Required)]
    public interface INull
    {
    }
}
