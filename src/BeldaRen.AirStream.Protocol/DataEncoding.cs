/*
 * Two named ways to encode data: Default and ZigZag.
 */
namespace BeldaRen.AirStream.Protocol
{
    public enum DataEncoding
    {
        Default,
        ZigZag
    }
}
