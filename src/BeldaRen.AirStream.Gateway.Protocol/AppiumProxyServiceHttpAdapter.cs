/*
 * Adapts an Appium proxy service to the IHttpRequest shape for one device. Each Request forwards
 * method, path, headers and body to AppiumPerformRequest together with the stored vendor id. It
 * returns only the response content, dropping the status and headers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Diagnostics;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Hub.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    public struct AppiumProxyServiceHttpAdapter : IHttpRequest
    {
        private readonly string _vendorUniqueId;
        private readonly IAppiumProxyService _service;

        public AppiumProxyServiceHttpAdapter(string vendorUniqueId, IAppiumProxyService service)
        {
            EnsureArg.HasValue(nameof(vendorUniqueId), vendorUniqueId);
            EnsureArg.HasValue(nameof(service), service);

            _vendorUniqueId = vendorUniqueId;
            _service = service;
        }

        public async Task<byte[]> Request(string path, string method, byte[] body, int bodyLength, Dictionary<string, string> headers, CancellationToken cancel)
        {
            // A null body skips this check. Otherwise bodyLength must equal the array length, so a
            // 10-byte body with bodyLength 8 throws before any call is made.
            if (body != null && body.Length != bodyLength)
            {
                throw new ArgumentOutOfRangeException(nameof(bodyLength), bodyLength, $"Request body and {nameof(bodyLength)} must be identical. {body.Length} != {bodyLength}");
            }

            var response = await _service.AppiumPerformRequest(_vendorUniqueId, method, path, PropertyValue.Create(headers), body);
            return response.Content;
        }
    }
}
