/*
 * Fault record holding a message, the original exception type name, a stack trace, name/value
 * properties and a nested inner fault; the Guid fixes the interface identifier.
 */
#pragma warning disable 108, 114

using System;
using System.Runtime.InteropServices;

namespace BeldaRen.AirStream.Protocol
{
    [Guid ("6096FF56-ABE7-4E25-BD9C-021F53B0B920")]
    public interface IFaultDescription
    {
        [Slot(0)]
        string Message { get; set; }

        [Slot(1)]
        string OriginalExceptionType { get; set; }

        [Slot(2)]
        string StackTrace { get; set; }

        [Slot(3)]
        IFaultDescriptionProperty[] Properties { get; set; }

        [Slot(4)]
        IFaultDescription InnerFault { get; set; }
    }
}
