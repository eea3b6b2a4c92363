/*
 * Lists the outcome values returned by IAppiumProxyService.AppiumStartService.
 */
namespace BeldaRen.AirStream.Gateway.Protocol
{
    public enum AppiumStartServiceResult
    {
        Normal,
        UnstoppableChrome,
    }
}
