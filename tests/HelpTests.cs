/*
 * Checks that running the CLI with no arguments, with too few, or with -help prints the usage, the
 * version and the option list, and exits with code 1.
 */
using Xunit;

namespace DeviceConnect.Tests
{
    public class HelpTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("127.0.0.1")]
        [InlineData("127.0.0.1 admin secret -help")]
        public void UsageVersionAndHelpArePrinted(string args)
        {
            // RemoveEmptyEntries turns the empty case into an empty argument array.
            var (exitCode, output) = Cli.Run(args.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(1, exitCode);
            Assert.Contains("Usage: BeldaRen.DeviceConnect.Cli <host> <username> <password> [options]", output);
            Assert.Contains("Version: 1.0.0", output);
            Assert.Contains("-native-browser-self-test <options>", output);
        }
    }
}
