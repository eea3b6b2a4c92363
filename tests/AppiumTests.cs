/*
 * Drives the Appium self-test of the DeviceConnect CLI through StandInFarm.Run, then checks the
 * text it prints and the files in its output folder. Some tests upload one-byte apk files and run
 * a JSON configuration written to Cli.Home. Those runs cover web, native, activity and medium
 * cases, the StopAll error mode with log capture, and server messages passed through on failure.
 * Two tests call AppiumSelfTestConfiguration.Parse and AppiumSelfTester directly; the second uses
 * reflection to check how cancellations are worded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.DeviceConnect.Cli;
using Xunit;

namespace DeviceConnect.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never overlap with other
    /// tests in the farm collection.
    /// </summary>
    [Collection("farm")]
    public class AppiumTests
    {
        private const string IPhoneX = "8a2f1c9e44d0b7e3a1f6c5d4b3a2918f7e6d5c4b";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own configuration file
        /// name and package names.
        /// </summary>
        private readonly string _id = "a" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private string RunConfig(string json)
        {
            // Single quotes become double quotes so configurations can be written inline, which
            // means no value may contain an apostrophe.
            File.WriteAllText(Path.Combine(Cli.Home, _id + ".json"), json.Replace('\'', '"'));
            return StandInFarm.Run($"-appium-self-test config={_id}.json");
        }

        [Fact]
        public void TheWebCasesPassOnTheirDevices()
        {
            var output = StandInFarm.Run($"-appium-self-test udid-android-chrome=013ffc499c3f6f1e,udid-ios-xc-safari={IPhoneX}");

            Assert.Contains($"✓ ", output);
            // Result lines read case[udid][iteration] and then passed or failed, with iterations
            // counted from 0.
            Assert.Contains($" ios-xc-safari[{IPhoneX}][0] passed", output);
            Assert.Contains(" android-chrome[013ffc499c3f6f1e][0] passed", output);
            Assert.DoesNotContain("✗", output);
            Assert.Contains("\"android-chrome\": {", output);
            var log = File.ReadAllText(Path.Combine(Cli.OutputPath(output), "SelfTest.log"));
            Assert.Contains("All tests have completed.", log);
        }

        [Fact]
        public void NativeAndActivityCasesRunOnAnUploadedApp()
        {
            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.shop-3.0.apk"), new byte[] { 3 });
            StandInFarm.Run($"-upload com.{_id}.shop-3.0.apk");

            var output = RunConfig($"{{ 'name': '{_id}', 'iterations': 2, 'concurrency': 2, 'logCaptureMode': 'Never', 'testCases': {{ " +
                $"'android-native': {{ 'application': 'com.{_id}.shop', 'udids': ['013ffc499c3f6f1e', 'emulator-5554'] }}, " +
                $"'android-activities': {{ 'application': 'com.{_id}.shop', 'udids': ['013ffc499c3f6f1e'], 'activities': ['Main', 'Settings'] }} }} }}");

            // Two iterations on two android-native devices give 4 passes, and two iterations on
            // one android-activities device give 2, so 6 in all. Both activities therefore run
            // inside one case.
            Assert.Equal(6, output.Split('\n').Count(l => l.StartsWith("✓ ") && l.Contains(" passed")));
            Assert.DoesNotContain("✗", output);
            var png = File.ReadAllBytes(Path.Combine(Cli.OutputPath(output), "Settings.png"));
            // The first four bytes are the PNG signature, so the Settings screenshot is a PNG
            // file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        }

        [Fact]
        public void AFailedCaseWithStopAllCancelsTheOthersAndCapturesTheLogs()
        {
            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.slow-1.0.apk"), new byte[] { 5 });
            StandInFarm.Run($"-upload com.{_id}.slow-1.0.apk");
            // StopAll aborts the run on the first failure. Concurrency 2 lets the native case
            // already be running when the web case on an unknown udid fails.
            var output = RunConfig($"{{ 'name': '{_id}', 'errorMode': 'StopAll', 'logCaptureMode': 'BeforeAndAfter', 'concurrency': 2, 'testCases': {{ " +
                $"'android-chrome': {{ 'udids': ['unknown-udid'] }}, 'android-native': {{ 'application': 'com.{_id}.slow', 'udids': ['emulator-5554'] }} }} }}");

            Assert.Contains("✗ ", output);
            Assert.Contains("android-chrome[unknown-udid][0] failed: session not created: No device with UDID unknown-udid is attached to this gateway.", output);
            // The native case is canceled with the abort wording rather than failing on its own.
            Assert.Contains("android-native[emulator-5554][0] failed: The test was canceled because all tests were aborted.", output);
            Assert.Contains("Test execution aborted due to failed test run.", output);

            // Sorting by name puts the numbered captures in order, so index 0 is the Before
            // capture and index 1 the After capture.
            var captures = Directory.GetDirectories(Cli.OutputPath(output)).Select(Path.GetFileName).OrderBy(d => d).ToArray();
            Assert.StartsWith("Logs-0001-Before-", captures[0]);
            Assert.StartsWith("Logs-0002-After-", captures[1]);
            var appiumLog = File.ReadAllText(Path.Combine(Cli.OutputPath(output), captures[1], "emulator-5554-appium.log"));
            Assert.Contains("[HTTP] --> POST /session", appiumLog);
            Assert.Contains("Connected: Device connected", File.ReadAllText(Path.Combine(Cli.OutputPath(output), captures[1], "emulator-5554.log")));
        }

        [Fact]
        public void AMediumCaseFailsWithTheServersMessage()
        {
            var output = StandInFarm.Run("-appium-self-test udid-android-native-medium=013ffc499c3f6f1e");
            Assert.Contains("android-native-medium[013ffc499c3f6f1e][0] failed: Unable to locate a program for Android.", output);

            File.WriteAllBytes(Path.Combine(Cli.Home, $"com.{_id}.test-1.0.apk"), new byte[] { 4 });
            StandInFarm.Run($"-upload com.{_id}.test-1.0.apk");
            // With the uploaded app named, the case gets further and fails on an element lookup,
            // again with the server's message.
            output = RunConfig($"{{ 'testCases': {{ 'android-native-medium': {{ 'application': 'com.{_id}.test', 'udids': ['013ffc499c3f6f1e'] }} }} }}");
            Assert.Contains("failed: no such element: An element could not be located on the screen of Pixel 4 using the given search parameters.", output);
        }

        [Fact]
        public void TheOptionStringSetsCasesIterationsAndFlags()
        {
            var config = AppiumSelfTestConfiguration.Parse("udid-android-chrome=a,udid-android-chrome=b,udid-ios-xc-safari=c,iterations=3,concurrency=2,maxerrorlines=5,verbose");

            Assert.Equal(new[] { "a", "b" }, config.TestCases["android-chrome"].Udids);
            Assert.Equal(new[] { "c" }, config.TestCases["ios-xc-safari"].Udids);
            Assert.Equal((3, 2, 5, true), (config.Iterations, config.Concurrency, config.MaxErrorLines, config.Verbose));
            // Each default is read from a separately parsed string. Null, empty and unknown
            // options fall back to 1 iteration, concurrency 1 and 10 error lines, and "verbosely"
            // does not set Verbose.
            Assert.Equal((1, 1, 10, false), (AppiumSelfTestConfiguration.Parse(null).Iterations, AppiumSelfTestConfiguration.Parse("").Concurrency,
                AppiumSelfTestConfiguration.Parse("x").MaxErrorLines, AppiumSelfTestConfiguration.Parse("verbosely").Verbose));
        }

        [Fact]
        public void CancellationsAreToldApartAndStopOnMessageNeedsAMessage()
        {
            var config = new AppiumSelfTestConfiguration { OutputPathTemplate = Path.Combine(Cli.Home, _id), TestTimeoutSeconds = 7 };
            var tester = new AppiumSelfTester(null, config, "127.0.0.1", new IDevice[0], new IApplication[0], "admin", StandInFarm.AdminApiKey);
            // WrapCancelException is private and is reached through reflection. It takes an error
            // and the token the test ran with, and returns the exception to report.
            var wrap = typeof(AppiumSelfTester).GetMethod("WrapCancelException", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<Exception, CancellationToken, string> message = (ex, token) => ((Exception)wrap.Invoke(tester, new object[] { ex, token })).Message;

            Assert.Equal("other", message(new Exception("other"), new CancellationToken(true)));
            Assert.Equal("Unexpected task cancellation.", message(new TaskCanceledException(), CancellationToken.None));
            // The token is canceled but _cts is not yet, so the cancellation is put down to the
            // 7-second test timeout.
            Assert.Equal("The test was canceled because the timeout of 7 seconds elapsed.", message(new TaskCanceledException(), new CancellationToken(true)));
            ((CancellationTokenSource)typeof(AppiumSelfTester).GetField("_cts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tester)).Cancel();
            // Once the private _cts is canceled, the same canceled token is reported as an abort
            // of all tests, so this check must come after the timeout check.
            Assert.Equal("The test was canceled because all tests were aborted.", message(new TaskCanceledException(), new CancellationToken(true)));

            config.ErrorMode = AppiumSelfTestErrorMode.StopOnMessage;
            // Under StopOnMessage, a null last constructor argument makes the constructor throw
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new AppiumSelfTester(null, config, "127.0.0.1", new IDevice[0], new IApplication[0], "admin", null));
        }
    }
}
