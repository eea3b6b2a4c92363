using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Framework.IO
{
    /// <summary>
    /// Sends an HTTP request and answers with the body of the response.
    /// </summary>
    public interface IHttpRequest
    {
        Task<byte[]> Request(string path, string method, byte[] body, int bodyLength, Dictionary<string, string> headers, CancellationToken cancel);
    }
}
