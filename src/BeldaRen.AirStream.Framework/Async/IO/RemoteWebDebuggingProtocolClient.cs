using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldaRen.AirStream.Framework.Async.IO
{
    /// <summary>
    /// The answer to a debugging protocol command.
    /// </summary>
    public class ChromeDebuggingProtocolMessage
    {
        public JToken Error { get; set; }

        public JToken ExceptionDetails { get; set; }

        public JToken Result { get; set; }
    }

    /// <summary>
    /// Sends commands of the remote web debugging protocol ({"id", "method", "params"}) to a browser's page and matches
    /// each answer ({"id", "result" or "error"}) to its command; messages without an id are events, and are skipped.
    /// </summary>
    public abstract class RemoteWebDebuggingProtocolClient : IDisposable
    {
        /// <summary>
        /// Commands awaiting answers, keyed by id. An entry is removed by whichever comes first:
        /// its answer, the end of the connection, or the command's own finally.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        /// <summary>
        /// Interlocked.Increment gives each command a distinct id, starting at 1.
        /// </summary>
        private int _nextId;
        /// <summary>
        /// Volatile, so a Command on another thread sees the end once ReceiveAnswers has set it.
        /// </summary>
        private volatile Exception _end;

        protected abstract Task SendAsync(string message, CancellationToken cancel);

        protected abstract Task<string> ReceiveAsync(CancellationToken cancel);

        public abstract void Dispose();

        /// <summary>
        /// Reads the answers until the connection ends, then fails the commands still waiting.
        /// </summary>
        protected async Task ReceiveAnswers()
        {
            // Used when ReceiveAsync returns null, which is an orderly close.
            Exception end = new IOException("The debugging connection was closed.");

            try
            {
                string message;
                TaskCompletionSource<JObject> completion;

                // CancellationToken.None: the loop ends only with the connection, never on a
                // caller's cancellation.
                while ((message = await this.ReceiveAsync(CancellationToken.None).ConfigureAwait(false)) != null)
                {
                    // A message that is not JSON throws here, ends the loop and fails every
                    // pending command.
                    var answer = JObject.Parse(message);

                    // An answer whose command was already removed, for example after cancellation,
                    // is dropped.
                    if (answer["id"] != null && _pending.TryRemove((int)answer["id"], out completion))
                    {
                        completion.TrySetResult(answer);
                    }
                }
            }
            catch (Exception ex)
            {
                end = ex;
            }

            // _end is set before the drain, so a command registering meanwhile either sees _end or
            // is drained below.
            _end = end;

            // A ConcurrentDictionary can be enumerated while other threads change it.
            foreach (var id in _pending.Keys)
            {
                TaskCompletionSource<JObject> completion;

                if (_pending.TryRemove(id, out completion))
                {
                    completion.TrySetException(end);
                }
            }
        }

        public async Task<JObject> Command(string method, JObject parameters, CancellationToken cancel)
        {
            var id = Interlocked.Increment(ref _nextId);
            // Continuations run asynchronously, so completing from the receive loop never runs a
            // caller's code on it and stalls further reading.
            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<JObject> removed;
            // The entry is registered before sending, so an answer that arrives at once still
            // finds it.
            _pending[id] = completion;

            // A command issued after the answers ended fails as the commands that were waiting then did.
            if (_end != null && _pending.TryRemove(id, out removed))
            {
                removed.TrySetException(_end);
            }

            // Cancellation completes the task as cancelled; an answer that arrives later is
            // dropped.
            using (cancel.Register(() => completion.TrySetCanceled()))
            {
                try
                {
                    await this.SendAsync(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() }.ToString(Formatting.None), cancel).ConfigureAwait(false);
                    // The whole answer is returned, and a protocol error in it is not thrown, so
                    // callers check answer["error"].
                    return await completion.Task.ConfigureAwait(false);
                }
                finally
                {
                    // The entry is removed in finally, so a failed or cancelled send leaves
                    // nothing behind.
                    _pending.TryRemove(id, out removed);
                }
            }
        }

        /// <summary>
        /// Navigates the page and waits for the new document to load (the old one is marked, so that it is not taken
        /// for the new one); a navigation that fails answers with its error text as the error.
        /// </summary>
        public async Task<ChromeDebuggingProtocolMessage> PageNavigate(string url, CancellationToken cancel)
        {
            // The mark lives only on the old document, so polling cannot mistake the old page's
            // readyState for the new one's.
            await this.RuntimeEvaluate("window.__navigating = true", cancel).ConfigureAwait(false);
            var answer = await this.Command("Page.navigate", new JObject { ["url"] = url }, cancel).ConfigureAwait(false);
            // A failure can come as a protocol error or as result.errorText.
            var message = new ChromeDebuggingProtocolMessage { Error = answer["error"] ?? answer["result"]?["errorText"], Result = answer["result"] };

            // Polls every 100 ms until the new document is complete, with no limit but the
            // cancellation token. A failed evaluation gives no value and keeps the loop polling.
            while (message.Error == null &&
                (string)(await this.RuntimeEvaluate("window.__navigating ? 'old' : document.readyState", cancel).ConfigureAwait(false)).Result?["value"] != "complete")
            {
                await Task.Delay(100, cancel).ConfigureAwait(false);
            }

            return message;
        }

        /// <summary>
        /// Evaluates the script in the page; the result holds its value.
        /// </summary>
        public async Task<ChromeDebuggingProtocolMessage> RuntimeEvaluate(string script, CancellationToken cancel)
        {
            // returnByValue makes the result a JSON value rather than a remote object reference.
            var answer = await this.Command("Runtime.evaluate", new JObject { ["expression"] = script, ["returnByValue"] = true }, cancel).ConfigureAwait(false);
            return new ChromeDebuggingProtocolMessage { Error = answer["error"], ExceptionDetails = answer["result"]?["exceptionDetails"], Result = answer["result"]?["result"] };
        }

        /// <summary>
        /// Gets the document of the page; the result holds its HTML as its value.
        /// </summary>
        public async Task<ChromeDebuggingProtocolMessage> DOMGetDocument(CancellationToken cancel)
        {
            var document = await this.Command("DOM.getDocument", new JObject(), cancel).ConfigureAwait(false);

            if (document["error"] != null)
            {
                return new ChromeDebuggingProtocolMessage { Error = document["error"] };
            }

            // Two commands: the first finds the root node's id, the second fetches that node's
            // outer HTML.
            var html = await this.Command("DOM.getOuterHTML", new JObject { ["nodeId"] = document["result"]["root"]["nodeId"] }, cancel).ConfigureAwait(false);
            return new ChromeDebuggingProtocolMessage { Error = html["error"], Result = new JObject { ["value"] = html["result"]?["outerHTML"] } };
        }
    }

    /// <summary>
    /// The Chrome DevTools protocol over the WebSocket of a page.
    /// </summary>
    public class ChromeDebuggingProtocolClient : RemoteWebDebuggingProtocolClient
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent commands are serialised
        /// here.
        /// </summary>
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);

        public async Task Connect(string webSocketUrl, CancellationToken cancel)
        {
            await _socket.ConnectAsync(new Uri(webSocketUrl), cancel).ConfigureAwait(false);
            // The receive loop is not awaited. When it ends, it fails any pending commands.
            this.ReceiveAnswers().Forget();
        }

        protected override async Task SendAsync(string message, CancellationToken cancel)
        {
            await _sending.WaitAsync(cancel).ConfigureAwait(false);

            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, cancel).ConfigureAwait(false);
            }
            finally
            {
                _sending.Release();
            }
        }

        protected override async Task<string> ReceiveAsync(CancellationToken cancel)
        {
            // A message longer than the buffer arrives in several parts, which are joined until
            // EndOfMessage.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).ConfigureAwait(false);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame returns null, which ends ReceiveAnswers.
                    return null;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            return Encoding.UTF8.GetString(message.ToArray());
        }

        public override void Dispose()
        {
            _socket.Dispose();
        }
    }

    public enum IOSWebViewKind
    {
        WKWebViewNative
    }

    /// <summary>
    /// Names a web view of an iOS device: the process that shows it, its kind and its page.
    /// </summary>
    public class IOSWebViewDebugProcessId
    {
        /// <summary>
        /// ToString gives, for example, "12.WKWebViewNative.3".
        /// </summary>
        public IOSWebViewDebugProcessId(int processId, IOSWebViewKind kind, int pageId)
        {
            this.ProcessId = processId;
            this.Kind = kind;
            this.PageId = pageId;
        }

        public int ProcessId { get; private set; }

        public IOSWebViewKind Kind { get; private set; }

        public int PageId { get; private set; }

        public override string ToString()
        {
            return $"{this.ProcessId}.{this.Kind}.{this.PageId}";
        }
    }

    /// <summary>
    /// The web inspector of an iOS web view over a TCP stream: each message is a 32-bit big-endian length, then the
    /// message as UTF-8 JSON. The stream reaches the web view that the connection was opened for.
    /// </summary>
    public class IOSWebDebuggingProtocolClient : RemoteWebDebuggingProtocolClient
    {
        private readonly TcpClient _client = new TcpClient { NoDelay = true };
        /// <summary>
        /// Serialises writes so that frames from concurrent commands never interleave on the
        /// stream.
        /// </summary>
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);

        public IOSWebDebuggingProtocolClient(IOSWebViewDebugProcessId webView)
        {
            this.WebView = webView;
        }

        public IOSWebViewDebugProcessId WebView { get; private set; }

        public async Task Connect(string host, int port, CancellationToken cancel)
        {
            // This ConnectAsync takes no token. Closing the client on cancellation aborts the
            // attempt, which then throws.
            using (cancel.Register(() => _client.Close()))
            {
                await _client.ConnectAsync(host, port).ConfigureAwait(false);
            }

            this.ReceiveAnswers().Forget();
        }

        public static async Task WriteMessage(Stream stream, string message, CancellationToken cancel)
        {
            var body = Encoding.UTF8.GetBytes(message);
            // A 300-byte body gives the header bytes 00 00 01 2C, followed by the body.
            var frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            body.CopyTo(frame, 4);
            await stream.WriteAsync(frame, 0, frame.Length, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a message, or null at the end of the stream.
        /// </summary>
        public static async Task<string> ReadMessage(Stream stream, CancellationToken cancel)
        {
            var header = await ReadExactly(stream, 4, cancel).ConfigureAwait(false);

            // Returns null when the stream ends before a full header or a full body.
            if (header == null)
            {
                return null;
            }

            var body = await ReadExactly(stream, (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3], cancel).ConfigureAwait(false);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int length, CancellationToken cancel)
        {
            var buffer = new byte[length];

            // ReadAsync may return fewer bytes than asked, so reading repeats until the buffer is
            // full. A length of 0 returns an empty array.
            for (var offset = 0; offset < length;)
            {
                var read = await stream.ReadAsync(buffer, offset, length - offset, cancel).ConfigureAwait(false);

                if (read == 0)
                {
                    return null;
                }

                offset += read;
            }

            return buffer;
        }

        protected override async Task SendAsync(string message, CancellationToken cancel)
        {
            await _sending.WaitAsync(cancel).ConfigureAwait(false);

            try
            {
                await WriteMessage(_client.GetStream(), message, cancel).ConfigureAwait(false);
            }
            finally
            {
                _sending.Release();
            }
        }

        protected override Task<string> ReceiveAsync(CancellationToken cancel)
        {
            return ReadMessage(_client.GetStream(), cancel);
        }

        public override void Dispose()
        {
            _client.Close();
        }
    }
}
