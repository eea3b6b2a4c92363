// Stand-in for the Appium server of a device.
using System;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;

namespace DeviceConnectServer
{
    public partial class GatewayService
    {
        public Task<IAppiumResponse> AppiumPerformRequest(string vendorUniqueId, string method, string uri, IPropertyValue[] headers, byte[] body) => throw new NotSupportedException();

        public Task<string> AppiumGetLogBuffer(string vendorUniqueId) => throw new NotSupportedException();
    }
}
