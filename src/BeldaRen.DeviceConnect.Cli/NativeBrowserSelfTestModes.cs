/*
 * Defines the option sets for the native-browser self-test's error handling and log capture
 * timing.
 */
using NLog;

namespace BeldaRen.DeviceConnect.Cli
{
    public enum NativeBrowserSelfTestErrorMode
    {
        Continue,
        StopDevice,
        StopAll,
        StopOnMessage
    }

    public enum NativeBrowserSelfTestLogCaptureMode
    {
        BeforeAndAfter,
        After,
        Never
    }
}
