/*
 * Runs a configurable Appium self-test against devices reachable through a hub and writes logs and
 * screenshots into an output folder created for each run. The constructor registers named test
 * delegates, most built by pairing a native or web session factory with a scenario, and sets up
 * the output folder and logging. Run queues one test case per configured device index for every
 * registered name that the configuration lists, then drains the queue with a fixed number of
 * concurrent workers. Each case repeats for the configured number of iterations under a timeout.
 * Failures are handled by error mode and can cancel the shared token source that every test links
 * to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Configuration;
using BeldaRen.AirStream.Framework.Async.IO;
using BeldaRen.AirStream.Framework.Diagnostics;
using BeldaRen.AirStream.Framework.Serialization;
using BeldaRen.AirStream.Framework.Threading;
using BeldaRen.AirStream.Hub.Protocol;
using NLog;

namespace BeldaRen.DeviceConnect.Cli
{
    /// <summary>
    /// Owns the shared cancellation source, so disposing it stops running tests and the interval
    /// log capture.
    /// </summary>
    public class AppiumSelfTester : IDisposable
    {
        private readonly AppiumSelfTestConfiguration _config;
        private readonly AppiumSelfTesterLog _log;
        private readonly IAirStreamHubService _hub;
        private readonly string _host;
        private readonly string _userName;
        private readonly string _apiKey;
        private readonly IDevice[] _devices;
        private readonly IApplication[] _applications;
        private readonly DateTime _startTime;
        /// <summary>
        /// Counter for screenshot file names, shared by concurrent workers and advanced only
        /// through Interlocked.Increment.
        /// </summary>
        private int _nextScreenId;
        private readonly string _outputPath;
        /// <summary>
        /// Set under _mutex when a failure triggers a shutdown; Run reads it at the end to report
        /// the abort.
        /// </summary>
        private bool _failedWithDeviceError;
        /// <summary>
        /// Subset of _devices whose identifier appears in some test case's Udids; only these get
        /// system logs captured.
        /// </summary>
        private readonly IDevice[] _testedDevices;

        /// <summary>
        /// Maps test names to delegates. Run only uses entries whose key also appears in the
        /// configuration's TestCases.
        /// </summary>
        private readonly Dictionary<string, AppiumTest> _tests = new Dictionary<string, AppiumTest>();

        public AppiumSelfTester(IAirStreamHubService hub,
            AppiumSelfTestConfiguration config, string host, IDevice[] devices, IApplication[] applications, string userName, 
            string apiKey)
        {
            _hub = hub;
            _config = config;
            _host = host;
            _devices = devices;
            _applications = applications;
            _userName = userName;
            _apiKey = apiKey;

            // Dictionary.Add throws on a duplicate key, so every registered name must be distinct.
            _tests.Add("ios-uia-native", TestNative("ios-uia-native", DeviceOperatingSystem.Ios, null, ScenarioTrivialNative));
            _tests.Add("ios-uia-safari", TestWeb("ios-uia-safari", "Safari", null, ScenarioTrivialWeb));
            _tests.Add("ios-xc-native", TestNative("ios-xc-native", DeviceOperatingSystem.Ios, "XCUITest", ScenarioTrivialNative));
            _tests.Add("ios-xc-safari", TestWeb("ios-xc-safari", "Safari", "XCUITest", ScenarioTrivialWeb));

            _tests.Add("android-native", TestNative("android-native", DeviceOperatingSystem.Android, null, ScenarioTrivialNative));
            _tests.Add("android-uiautomator2", TestNative("android-uiautomator2", DeviceOperatingSystem.Android, "uiautomator2", ScenarioTrivialNative));
            _tests.Add("android-chrome", TestWeb("android-chrome", "Chrome", null, ScenarioTrivialWeb));

            _tests.Add("ios-uia-native-medium", TestNative("ios-uia-native-medium", DeviceOperatingSystem.Ios, null, ScenarioMediumNative));
            _tests.Add("ios-uia-safari-medium", TestWeb("ios-uia-safari-medium", "Safari", null, ScenarioMediumWeb));
            _tests.Add("ios-xc-native-medium", TestNative("ios-xc-native-medium", DeviceOperatingSystem.Ios, "XCUITest", ScenarioMediumNative));
            _tests.Add("ios-xc-safari-medium", TestWeb("ios-xc-safari-medium", "Safari", "XCUITest", ScenarioMediumWeb));

            _tests.Add("android-native-medium", TestNative("android-native-medium", DeviceOperatingSystem.Android, null, ScenarioMediumNative));
            _tests.Add("android-uiautomator2-medium", TestNative("android-uiautomator2-medium", DeviceOperatingSystem.Android, "uiautomator2", ScenarioMediumNative));
            _tests.Add("android-chrome-medium", TestWeb("android-chrome-medium", "Chrome", null, ScenarioMediumWeb));

            _tests.Add("ios-uia-native-long", TestNative("ios-uia-native-long", DeviceOperatingSystem.Ios, null, ScenarioLongNative));
            _tests.Add("ios-uia-safari-long", TestWeb("ios-uia-safari-long", "Safari", null, ScenarioLongWeb));
            _tests.Add("ios-xc-native-long", TestNative("ios-xc-native-long", DeviceOperatingSystem.Ios, "XCUITest", ScenarioLongNative));
            _tests.Add("ios-xc-safari-long", TestWeb("ios-xc-safari-long", "Safari", "XCUITest", ScenarioLongWeb));

            _tests.Add("android-native-long", TestNative("android-native-long", DeviceOperatingSystem.Android, null, ScenarioLongNative));
            _tests.Add("android-uiautomator2-long", TestNative("android-uiautomator2-long", DeviceOperatingSystem.Android, "uiautomator2", ScenarioLongNative));
            _tests.Add("android-chrome-long", TestWeb("android-chrome-long", "Chrome", null, ScenarioLongWeb));

            // Unlike the other entries, this one is a method group rather than a factory result,
            // and it handles its own sessions.
            _tests.Add("android-activities", TestAndroidActivities);

            _startTime = DateTime.UtcNow;
            // The template is expanded with the run name and formatted start time, so each run
            // gets its own folder.
            _outputPath = config.OutputPathTemplate.Expand(new Dictionary<string, string>
            {
                {"name", _config.Name},
                {"date", AppiumSelfTesterLog.FormatDateTime(_startTime) }
            });
            // The folder must exist before logging starts, because LoggingOptions places the log
            // files inside it.
            Directory.CreateDirectory(_outputPath);

            StandardLogging.Initialize("SelfTest", new LoggingOptions(_outputPath, _config.Verbose));
            _log = new AppiumSelfTesterLog(LogManager.GetCurrentClassLogger(), _config);
            AppiumClient.Trace = _config.Trace;

            // Checked after logging is set up so that the failure is written to the run's log
            // before the exception is thrown.
            if (config.ErrorMode == AppiumSelfTestErrorMode.StopOnMessage && config.StopMessage == null)
            {
                _log.Failure("StopMessage must be specified with ErrorMode StopOnMessage");
                throw new ArgumentNullException(nameof(config.StopMessage));
            }

            // A device counts as tested if any test case lists its vendor identifier, whether or
            // not that test name is registered.
            _testedDevices = _devices.Where(t => _config.TestCases.Any(q => q.Value.Udids.Any(w => w == t.VendorUniqueIdentifier))).ToArray();
        }

        /// <summary>
        /// Parses the configuration text and then runs the main constructor.
        /// </summary>
        public AppiumSelfTester(IAirStreamHubService hub,
            string config, string host, IDevice[] devices, IApplication[] applications, string userName, string apiKey) : 
            this(hub, AppiumSelfTestConfiguration.Parse(config), host, devices, applications, userName, apiKey)
        {
        }

        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _mutex = new object();

        public void Dispose()
        {
            // Cancelling here also cancels every linked per-test token and ends the interval
            // capture loop.
            Disposal.Cancel(ref _cts, false);
        }

        public async Task Run()
        {
            var queue = new ConcurrentQueue<AppiumTestCase>();
            var workers = new List<Task>();

            var captureInterval = _config.LogCaptureInterval;

            _log.Info($"Current time: {DateTime.Now}");
            _log.Info($"Output path: {_outputPath}");
            _log.Info($"Starting self-test with {_config.Concurrency} worker(s) and {_config.Iterations} test iteration(s).");
            _log.Info($"Configuration json: \n{Json.SerializePretty(_config, true)}");

            if (captureInterval != null)
            {
                // The token is captured once, so the loop below stops when this source is
                // cancelled.
                var cancel = _cts.Token;
                // StartNew with an async lambda yields a Task<Task>; Unwrap gives the loop's own
                // task. The loop only leaves when the delay or capture throws, such as on
                // cancellation. Run does not stop it at the end, so it keeps going until Dispose
                // or a shutdown cancels the source.
                Task.Factory.StartNew(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(captureInterval.Value, cancel);
                        await SystemLogCapture("Interval");
                    }
                }).Unwrap().Forget();
            }

            // Only BeforeAndAfter captures here; After captures once the workers finish.
            switch (_config.LogCaptureMode)
            {
                case AppiumSelfTestLogCaptureMode.BeforeAndAfter:
                    _log.Info("Capturing system logs.");
                    await SystemLogCapture("Before");
                    break;
            }


            // The queue is filled completely before any worker starts, so a worker that finds it
            // empty can stop.
            foreach (var kv in _tests)
            {
                if (_config.TestCases.ContainsKey(kv.Key))
                {
                    int i = 0;

                    // A do-while always enqueues index 0, so a test case with an empty Udids list
                    // still runs once with a null udid. With Udids ["a","b"] it enqueues indexes 0
                    // and 1, then UdidForTest(name, 2) returns null and the loop ends.
                    do
                    {
                        queue.Enqueue(new AppiumTestCase()
                        {
                            DeviceIndex = i,
                            Config = _config.TestCases[kv.Key],
                            Name = kv.Key,
                            Test = kv.Value
                        });
                        i++;
                    } while (UdidForTest(kv.Key, i) != null);
                }
            }

            // Each worker pulls cases until the queue is empty, so at most Concurrency cases run
            // at once. A Concurrency of 0 starts no workers and runs no tests.
            for (int i = 0; i < _config.Concurrency; i++)
            {
                workers.Add(Task.Run(async () =>
                {
                    AppiumTestCase testCase;

                    while (queue.TryDequeue(out testCase))
                    {
                        await ExecuteTestCase(testCase);
                    }
                }));
            }

            // ExecuteTestCase catches its own exceptions, so this completes once the queue is
            // drained.
            await Task.WhenAll(workers);

            _log.Info("All tests have completed.");

            switch (_config.LogCaptureMode)
            {
                case AppiumSelfTestLogCaptureMode.After:
                case AppiumSelfTestLogCaptureMode.BeforeAndAfter:
                    _log.Info("Capturing system logs.");
                    await SystemLogCapture("After");
                    break;
            }

            // Read under the same lock that the workers use to set the flag.
            lock (_mutex)
            {
                if (_failedWithDeviceError)
                {
                    _log.Failure("Test execution aborted due to failed test run.");
                }
            }
        }

        /// <summary>
        /// One queued unit of work: a test delegate, its configuration and the index into that
        /// configuration's Udids.
        /// </summary>
        class AppiumTestCase
        {
            public AppiumTest Test;
            public AppiumSelfTestCaseConfiguration Config;
            public string Name;
            public int DeviceIndex;

            /// <summary>
            /// Restarted at the start of each iteration, so ElapsedTime measures only the current
            /// iteration.
            /// </summary>
            private readonly Stopwatch _startTime = new Stopwatch();

            public TimeSpan ElapsedTime
            {
                get { return _startTime.Elapsed; }
            }

            public void StartTimer()
            {
                _startTime.Restart();
            }
        }

        /// <summary>
        /// Points log files at the run's output folder and turns the UDP trace listener off.
        /// </summary>
        private class LoggingOptions : ILoggingOptions
        {
            private readonly string _basePath;
            private readonly bool _trace;

            public LoggingOptions(string basePath, bool trace)
            {
                _basePath = basePath;
                _trace = trace;
            }

            public bool IsTraceEnabled { get { return _trace; } }
            public bool IsUdpTraceListenerEnabled { get { return false; } }
            public string GetLogFileBasePath(string name)
            {
                return Path.Combine(_basePath, name);
            }
        }

        /// <summary>
        /// Runs all iterations of one case. In Continue mode each failure is logged and the next
        /// iteration runs. In other modes the first failure is rethrown to the outer catch, which
        /// ends this case's remaining iterations and decides whether to shut everything down.
        /// </summary>
        private async Task ExecuteTestCase(AppiumTestCase testCase)
        {
            string displayName = null;
            // Stays completed unless a failure capture starts, so the await at the end is always
            // valid.
            var logCapture = Tasks.Completed;

            try
            {
                for (int i = 0; i < _config.Iterations; i++)
                {
                    testCase.StartTimer();

                    var udid = UdidForTest(testCase.Name, testCase.DeviceIndex);

                    // Example: "android-native[abc][2]" is iteration 2 on device abc, and "any"
                    // appears when no udid is configured at that index.
                    displayName = $"{testCase.Name}[{udid ?? "any"}][{i}]";

                    _log.Info($"Starting test {displayName}");

                    // Linking to _cts lets a global shutdown cancel the test, while the timeout
                    // set below only affects this test.
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        try
                        {
                            // The timeout applies to each iteration separately, because a new
                            // linked source is made for every pass.
                            cts.CancelAfter(TimeSpan.FromSeconds(_config.TestTimeoutSeconds));

                            await testCase.Test(testCase.Config, testCase.DeviceIndex, cts.Token);

                            _log.Success($"{displayName} passed ({testCase.ElapsedTime} elapsed).");
                        }
                        catch (Exception ex)
                        {
                            // Turns a bare cancellation into a message that says why, and
                            // StopOnMessage matching later checks that message.
                            ex = WrapCancelException(ex, cts.Token);

                            if (_config.ErrorMode == AppiumSelfTestErrorMode.Continue)
                            {
                                _log.Failure(displayName, ex);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also runs for failures outside a test body; in that case displayName
                // is still null if no iteration had started.
                _log.Failure(displayName, ex);

                lock (_mutex)
                {
                    bool shouldShutDown = false;

                    switch (_config.ErrorMode)
                    {
                        case AppiumSelfTestErrorMode.StopAll:
                            shouldShutDown = true;
                            break;
                        // A failure whose message lacks StopMessage ends only this case; other
                        // workers keep running.
                        case AppiumSelfTestErrorMode.StopOnMessage:
                            shouldShutDown = ex.Message.Contains(_config.StopMessage);
                            break;
                    }

                    // A failure that shuts everything down gets no failure capture, since
                    // cancelling _cts follows.
                    if (_config.LogCaptureOnError && !shouldShutDown)
                    {
                        logCapture = SystemLogCapture("Failure");
                    }

                    if (shouldShutDown)
                    {
                        _failedWithDeviceError = true;

                        // Every running test's linked token is cancelled. Queued cases are still
                        // dequeued, but their linked tokens start out cancelled.
                        _cts.CancelSilently(false);
                    }
                }
            }

            // Awaited outside the lock so that other workers are not blocked while logs are
            // captured.
            await logCapture;
        }

        /// <summary>
        /// Only TaskCanceledException is rewrapped; other exceptions pass through unchanged. The
        /// global source is checked first because cancelling it also cancels the linked test token,
        /// and a global abort should not be reported as a timeout.
        /// </summary>
        private Exception WrapCancelException(Exception ex, CancellationToken testCancel)
        {
            if (!(ex is TaskCanceledException))
                return ex;

            if (_cts.IsCancellationRequested)
                return new Exception("The test was canceled because all tests were aborted.", ex);

            if (testCancel.IsCancellationRequested)
                return new Exception($"The test was canceled because the timeout of {_config.TestTimeoutSeconds} seconds elapsed.", ex);

            return new Exception("Unexpected task cancellation.", ex);
        }

        /// <summary>
        /// Builds the session capabilities in three layers, each overriding the one before: fixed
        /// account and session settings, then the test's own values, then the configuration's
        /// Capabilities. For example, a "udid" in the configuration replaces the one that the test
        /// set.
        /// </summary>
        private Dictionary<string, object> GetCapabilities(string apiKey, Dictionary<string, object> capabilities)
        {
            var capabilitiesFinal = new Dictionary<string, object>
            {
                {"deviceConnectUserName", _userName},
                {"deviceConnectApiKey", apiKey},
                {"deviceConnectIgnoreSession", "true"},
                {"showXcodeLog", "true"}
            };
            if (capabilities != null)
            {
                foreach (var kv in capabilities)
                {
                    capabilitiesFinal[kv.Key] = kv.Value;
                }
            }
            if (_config.Capabilities != null)
            {
                foreach (var kv in _config.Capabilities)
                {
                    capabilitiesFinal[kv.Key] = kv.Value;
                }
            }
            return capabilitiesFinal;
        }

        private Task SystemLogCapture(string reason)
        {
            return _log.SystemLogCapture(_testedDevices, _outputPath, reason, _hub);
        }

        /// <summary>
        /// Picks the latest enabled application for the OS whose identifier equals the case's
        /// Application, and throws if none matches.
        /// </summary>
        private IApplication GetApplication(AppiumSelfTestCaseConfiguration caseConfig, DeviceOperatingSystem os)
        {
            var app = _applications.OrderByLatestFirst().FirstOrDefault(t => t.Enabled && t.OperatingSystem == os && t.ApplicationIdentifier == caseConfig.Application);

            if (app == null)
                throw new Exception($"Unable to locate a program for {os}.");

            return app;
        }

        /// <summary>
        /// Returns a test that opens a browser session on the device at the given index. Unlike
        /// native tests, it sets a 30-second implicit timeout and passes
        /// DeviceOperatingSystem.Browser to the scenario.
        /// </summary>
        private AppiumTest TestWeb(string testName, string browserName, string automationName, AppiumScenario scenario)
        {
            return async (caseConfig, index, cancel) =>
            {
                var capabilities = new Dictionary<string, object> {{"browserName", browserName}, { "udid", UdidForTest(testName, index) } };

                // A null automation name leaves the server's default automation in use.
                if (automationName != null)
                    capabilities["automationName"] = automationName;

                using (var driver = new AppiumClient(_host, "/Appium", GetCapabilities(_apiKey, capabilities), cancel))
                {
                    try
                    {
                        await driver.Initialized;

                        await driver.SetImplicitTimeout(TimeSpan.FromSeconds(30), cancel);

                        return await scenario(driver, DeviceOperatingSystem.Browser, cancel);
                    }
                    finally
                    {
                        await driver.Close(cancel);
                    }
                }
            };
        }

        /// <summary>
        /// Returns a test that resolves the application for the OS and starts it by bundle
        /// identifier on the device at the given index.
        /// </summary>
        private AppiumTest TestNative(string testName, DeviceOperatingSystem os, string automationName, AppiumScenario scenario)
        {
            return async (caseConfig, index, cancel) =>
            {
                var app = GetApplication(caseConfig, os);

                var capabilities = new Dictionary<string, object> { { "bundleId", app.ApplicationIdentifier }, { "udid", UdidForTest(testName, index) } };

                if (automationName != null)
                    capabilities["automationName"] = automationName;

                using (var driver = new AppiumClient(_host, "/Appium", GetCapabilities(_apiKey, capabilities), cancel))
                {
                    try
                    {
                        await driver.Initialized;

                        return await scenario(driver, os, cancel);
                    }
                    finally
                    {
                        await driver.Close(cancel);
                    }
                }
            };
        }

        /// <summary>
        /// Opens a separate session for each configured activity and saves one screenshot per
        /// activity. Files are named only by the activity, so another iteration or device writes
        /// over the same file. The returned dictionary is always empty.
        /// </summary>
        private async Task<Dictionary<string, object>> TestAndroidActivities(AppiumSelfTestCaseConfiguration caseConfig, int index, CancellationToken cancel)
        {
            var app = GetApplication(caseConfig, DeviceOperatingSystem.Android);

            // Keeps the text before the first '/'; "pkg/Main" gives "pkg", and an identifier
            // without a slash is used whole.
            var package = app.ApplicationIdentifier.Split('/')[0];

            foreach (var activity in caseConfig.Activities)
            {
                var capabilities = new Dictionary<string, object> { { "appPackage", package }, { "appActivity", activity }, { "udid", UdidForTest("android-activities", index) } };

                using (var driver = new AppiumClient(_host, "/Appium", GetCapabilities(_apiKey, capabilities), cancel))
                {
                    await driver.Initialized;

                    var bytes = await driver.Screenshot(cancel);

                    File.WriteAllBytes(Path.Combine(_outputPath, $"{activity}.png"), bytes);
                }
            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// A test gets the case configuration, the device index into its Udids and a cancellation
        /// token, and returns a result dictionary.
        /// </summary>
        delegate Task<Dictionary<string, object>> AppiumTest(AppiumSelfTestCaseConfiguration caseConfig, int index, CancellationToken cancel);
        delegate Task<Dictionary<string, object>> AppiumScenario(AppiumClient client, DeviceOperatingSystem os, CancellationToken cancel);

        /// <summary>
        /// Returns null when the test name is not configured or the index is past the end of its
        /// Udids; Run uses this null to stop queuing indexes.
        /// </summary>
        private string UdidForTest(string testName, int index)
        {
            AppiumSelfTestCaseConfiguration testConfig;
            if (_config.TestCases.TryGetValue(testName, out testConfig))
            {
                if (index >= testConfig.Udids.Count)
                    return null;

                return testConfig.Udids[index];
            }
            return null;
        }

        private static async Task<Dictionary<string, object>> ScenarioTrivialNative(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            // Waits two seconds before querying the device.
            await Task.Delay(2000, cancel);
            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }

        private async Task<Dictionary<string, object>> ScenarioTrivialWeb(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            await driver.Navigate("http://www.google.com", cancel);
            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }

        /// <summary>
        /// Opens the button test screen and checks tap counters and enabled state, then goes back
        /// so that the screen it started from is shown again. ScenarioLongNative depends on this
        /// return to repeat the scenario.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioMediumNative(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            var view = await driver.QueryByText("MobiButton Tests", cancel);

            await view.Click(cancel);

            var button1 = await driver.QueryByText("Button 1", cancel);

            var button2 = await driver.QueryByText("Button 2", cancel);

            // Both counters must read zero on entry, and the check below requires exactly two
            // matches.
            var buttonTapCounts = await driver.QueryAllByText("Tap Count: 0", cancel);

            var resetTapCounts = await driver.QueryByText("Reset tap counts", cancel);

            var showAlert = await driver.QueryByText("Show Alert", cancel);

            var toggleEnabled = await driver.QueryByText("Disable Enable", cancel);

            if (buttonTapCounts.Length != 2)
                throw new ArgumentOutOfRangeException(nameof(buttonTapCounts), buttonTapCounts.Length, "Unable to locate button tap counts.");

            // Assumes the query returns the counters in the same order as the buttons.
            var button1TapCount = buttonTapCounts[0];

            var button2TapCount = buttonTapCounts[1];

            await button1.Click(cancel);

            await button1TapCount.AssertText("Tap Count: 1", cancel);

            await button2TapCount.AssertText("Tap Count: 0", cancel);

            await button2.Click(cancel);

            await button2.Click(cancel);

            await button1TapCount.AssertText("Tap Count: 1", cancel);

            await button2TapCount.AssertText("Tap Count: 2", cancel);

            await button1.Click(cancel);

            await button1TapCount.AssertText("Tap Count: 2", cancel);

            await button2TapCount.AssertText("Tap Count: 2", cancel);

            await resetTapCounts.Click(cancel);

            await button1TapCount.AssertText("Tap Count: 0", cancel);

            await button2TapCount.AssertText("Tap Count: 0", cancel);

            await button1.AssertIsEnabled(true, cancel);

            await button2.AssertIsEnabled(true, cancel);

            await toggleEnabled.Click(cancel);

            // Gives the UI time to apply the toggle before the disabled state is checked.
            await Task.Delay(5000, cancel);

            await button1.AssertIsEnabled(false, cancel);

            await button2.AssertIsEnabled(false, cancel);

            await PressBackButton(driver, os, cancel);

            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }

        /// <summary>
        /// Android uses the hardware back key; any other OS value looks for an element with the
        /// text "Back" and taps it.
        /// </summary>
        private static async Task PressBackButton(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            if (os == DeviceOperatingSystem.Android)
            {
                await driver.PressKeyCode(AndroidKeyCode.Back, cancel);
            }
            else
            {
                var back = await driver.QueryByText("Back", cancel);

                await back.Click(cancel);
            }
        }

        /// <summary>
        /// Follows a link to the scrolling test page, checks the page heading and saves a
        /// screenshot.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioMediumWeb(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            await driver.Navigate("http://qa-content.example", cancel);

            var scrollingTests = await driver.Query("xpath", "//a[@id='scrolling-tests']", cancel);

            await scrollingTests.Click(cancel);

            var onScrollingTestsPage = await driver.Query("xpath", "//h1[text()='Scrolling Tests']", cancel);

            if (onScrollingTestsPage == null)
                throw new Exception("Did not arrive at the right page.");

            var screenshotBytes = await driver.Screenshot(cancel);
            // Interlocked keeps the numbers unique across concurrent workers; the first screenshot
            // is screen1.png.
            int screenId = Interlocked.Increment(ref _nextScreenId);
            File.WriteAllBytes(Path.Combine(_outputPath, $"screen{screenId}.png"), screenshotBytes);

            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }

        /// <summary>
        /// Repeats the medium scenario 50 times on one session. Only the final query's result is
        /// returned; the results from each pass are discarded.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioLongNative(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            for (int i = 0; i < 50; i++)
                await ScenarioMediumNative(driver, os, cancel);

            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }

        /// <summary>
        /// Same pattern as ScenarioLongNative, with each pass adding one numbered screenshot.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioLongWeb(AppiumClient driver, DeviceOperatingSystem os, CancellationToken cancel)
        {
            for (int i = 0; i < 50; i++)
                await ScenarioMediumWeb(driver, os, cancel);

            return await driver.ExecuteScript<Dictionary<string, object>>("ml:device", cancel);
        }
    }
}
