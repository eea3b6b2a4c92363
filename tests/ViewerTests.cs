/*
 * Checks that connecting to a device launches the web viewer URL the farm returns, and that
 * connects which should fail are refused. Each test uploads a tiny app whose package name contains
 * the instance's random _id, then runs -connect or -run with -debug, which makes the output
 * include the Launching URL. Get fetches a URL and returns its status with the body; HTTP error
 * responses become their status code and an empty body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace DeviceConnect.Tests
{
    [Collection("farm")]
    public class ViewerTests
    {
        private readonly string _id = "v" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static (HttpStatusCode, string) Get(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return (HttpStatusCode.OK, client.DownloadString(url));
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return (response.StatusCode, "");
            }
        }

        [Fact]
        public void TheWebViewerIsLaunchedWithAnAccessTokenOfTheSession()
        {
            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.view-1.0.apk"), new byte[] { 6 });
            StandInFarm.Run($"-upload com.{_id}.view-1.0.apk");

            // The exit code is not checked; only the printed launch line matters here.
            var output = StandInFarm.Run($"-d Pixel -debug -client https -nativeautomation -connect com.{_id}.view", null);
            Assert.Contains($"Running com.{_id}.view on Google Pixel 4\nLaunching https://127.0.0.1/Device/LaunchViewer?deviceId=2f0910e5-a8b1-4728-8006-32fe7bfcf239&applicationId=", output);
            var url = new Uri(Regex.Match(output, "Launching (\\S+)").Groups[1].Value);
            var query = HttpUtility.ParseQueryString(url.Query);
            Assert.Equal("true", query["useNativeAutomation"]);

            var viewer = "http://127.0.0.1/Device/LaunchViewer" + url.Query;
            var (status, page) = Get(viewer);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.StartsWith($"Viewing com.{_id}.view on Pixel 4 for admin, session ", page);
            // Changing the access token is refused with 403, which shows that the token gates the
            // page.
            Assert.Equal(HttpStatusCode.Forbidden, Get(viewer.Replace("accessToken=", "accessToken=x")).Item1);

            // A second connect must yield a new token and a different page, so each session gets
            // its own token.
            var again = Regex.Match(StandInFarm.Run($"-d Pixel -debug -connect com.{_id}.view", null), "Launching (http://\\S+)").Groups[1].Value;
            Assert.NotEqual(query["accessToken"], HttpUtility.ParseQueryString(new Uri(again).Query)["accessToken"]);
            Assert.NotEqual(page, Get(again).Item2);
        }

        [Fact]
        public void RunInstallsTheAppAndConnects()
        {
            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.run-1.0.apk"), new byte[] { 7 });
            StandInFarm.Run($"-upload com.{_id}.run-1.0.apk");

            // -run must install the app on the tablet and then launch its viewer; the detail
            // listing confirms the install.
            var output = StandInFarm.Run($"-d 'Android Tablet' -debug -run com.{_id}.run", null);
            Assert.Contains("Launching http://127.0.0.1/Device/LaunchViewer?deviceId=5f8da9f9-049e-4dc4-a643-74b3b600769c", output);
            Assert.Contains($"Applications installed:\ncom.{_id}.run", StandInFarm.Run("-d 'Android Tablet' -detail"));
        }

        [Fact]
        public void TheViewerIsRefusedForAnotherUsersDeviceAnUnknownClientAndAMissingDesktopViewer()
        {
            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.x-1.0.apk"), new byte[] { 8 });
            StandInFarm.Run($"-upload com.{_id}.x-1.0.apk");

            // Galaxy is held by another user, the desktop client is refused with the message
            // below, and an unknown client name is rejected. Only the last run's exit code is left
            // unchecked.
            Assert.Equal("The device has been retained by another user.", StandInFarm.Run($"-d Galaxy -connect com.{_id}.x").Trim());
            Assert.Equal("Trust must be installed to view devices.", StandInFarm.Run($"-d Pixel -client desktop -connect com.{_id}.x").Trim());
            Assert.Equal("\"bogus\" is not a valid value for the -client parameter", StandInFarm.Run($"-d Pixel -client bogus -connect com.{_id}.x", null).Trim());
        }
    }
}
