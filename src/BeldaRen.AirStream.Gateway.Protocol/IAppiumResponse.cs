/*
 * Describes the result of a proxied Appium request as a status code, headers as property values
 * and raw content bytes. AppiumProxyServiceHttpAdapter returns only Content.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("8B6613C1-D977-4FFE-909C-67C2EA068B23")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAppiumResponse
    {
        [Slot(0)]
        int Status { get; set; }

        [Slot(1)]
        IPropertyValue[] Headers { get; set; }

        [Slot(2)]
        byte[] Content { get; set; }
    }
}
