/*
 * Holds two string constants naming application launch options.
 */
namespace BeldaRen.AirStream.Gateway.Protocol
{
    public static class ApplicationLaunchOptions
    {
        public const string StartProcessOnly = "StartProcessOnly";
        public const string NativeAutomation = "native-automation";
    }
}
