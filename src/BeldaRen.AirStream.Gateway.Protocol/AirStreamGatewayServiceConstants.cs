/*
 * Holds the gateway service's fixed name string and its version number.
 */
namespace BeldaRen.AirStream.Gateway.Protocol
{
    public static class AirStreamGatewayServiceConstants
    {
        public const string ServiceName = "com.lanvinor.airstream.gateway";
        public const int ServiceVersion = 1;
    }
}
