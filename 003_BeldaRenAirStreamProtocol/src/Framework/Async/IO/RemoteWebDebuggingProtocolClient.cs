using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BeldaRen.AirStream.Framework.Async.IO
{
    public class ChromeDebuggingProtocolMessage
    {
        public JToken Error { get; set; }
        public JToken ExceptionDetails { get; set; }
        public JToken Result { get; set; }
    }

    public abstract class RemoteWebDebuggingProtocolClient : IDisposable
    {
        public Task<ChromeDebuggingProtocolMessage> PageNavigate(string url, CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
        public Task<ChromeDebuggingProtocolMessage> RuntimeEvaluate(string script, CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
        public Task<ChromeDebuggingProtocolMessage> DOMGetDocument(CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
        public void Dispose() { }
    }

    public class ChromeDebuggingProtocolClient : RemoteWebDebuggingProtocolClient
    {
        public Task Connect(string webSocketUrl, CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
    }

    public enum IOSWebViewKind
    {
        WKWebViewNative
    }

    public class IOSWebViewDebugProcessId
    {
        public IOSWebViewDebugProcessId(int processId, IOSWebViewKind kind, int pageId) { }
    }

    public class IOSWebDebuggingProtocolClient : RemoteWebDebuggingProtocolClient
    {
        public IOSWebDebuggingProtocolClient(IOSWebViewDebugProcessId id) { }
        public Task Connect(string host, int port, CancellationToken cancel) { throw new NotSupportedException("[browser]"); }
    }
}
