/*
 * Pairs an Appium session id with a separate SessionId; AppiumGetSessionId returns it for a
 * device.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("196AA73E-D78C-4520-933E-282D4FF8DE16")]
    public interface IAppiumSessionInfo
    {
        [Slot(0)]
        string AppiumSessionId { get; set; }

        [Slot(1)]
        string SessionId { get; set; }
    }
}
