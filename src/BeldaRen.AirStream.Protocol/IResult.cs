/*
 * Generic result envelope that holds a value of type T and a fault description in Slots 0 and 1.
 */
#pragma warning disable 108, 114

using System;
using System.Runtime.InteropServices;

namespace BeldaRen.AirStream.Protocol
{
    [Guid ("EA2AF6D5-DF68-4E67-A714-1587E45AF510")]
    public interface IResult<T>
    {
        [Slot(0)]
        T Value { get; set; }

        [Slot(1)]
        IFaultDescription Fault { get; set; }
    }
}
