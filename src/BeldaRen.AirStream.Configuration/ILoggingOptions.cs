/*
 * Settings read when logging is configured: trace, UDP listener, log paths.
 */
namespace BeldaRen.AirStream.Configuration
{
    public interface ILoggingOptions
    {
        bool IsTraceEnabled { get; }

        bool IsUdpTraceListenerEnabled { get; }

        string GetLogFileBasePath(string name);
    }
}
