/*
 * Asynchronous service lookup by name, optionally with a version number.
 */
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Protocol
{
    public interface IAirStreamPeer
    {
        Task<T> GetService<T>(string serviceName);

        Task<T> GetService<T>(string serviceName, int version);
    }
}
