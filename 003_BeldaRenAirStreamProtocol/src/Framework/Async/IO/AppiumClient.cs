using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async;

namespace BeldaRen.AirStream.Framework.Async.IO
{
    public enum AndroidKeyCode
    {
        Back = 4
    }

    public class AppiumClient : IDisposable
    {
        public static bool Trace { get; set; }
        public AppiumClient(string host, string path, Dictionary<string, object> capabilities, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task Initialized { get; }
        public Task SetImplicitTimeout(TimeSpan timeout, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task Close(CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task<byte[]> Screenshot(CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task<T> ExecuteScript<T>(string script, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task Navigate(string url, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task<AppiumElement> Query(string by, string selector, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task<AppiumElement[]> QueryAll(string by, string selector, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task PressKeyCode(AndroidKeyCode code, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public void Dispose() { }
    }
}
