/*
 * Defines the option sets for the Appium self-test's error handling and its log capture timing.
 */
using System.Security.Cryptography;

using NLog;

namespace BeldaRen.DeviceConnect.Cli
{
    public enum AppiumSelfTestErrorMode
    {
        Continue,
        StopDevice,
        StopAll,
        StopOnMessage
    }

    public enum AppiumSelfTestLogCaptureMode
    {
        BeforeAndAfter,
        After,
        Never
    }
}
