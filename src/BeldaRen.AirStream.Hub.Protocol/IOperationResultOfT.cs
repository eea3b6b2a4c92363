using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    /// <summary>
    /// Adds a typed Data value at slot 3, after the base interface's slots 0 to 2.
    /// </summary>
    [Guid("1EA919C4-E510-4247-AD5A-49C2AE0EB03E")]
    [ClientDependency(ClientDependency.Required)]
    public interface IOperationResult<T> : IOperationResult
    {
        [Slot(3)]
        T Data { get; set; }
    }
}
