// Stand-in for the web browser of a device: this machine's headless Chromium plays it.
using System;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;

namespace DeviceConnectServer
{
    public partial class GatewayService
    {
        private int DevicePort(DeviceRecord device, int port) => port;

        public Task<ILaunchResult> LaunchWebBrowser(string vendorUniqueId, IPropertyValue[] options = null) => throw new NotSupportedException();
    }
}
