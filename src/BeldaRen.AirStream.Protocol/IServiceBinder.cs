/*
 * Binds a service by name and asynchronously returns an integer; its single member occupies Slot
 * 0.
 */
#pragma warning disable 108, 114

using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;



namespace BeldaRen.AirStream.Protocol
{
    [Guid ("3F483FCF-A53E-42FA-8F77-88ED3A642023")]
    public interface IServiceBinder
    {
        [Slot(0)]
        Task<int> BindService(string serviceName);
    }
}
