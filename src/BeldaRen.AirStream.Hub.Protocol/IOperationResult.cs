/*
 * Reports the outcome of a Hub operation: whether it succeeded, a message, and whether a failure
 * is recoverable; IOperationResult<T> adds data.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("EBA4B319-92A6-41FF-8496-79186EE9C65B")]
    [ClientDependency(ClientDependency.Required)]
    public interface IOperationResult
    {
        [Slot(0)]
        bool IsSuccess { get; set; }

        [Slot(1)]
        string Message { get; set; }

        [Slot(2)]
        bool Recoverable { get; set; }
    }
}
