/*
 * Lists the states the activity monitor can be set to through SetActivityMonitor.
 */
namespace BeldaRen.AirStream.Gateway.Protocol
{
    public enum ActivityMonitorStatus
    {
        Unknown,
        Off,
        Passive,
        Active,
    }
}
