/*
 * One name/value string pair in a fault description's Properties array.
 */
#pragma warning disable 108, 114

using System;
using System.Runtime.InteropServices;

namespace BeldaRen.AirStream.Protocol
{
    [Guid ("3B531C53-D862-4A25-A2C7-ACA6F824672D")]
    public interface IFaultDescriptionProperty
    {
        [Slot(0)]
        string Name { get; set; }

        [Slot(1)]
        string Value { get; set; }
    }
}
