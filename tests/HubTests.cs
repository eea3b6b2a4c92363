/*
 * Checks logging in to the farm's Hub and listing devices through the CLI. Logins are tried with a
 * password, an API key, the user:password@host form, the client config file and the reconnect
 * switches. A refused login must print a single message and fail. The device-list theory drives
 * -dl filters and checks that each expected fragment is present and each excluded one absent.
 */
using System.IO;
using Xunit;

namespace DeviceConnect.Tests
{
    [Collection("farm")]
    public class HubTests
    {
        [Theory]
        [InlineData("127.0.0.1 admin farm-admin-1 -ping")]
        [InlineData("127.0.0.1 admin " + StandInFarm.AdminApiKey + " -ping")]
        [InlineData("admin:farm-admin-1@127.0.0.1 -ping")]
        public void PingLogsInWithAPasswordOrAnApiKey(string commandLine)
        {
            var (exitCode, output) = Cli.Run(StandInFarm.Split(commandLine));
            Assert.True(exitCode == 0, output);
        }

        [Theory]
        [InlineData("127.0.0.1 admin wrong -ping", "Invalid user name or password.")]
        [InlineData("127.0.0.1 admin 00000000-0000-0000-0000-000000000001 -ping", "Invalid user name or API key.")]
        [InlineData("127.0.0.1 nobody farm-admin-1 -ping", "Invalid user name or password.")]
        public void ARefusedLoginIsPrintedAndTheRunFails(string commandLine, string refusal)
        {
            var (exitCode, output) = Cli.Run(StandInFarm.Split(commandLine));
            // The whole trimmed output is compared, so the refusal must be the only text printed.
            Assert.NotEqual(0, exitCode);
            Assert.Equal(refusal, output.Trim());
        }

        [Fact]
        public void TheConnectionSectionOfTheClientConfigStandsForTheArguments()
        {
            // The config file is written into Cli.Home and deleted in finally, so later tests run
            // without it.
            File.WriteAllText(Path.Combine(Cli.Home, ".dccli"), "[connection]\nserver = 127.0.0.1\nuser = admin\ntoken = " + StandInFarm.AdminApiKey + "\n");

            try
            {
                // No host, user or password is given on the command line; the connection section
                // supplies them.
                var (exitCode, output) = Cli.Run("-ping", "-dl");
                Assert.True(exitCode == 0, output);
                Assert.Contains(" Pixel 4 (Google Pixel 4 Android 11 013ffc499c3f6f1e Enabled)", output);
            }
            finally
            {
                File.Delete(Path.Combine(Cli.Home, ".dccli"));
            }
        }

        [Fact]
        public void HostUserAndPasswordSwitchesReconnect()
        {
            // -apitoken is given twice, once for each login, so the output holds two keys in
            // order. The switches between them make the second key belong to the admin.
            var (exitCode, output) = Cli.Run(StandInFarm.Split("127.0.0.1 user1@mail.example <user1-password> -apitoken -host 127.0.0.1 -username admin -password farm-admin-1 -apitoken"));
            Assert.True(exitCode == 0, output);
            Assert.Equal("812fa832-5d2f-4b7e-ac5e-acbe25a6404c\n" + StandInFarm.AdminApiKey, output.Trim());
        }

        /// <summary>
        /// Each row gives the options, then '|'-separated fragments that must appear, then
        /// fragments that must not. For example, '-dl android,unavailable' combines two filters and
        /// expects no devices, while plain '-dl' leaves out the Unavailable section.
        /// </summary>
        [Theory]
        [InlineData("-dl", "Available:| Pixel 4 (| iPhone X (| Galaxy S9 (Samsung Galaxy S9 Android 10 R58K30ABCDE Enabled) [User One]", "iPhone 6|Nexus 5|iPad Air|Unavailable:")]
        [InlineData("-dl all", "Available:| iPad Air (|Unavailable:\n iPhone 6 (", "Nexus 5")]
        [InlineData("-dl android", " Pixel 4 (| Moto G (", "iPhone")]
        [InlineData("-dl unavailable", "Unavailable:\n iPhone 6 (", "Pixel")]
        [InlineData("-dl busy", " iPad Air (", "Pixel")]
        [InlineData("-dl enabled", " Pixel 4 (", "Moto G")]
        [InlineData("-dl disable", " Moto G (", "Pixel")]
        [InlineData("-dl inuse", " Galaxy S9 (", "Pixel")]
        [InlineData("-dl available", " Pixel 4 (", "iPad")]
        [InlineData("-dl simple,ios", "iPhone X\n", "Available:|(")]
        [InlineData("-dl pix", " Pixel 4 (", "iPhone|Galaxy")]
        [InlineData("-os ios -dl", " iPhone X (", "Pixel")]
        [InlineData("-dl all,ios,iphone", " iPhone X (| iPhone 6 (", "iPad|Pixel")]
        [InlineData("-dl android,unavailable", "No devices detected.", "Pixel")]
        public void TheDeviceListKeepsWhatTheFiltersKeep(string options, string present, string absent)
        {
            // StandInFarm.Run prefixes the admin login and asserts exit code 0.
            var output = StandInFarm.Run(options);

            foreach (var text in present.Split('|'))
            {
                Assert.Contains(text, output);
            }

            foreach (var text in absent.Split('|'))
            {
                Assert.DoesNotContain(text, output);
            }
        }
    }
}
