/*
 * Builds one XPath that matches Appium elements whose label equals the text, whose value contains
 * it, or whose text attribute equals it ignoring case, and hands it to the client's single or
 * multi-element query.
 */
using BeldaRen.AirStream.Framework.Async;
using BeldaRen.AirStream.Framework.Async.IO;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace BeldaRen.DeviceConnect.Cli
{
    static class AppiumClientEx
    {
        public static Task<AppiumElement> QueryByText(this AppiumClient driver, string text, System.Threading.CancellationToken cancel)
        {
            return driver.Query("xpath", GetTextQueryXPath(text), cancel);
        }

        public static Task<AppiumElement[]> QueryAllByText(this AppiumClient driver, string text, System.Threading.CancellationToken cancel)
        {
            return driver.QueryAll("xpath", GetTextQueryXPath(text), cancel);
        }

        static string GetTextQueryXPath(string text)
        {
            // Text containing a single quote would close the quoted XPath literals early, so it is
            // rejected here instead of being escaped.
            if (text.Contains('\''))
            {
                throw new ArgumentOutOfRangeException(nameof(text), text, "Input does not support ' character.");
            }

            // Only ASCII capitals in @text are folded by translate, and the input is lowered with
            // ToLower, so "OK" is compared as 'ok'.
            return string.Format("//*[@label='{0}' or contains(@value, '{1}') or translate(@text, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='{2}']", text, text, text.ToLower());
        }
    }
}
