using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRen.AirStream.Framework.Async
{
    public class AppiumElement
    {
        public Task Click(CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task AssertText(string text, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
        public Task AssertIsEnabled(bool enabled, CancellationToken cancel) { throw new NotSupportedException("[appium]"); }
    }
}
