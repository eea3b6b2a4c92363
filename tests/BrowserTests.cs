/*
 * Runs the CLI's native browser self-test against a small local HTTP server and checks both its
 * printed results and its SelfTest.log. It also unit-tests the option parser and two
 * answer-handling paths of the debugging clients. Each test writes a JSON configuration named
 * after a per-instance id into the CLI home folder and passes it by name. The page server is
 * started by the first constructor and then shared by every test in the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.IO;
using BeldaRen.DeviceConnect.Cli;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceConnect.Tests
{
    /// <summary>
    /// Sharing the farm collection with DeviceTests keeps xUnit from running these tests in
    /// parallel with those.
    /// </summary>
    [Collection("farm")]
    public class BrowserTests
    {
        private const string Pages = "http://127.0.0.1:18099/";

        private static readonly Lazy<HttpListener> _pages = new Lazy<HttpListener>(ServePages);

        /// <summary>
        /// A fresh id per test instance keeps each test's config file and run name apart: b
        /// followed by the first 8 hex digits of a new Guid.
        /// </summary>
        private readonly string _id = "b" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public BrowserTests()
        {
            // Reading Value starts the listener the first time any test instance is built; later
            // reads return the same listener.
            _ = _pages.Value;
        }

        /// <summary>
        /// Serves two small pages, once for all the tests: the browsers keep their connections to it.
        /// </summary>
        private static HttpListener ServePages()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Pages);
            listener.Start();
            // The accept loop runs on the thread pool for as long as the listener listens. Any
            // path other than /first.html, /second.html included, gets the second page.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var page = context.Request.Url.AbsolutePath == "/first.html"
                        ? "<html><head><title>First</title></head><body><h1 id=\"heading\">First page</h1><a id=\"next\" href=\"second.html\">Next</a></body></html>"
                        : "<html><head><title>Second</title></head><body><p id=\"para\">Second page</p><button id=\"go\">Go</button></body></html>";
                    var bytes = Encoding.UTF8.GetBytes(page);
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private string Run(string cases, string settings = "")
        {
            // The template uses single quotes so the C# string needs no escaping, and every quote
            // is then turned into a double quote, including any in cases or settings. Settings
            // must end with a comma because they sit before testCases. For example, with cases
            // 'a': {} the file reads { "name": "<id>", "trace": true,  "testCases": { "a": {} } }.
            File.WriteAllText(Path.Combine(Cli.Home, _id + ".json"), $"{{ 'name': '{_id}', 'trace': true, {settings} 'testCases': {{ {cases} }} }}".Replace('\'', '"'));
            return StandInFarm.Run($"-native-browser-self-test config={_id}.json");
        }

        private string Log(string output)
        {
            // The printed output names the run's folder, and the traced protocol messages that the
            // assertions search are in the log inside it.
            return File.ReadAllText(Path.Combine(Cli.OutputPath(output), "SelfTest.log"));
        }

        [Theory]
        [InlineData("android", "013ffc499c3f6f1e")]
        [InlineData("ios", "8a2f1c9e44d0b7e3a1f6c5d4b3a2918f7e6d5c4b")]
        public void DocumentsAndInventoriesAreReadThroughTheDevicesBrowser(string os, string udid)
        {
            var uris = $"'uris': ['{Pages}first.html', '{Pages}second.html'], 'udids': ['{udid}']";
            var output = Run($"'{os}-document': {{ {uris} }}, '{os}-inventory': {{ {uris} }}");

            Assert.Contains($"✓ ", output);
            Assert.Contains($" {os}-document[{udid}][0] passed.", output);
            Assert.Contains($" {os}-inventory[{udid}][0] passed.", output);
            Assert.DoesNotContain("✗", output);

            var log = Log(output);
            Assert.Contains("DOM.GetDocument: <html><head><title>First</title></head><body><h1 id=\"heading\">First page</h1>", log);
            Assert.Contains("DOM.GetDocument: <html><head><title>Second</title></head><body><p id=\"para\">Second page</p>", log);
            // Takes the first log line for the second page's inventory, splits it at "Inventory: "
            // and parses the JSON after that marker.
            var inventory = JObject.Parse(log.Split('\n').First(l => l.Contains("Inventory: {\"url\":\"" + Pages + "second.html")).Split(new[] { "Inventory: " }, StringSplitOptions.None)[1]);
            Assert.Equal(new[] { "para:Second page", "go:Go" }, inventory["elements"].Select(e => $"{e["id"]}:{e["text"]}"));
            Assert.True((double)inventory["elements"][1]["rect"]["height"] > 0);

            // A case that names no device runs on any device of its system.
            Assert.Contains($" {os}-document[any][0] passed.", Run($"'{os}-document': {{ 'uris': ['{Pages}first.html'] }}"));
        }

        [Fact]
        public void RepeatedInventoriesRunConcurrentlyOnTwoDevices()
        {
            // Two iterations on each of two devices should give four passing lines.
            var output = Run($"'android-inventory-repeat': {{ 'uris': ['{Pages}first.html'], 'udids': ['013ffc499c3f6f1e', 'emulator-5554'] }}", "'iterations': 2, 'concurrency': 2,");
            Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("✓ ") && l.Contains("android-inventory-repeat[")));
        }

        [Fact]
        public void APageThatDoesNotLoadOrAnUnknownDeviceFailsAndStopAllAbortsTheRest()
        {
            // Port 18098 is not the page server's port, so that page cannot load. The two unknown
            // udids fail, and StopAll aborts the run so that no case passes.
            var output = Run($"'android-document': {{ 'uris': ['http://127.0.0.1:18098/nothing.html'], 'udids': ['emulator-5554'] }}, " +
                "'android-inventory': { 'uris': [], 'udids': ['unknown-udid'] }, 'ios-document': { 'uris': [], 'udids': ['unknown-udid'] }", "'errorMode': 'StopAll',");

            Assert.Contains("failed: Unable to find device with UDID unknown-udid", output);
            Assert.Contains("Test execution aborted due to failed test run.", output);
            Assert.DoesNotContain("✓", output);

            // Without StopAll, the page failure is reported with its step name in brackets and the
            // browser's error text.
            output = Run($"'android-document': {{ 'uris': ['http://127.0.0.1:18098/nothing.html'], 'udids': ['emulator-5554'] }}");
            Assert.Contains("✗ ", output);
            Assert.Contains("android-document[emulator-5554][0] failed: [Navigate] net::ERR_", output);
        }

        [Fact]
        public void TheOptionStringSetsCasesIterationsAndFlags()
        {
            // Repeated udid-<case> keys add to that case's udid list in order, and a bare word
            // such as verbose sets its flag to true.
            var config = NativeBrowserSelfTestConfiguration.Parse("udid-ios-document=a,udid-ios-document=b,udid-android-inventory=c,iterations=4,concurrency=3,maxerrorlines=2,verbose");

            Assert.Equal(new[] { "a", "b" }, config.TestCases["ios-document"].Udids);
            Assert.Equal(new[] { "c" }, config.TestCases["android-inventory"].Udids);
            Assert.Equal((4, 3, 2, true), (config.Iterations, config.Concurrency, config.MaxErrorLines, config.Verbose));

            File.WriteAllText(Path.Combine(Cli.Home, _id + ".json"), "{ \"name\": \"from-file\", \"errorMode\": \"StopAll\" }");
            // A config= option loads settings from the file instead. Keys the file leaves out keep
            // their defaults, such as one iteration.
            config = NativeBrowserSelfTestConfiguration.Parse("config=" + Path.Combine(Cli.Home, _id + ".json"));
            Assert.Equal(("from-file", NativeBrowserSelfTestErrorMode.StopAll, 1), (config.Name, config.ErrorMode, config.Iterations));
        }

        [Fact]
        public async Task ACommandAfterTheAnswersEndedFailsAsTheWaitingOnesDid()
        {
            // Port 0 lets the system choose a free port; the test itself plays the inspector end
            // of the connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            using (var client = new IOSWebDebuggingProtocolClient(new IOSWebViewDebugProcessId(0, IOSWebViewKind.WKWebViewNative, 0)))
            {
                await client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, CancellationToken.None);
                using (var inspector = await listener.AcceptTcpClientAsync())
                {
                    var waiting = client.Command("Runtime.enable", null, CancellationToken.None);
                    // An answer that is not JSON must fail the command that is already waiting.
                    await IOSWebDebuggingProtocolClient.WriteMessage(inspector.GetStream(), "not a message", CancellationToken.None);
                    await Assert.ThrowsAnyAsync<Newtonsoft.Json.JsonException>(() => waiting);

                    // A command sent after the answers ended must fail with the same kind of
                    // exception instead of waiting forever. The ten-second delay bounds the wait,
                    // so a hang shows up as a failed Assert.Same.
                    var later = client.Command("Runtime.enable", null, CancellationToken.None);
                    Assert.Same(later, await Task.WhenAny(later, Task.Delay(TimeSpan.FromSeconds(10))));
                    await Assert.ThrowsAnyAsync<Newtonsoft.Json.JsonException>(() => later);
                }
            }

            listener.Stop();
        }

        [Fact]
        public void AnErrorOrAnExceptionInAnAnswerFailsTheCommand()
        {
            var clientType = typeof(NativeBrowserSelfTester).Assembly.GetType("BeldaRen.DeviceConnect.Cli.NativeBrowserTestClient");
            // CheckMessage needs only the message and the command name, so the client is made
            // without running a constructor. The method is non-public, so it is found and invoked
            // by reflection.
            var client = FormatterServices.GetUninitializedObject(clientType);
            var check = clientType.GetMethod("CheckMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<ChromeDebuggingProtocolMessage> checkMessage = m => check.Invoke(client, new object[] { m, "GetInventory" });

            checkMessage(new ChromeDebuggingProtocolMessage { Result = new JObject { ["value"] = "ok" } });
            // Invoke wraps whatever the method throws in TargetInvocationException. The inner
            // message puts the command name in brackets before the error text.
            var error = Assert.Throws<TargetInvocationException>(() => checkMessage(new ChromeDebuggingProtocolMessage { Error = "net::ERR_ABORTED" }));
            Assert.Equal("[GetInventory] net::ERR_ABORTED", error.InnerException.Message);
            var exception = Assert.Throws<TargetInvocationException>(() => checkMessage(new ChromeDebuggingProtocolMessage { ExceptionDetails = "ReferenceError: __trust__ is not defined" }));
            Assert.Equal("[GetInventory] ReferenceError: __trust__ is not defined", exception.InnerException.Message);
        }
    }
}
