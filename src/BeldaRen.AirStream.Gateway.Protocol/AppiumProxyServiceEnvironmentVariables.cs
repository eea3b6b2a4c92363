/*
 * Names the two environment variables the Appium proxy accepts and checks a given name against
 * them. IsValid matches exactly and case-sensitively, since the HashSet uses the default string
 * comparer.
 */
using System.Collections.Generic;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    public static class AppiumProxyServiceEnvironmentVariables
    {
        public const string SafariLauncherBundleId = "safarilauncherbundle";
        public const string ChromeDriverVerbose = "chromedriververbose";

        public static bool IsValid(string environmentVariableName) =>
            _valid.Contains(environmentVariableName);

        private static readonly HashSet<string> _valid = new HashSet<string>() {
            SafariLauncherBundleId,
            ChromeDriverVerbose
        };
    }
}
