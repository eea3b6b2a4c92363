/*
 * Wraps one element reference of a WebDriver session and sends each action as a command under
 * element/{id} through the owning client's Send, so that client's session must already be open.
 * The assertions read the element's state and raise a plain Exception when it differs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.IO;
using Newtonsoft.Json.Linq;

namespace BeldaRen.AirStream.Framework.Async
{
    /// <summary>
    /// An element that a WebDriver session found.
    /// </summary>
    public class AppiumElement
    {
        private readonly AppiumClient _client;
        private readonly string _id;

        public AppiumElement(AppiumClient client, string id)
        {
            _client = client;
            _id = id;
        }

        public Task Click(CancellationToken cancel)
        {
            return _client.Send("POST", $"element/{_id}/click", new JObject(), cancel);
        }

        public async Task AssertText(string text, CancellationToken cancel)
        {
            // The comparison below is exact and case-sensitive, and a JSON null becomes a null
            // string, which fails any non-null expectation.
            var actual = (string)await _client.Send("GET", $"element/{_id}/text", null, cancel);

            if (actual != text)
            {
                throw new Exception($"Expected the text '{text}' but the element shows '{actual}'.");
            }
        }

        public async Task AssertIsEnabled(bool enabled, CancellationToken cancel)
        {
            var actual = (bool)await _client.Send("GET", $"element/{_id}/enabled", null, cancel);

            if (actual != enabled)
            {
                throw new Exception($"Expected the element to be {(enabled ? "enabled" : "disabled")}.");
            }
        }
    }
}
