/*
 * Exercises the CLI's reporting and admin commands against the farm fixture: user details,
 * password changes, user export and import, history and usage reports, device list exports and USB
 * hub gateways. Each test instance gets a short random _id that is used in file names, app names,
 * passwords and user names, so repeated runs against the same farm do not collide. Output is
 * checked as plain text, as CSV lines, or as JSON parsed with JArray. Tests that change a password
 * or a port mode set it back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceConnect.Tests
{
    [Collection("farm")]
    public class ReportTests
    {
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own id: 'r' followed
        /// by the first 8 hex digits of a Guid.
        /// </summary>
        private readonly string _id = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void UsersAreShownReportedAndGivenANewPassword()
        {
            Assert.Contains("\tUserName:\tadmin\n\tDisplayName:\tAdministrator", StandInFarm.Run("-user admin -details"));
            var json = JArray.Parse(StandInFarm.Run("-user 2e9e429f-06f9-4991-9e87-86efcfa4c814 -details -format json"));
            Assert.Equal("user1@mail.example", (string)json[0]["UserName"]);
            // Passing null skips the exit-code check for a lookup that fails.
            Assert.Contains("Unable to locate user with Email of 'nobody@mail.example'", StandInFarm.Run("-user nobody@mail.example -details", null));

            // The password is set to the test's id and a login with it is checked. It is then set
            // back so that other tests can still log in as this user.
            Assert.Contains("Successfully updated password.", StandInFarm.Run("-user user2@mail.example -password " + _id));
            Assert.Equal(0, Cli.Run("127.0.0.1", "user2@mail.example", _id, "-ping").ExitCode);
            StandInFarm.Run("-user user2@mail.example -password <user2-password>");

            // Retaining and releasing through the API key writes a Released event for admin, which
            // the history report must then show.
            StandInFarm.Run("-api " + StandInFarm.AdminApiKey + " -d 'iPhone X' -retain -release");
            Assert.Contains(",Released,414dbea4-9d45-47c1-953a-861313b74a41,admin,142aa0ba-f23a-4a87-bb72-7fa18586e0e8,iPhone X,", StandInFarm.Run("-user admin -history -days 7"));
            var usage = StandInFarm.Run("-user admin -usage -format list");
            Assert.Contains("\tDeviceName:\tiPhone X", usage);
            // The usage report covers only the given user, so another user's display name must not
            // appear.
            Assert.DoesNotContain("User One", usage);
        }

        [Fact]
        public void UsersAreExportedAndImported()
        {
            Assert.StartsWith("UserName,DisplayName,Password\nadmin,Administrator,\n", StandInFarm.Run("-userexport"));
            Assert.Equal("admin", (string)JArray.Parse(StandInFarm.Run("-userexport -format json"))[0]["UserName"]);

            var file = Path.Combine(Cli.Home, _id + ".csv");
            // Given a file path, the export writes to that file and prints nothing.
            Assert.Equal("", StandInFarm.Run("-userexport " + file).Trim());
            // The appended row quotes a display name that contains a comma, which checks CSV
            // quoting on import.
            File.AppendAllText(file, $"{_id}@mail.example,\"New, User\",pass-{_id}\n");

            // The import updates every existing user and creates the new one; the new user's
            // password is then checked by a login.
            Assert.Contains($"Updated user admin.\nUpdated user user1@mail.example.\nUpdated user user2@mail.example.\nCreated user {_id}@mail.example.", StandInFarm.Run("-userimport " + file));
            Assert.Equal(0, Cli.Run("127.0.0.1", _id + "@mail.example", "pass-" + _id, "-ping").ExitCode);
            Assert.Contains("\tDisplayName:\tNew, User", StandInFarm.Run($"-user {_id}@mail.example -details"));
            Assert.Contains("File not found: 'missing.csv'", StandInFarm.Run("-userimport missing.csv", null));
        }

        [Fact]
        public void HistoryAndUsageAreFilteredByDeviceAndDate()
        {
            // A one-byte file is enough to upload. The retained Pixel installs it, so the history
            // gains an Installed event naming the app.
            File.WriteAllBytes(Path.Combine(Cli.Home, _id + ".apk"), new byte[] { 1 });
            StandInFarm.Run($"-d Pixel -retain -upload {_id}.apk -install {_id} -release");

            var history = StandInFarm.Run("-d Pixel -history").Trim().Split('\n');
            Assert.Equal("Date,EventType,UserId,UserName,DeviceId,DeviceName,ApplicationId,ApplicationName,Message", history[0]);
            // Filtering by device means every data row after the header names Pixel 4.
            Assert.All(history.Skip(1), l => Assert.Contains(",Pixel 4,", l));
            Assert.Contains(history, l => l.Contains($",Installed,") && l.Contains($",{_id},"));

            // A window from yesterday to tomorrow covers the session just made. -o writes the
            // report under Cli.Home and prints only a confirmation.
            Assert.Equal("File written.", StandInFarm.Run($"-d Pixel -usage -from {DateTime.Today.AddDays(-1):yyyy-MM-dd} -to {DateTime.Today.AddDays(1):yyyy-MM-dd} -format csv -o {_id}-usage.csv").Trim());
            var usage = File.ReadAllLines(Path.Combine(Cli.Home, _id + "-usage.csv"));
            Assert.Equal("DeviceId,DeviceName,UserId,UserName,StartDate,EndDate,Minutes", usage[0]);
            Assert.Contains(usage, l => l.StartsWith("2f0910e5-a8b1-4728-8006-32fe7bfcf239,Pixel 4,414dbea4-9d45-47c1-953a-861313b74a41,admin,"));
            // A window in 2001 must return no Pixel rows. The dates use '/' and '\' separators,
            // and Run's exit-code check shows that both forms are accepted.
            Assert.DoesNotContain("Pixel", StandInFarm.Run("-d Pixel -usage -from 2001/01/01 -to 2001\\01\\02"));

            // Under Mono, "local" is the zone that /etc/localtime links to.
            var readLink = new ProcessStartInfo("readlink", "/etc/localtime") { UseShellExecute = false, RedirectStandardOutput = true };
            // A readlink result such as /usr/share/zoneinfo/Europe/Paris is reduced to the zone id
            // Europe/Paris.
            var local = Process.Start(readLink).StandardOutput.ReadToEnd().Trim().Replace("/usr/share/zoneinfo/", "");
            var zones = StandInFarm.Run("-d Pixel -history -timezone 'local Europe/Paris'").Split('\n');
            // Each requested zone adds a 'Date (zone)' column, and Distinct drops the duplicate
            // when the local zone is already Europe/Paris.
            Assert.EndsWith(",Message," + string.Join(",", new[] { local, "Europe/Paris" }.Distinct().Select(z => $"Date ({z})")), zones[0]);
            var cells = zones[1].Split(',');
            var paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");
            // The first cell is read as the UTC date and the last cell is the Paris column, so
            // converting the first must give the last.
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(cells[0]), paris), DateTime.Parse(cells[cells.Length - 1]));

            // A month of 13 is rejected with the expected-format message.
            Assert.Contains("Invalid value '2026-13' given to -from. Expected YYYY-MM-DD format.", StandInFarm.Run("-d Pixel -history -from 2026-13", null));
        }

        [Fact]
        public void TheDeviceListIsExported()
        {
            Assert.StartsWith("Id,Name,Model,OperatingSystem,OperatingSystemVersion,SerialNumber,VendorUniqueIdentifier,Availability,Enabled,RetainedBy,Location\n", StandInFarm.Run("-dl -format csv"));

            Assert.Equal("File written.", StandInFarm.Run($"-dl all -format json -o {_id}.json").Trim());
            var devices = JArray.Parse(File.ReadAllText(Path.Combine(Cli.Home, _id + ".json")));
            Assert.Contains(devices, d => (string)d["Name"] == "iPhone 6" && (string)d["SerialNumber"] == "F17NQ0ABG5MR");

            // The delimited format is tab-separated, uses FriendlyModel, and leaves out the
            // installed-application list.
            var delimited = StandInFarm.Run("-dl delimited").Trim().Split('\n');
            Assert.StartsWith("Id\tName\tFriendlyModel\tOperatingSystem\tOperatingSystemVersion\tSerialNumber\tVendorUniqueIdentifier\tAvailability\t", delimited[0]);
            Assert.DoesNotContain("InstalledApplications", delimited[0]);
            Assert.Contains(delimited, l => l.StartsWith("2f0910e5-a8b1-4728-8006-32fe7bfcf239\tPixel 4\tGoogle Pixel 4\tAndroid\t11\t013ffc499c3f6f1e\t"));
        }

        [Fact]
        public void GatewaysShowTheUsbHubPortsThatTheModeSets()
        {
            // Hub lines are nested under their gateway with tab indents. The uptime varies, so the
            // check stops just before it.
            Assert.Contains("Gateway: Gateway 1 (local:10161)\n\tUsb Hub: CX000123 (firmware: 1.84, 5volt: 5.08, uptime: ", StandInFarm.Run("-gateways"));

            // Turning the Pixel's port off shows that port as NoDevice. Later calls address a port
            // by hub serial and port number instead of by device.
            Assert.Equal("The usb port has been updated.", StandInFarm.Run("-d Pixel -usbhubportmode off").Trim());
            Assert.Contains("\t\tPort 1 (state: NoDevice)\n", StandInFarm.Run("-gateways"));
            StandInFarm.Run("-usbhubportmode charge -usbhub CX000123 -usbhubport 3");
            Assert.Contains("\t\tPort 3 (state: Locked, charge time: 00:00:0", StandInFarm.Run("-gateways"));
            // Both ports are set back, and the CSV row for the Pixel's port is then checked.
            StandInFarm.Run("-d Pixel -usbhubportmode on");
            StandInFarm.Run("-usbhubportmode off -usbhub CX000123 -usbhubport 3");
            Assert.Contains("1,Device,00:00:00,1,500,013ffc499c3f6f1e\n", StandInFarm.Run("-gateways -format csv"));

            // A bad mode fails the run, so its exit code is not checked. An unknown hub prints an
            // error while exiting with 0, and rebooting an unknown hub exits with 255.
            Assert.Contains("Unknown usb hub port state.", StandInFarm.Run("-d Pixel -usbhubportmode bogus", null));
            Assert.Contains("Error updating usb port. Unknown USB hub.", StandInFarm.Run("-usbhubportmode on -usbhub nope -usbhubport 1"));
            // The successful reboot is logged, which the final history check looks for.
            StandInFarm.Run("-usbhubreboot CX000123");
            Assert.Contains("Unknown USB hub.", StandInFarm.Run("-usbhubreboot nope", 255));
            Assert.Contains(",UsbHubRebooted,", StandInFarm.Run("-user admin -history"));
        }
    }
}
