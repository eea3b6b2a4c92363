/*
 * Runs named browser-automation tests against iOS and Android devices and writes logs and captured
 * device system logs into a per-run output directory. The constructor pairs each of six test names
 * with an operating system and a scenario. Run enqueues one case per configured device slot for
 * each test named in the configuration, and `Concurrency` worker tasks drain that shared queue,
 * each running a case for `Iterations` rounds under a per-round timeout. The error mode decides
 * whether a failure only ends its case or cancels the shared token source, which aborts every
 * running and remaining case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Configuration;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Diagnostics;
using BeldaRen.AirStream.Framework.Serialization;
using BeldaRen.AirStream.Framework.Threading;
using BeldaRen.AirStream.Hub.Protocol;
using NodaTime.Text;

namespace BeldaRen.DeviceConnect.Cli
{
    public class NativeBrowserSelfTester : IDisposable
    {
        private readonly DeviceConnectApi _api;
        private readonly NativeBrowserSelfTestConfiguration _config;
        /// <summary>
        /// Keyed by test name; `Run` only schedules entries whose key also appears in the
        /// configuration's `TestCases`.
        /// </summary>
        private readonly Dictionary<string, NativeBrowserTest> _tests = new Dictionary<string, NativeBrowserTest>();
        private readonly NativeBrowserSelfTesterLog _log;
        private readonly IAirStreamHubService _hub;
        private readonly string _host;
        private readonly IDevice[] _devices;
        private readonly DateTime _startTime;
        private readonly string _outputPath;
        /// <summary>
        /// Written by worker tasks and read by `Run`, always under `_mutex`.
        /// </summary>
        private bool _failedWithDeviceError;
        private readonly IDevice[] _testedDevices;

        /// <summary>
        /// Shared cancellation for the whole run: it is linked into every per-round token and stops
        /// the interval log capture loop. It is canceled by `Dispose` or by a stopping failure.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Serializes failure handling across workers and guards `_failedWithDeviceError`.
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// Supplies `StandardLogging` with the run's output directory as the log base path and the
        /// trace setting, with the UDP trace listener turned off.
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

            public bool IsTraceEnabled
            {
                get { return _trace; }
            }

            public bool IsUdpTraceListenerEnabled
            {
                get { return false; }
            }

            public string GetLogFileBasePath(string name)
            {
                return Path.Combine(_basePath, name);
            }
        }

        public NativeBrowserSelfTester(DeviceConnectApi api, NativeBrowserSelfTestConfiguration config, string host)
        {
            _api = api;
            _hub = _api.Hub;
            _config = config;
            _host = host;

            _devices = _api.GetAllDevices();

            _tests.Add("ios-document", Test("ios-document", DeviceOperatingSystem.Ios, ScenarioDocument));
            _tests.Add("ios-inventory", Test("ios-inventory", DeviceOperatingSystem.Ios, ScenarioInventory));
            _tests.Add("ios-inventory-repeat", Test("ios-inventory-repeat", DeviceOperatingSystem.Ios, ScenarioInventoryRepeat));
            _tests.Add("android-document", Test("android-document", DeviceOperatingSystem.Android, ScenarioDocument));
            _tests.Add("android-inventory", Test("android-inventory", DeviceOperatingSystem.Android, ScenarioInventory));
            _tests.Add("android-inventory-repeat", Test("android-inventory-repeat", DeviceOperatingSystem.Android, ScenarioInventoryRepeat));

            _startTime = DateTime.UtcNow;

            // The template is expanded with the configured name and the formatted start time, so
            // each run gets its own directory. That directory must exist before logging is
            // initialized, because log files are placed in it.
            _outputPath = _config.OutputPathTemplate.Expand(new Dictionary<string, string>()
            {
                {"name", _config.Name},
                {"date", NativeBrowserSelfTesterLog.FormatDateTime(_startTime)},
            });
            Directory.CreateDirectory(_outputPath);

            StandardLogging.Initialize("SelfTest", new LoggingOptions(_outputPath, _config.Verbose));
            _log = new NativeBrowserSelfTesterLog(NLog.LogManager.GetCurrentClassLogger(), _config);

            NativeBrowserTestClient.Trace = _config.Trace;

            // Checked after logging is set up so that the failure also reaches the log before the
            // exception is thrown.
            if (config.ErrorMode == NativeBrowserSelfTestErrorMode.StopOnMessage && config.StopMessage == null)
            {
                _log.Failure("StopMessage must be specified with ErrorMode StopOnMessage");
                throw new ArgumentNullException("StopMessage");
            }

            // Only devices whose UDID is listed by some test case are kept. A case that names no
            // UDID picks a device at run time, and that device is not part of the system log
            // captures.
            _testedDevices = _devices.Where(t => _config.TestCases.Any(q => q.Value.Udids.Any(w => w == t.VendorUniqueIdentifier))).ToArray();
        }   

        public NativeBrowserSelfTester(DeviceConnectApi api, string config, string host) : this(api, NativeBrowserSelfTestConfiguration.Parse(config), host)
        {
        }

        /// <summary>
        /// A scenario receives an already initialized client for one device and the URIs to visit.
        /// </summary>
        delegate Task<Dictionary<string, object>> NativeBrowserScenario(NativeBrowserTestClient client, List<string> uris, CancellationToken cancel);

        /// <summary>
        /// A test receives the index into its case's UDID list and resolves and retains the device
        /// itself.
        /// </summary>
        delegate Task<Dictionary<string, object>> NativeBrowserTest(NativeBrowserSelfTestCaseConfiguration caseConfig, int index, CancellationToken cancel);

        public void Dispose()
        {
            Disposal.Cancel(ref _cts);
        }

        /// <summary>
        /// One queued unit of work: a test, its configuration and the slot in its `Udids` list.
        /// </summary>
        private class NativeBrowserTestCase
        {
            public NativeBrowserTest Test;
            public NativeBrowserSelfTestCaseConfiguration Config;
            public string Name;
            public int DeviceIndex;
        }

        public async Task Run()
        {
            var queue = new ConcurrentQueue<NativeBrowserTestCase>();

            var workers = new List<Task>();

            // Null means no periodic capture.
            var captureInterval = _config.LogCaptureInterval;

            _log.Info(string.Format("Current time: {0}", DateTime.Now));
            _log.Info(string.Format("Output path: {0}", _outputPath));
            _log.Info(string.Format("Starting self-test with {0} worker(s) and {1} test iteration(s).", _config.Concurrency, _config.Iterations));
            _log.Info(string.Format("Configuration json: \n{0}", Json.SerializePretty(_config)));

            if (captureInterval != null)
            {
                var cancel = _cts.Token;
                // The loop ends only when `_cts` is canceled, because `Task.Delay` then throws.
                // This can outlive `Run` until `Dispose` is called.
                Task.Factory.StartNew(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(captureInterval.Value, cancel);
                        await SystemLogCapture("Interval");
                    }
                }).Unwrap().Forget();
            }

            // Only `BeforeAndAfter` captures before the tests start; `After` captures only at the
            // end.
            switch (_config.LogCaptureMode)
            {
                case NativeBrowserSelfTestLogCaptureMode.BeforeAndAfter:
                    _log.Info("Capturing system logs.");
                    await SystemLogCapture("Before");
                    break;
            }

            foreach (var kvp in _tests)
            {
                if (_config.TestCases.ContainsKey(kvp.Key))
                {
                    int index = 0;
                    // The do-while always enqueues slot 0, so a case with an empty `Udids` list
                    // still runs once on any available device. With `Udids` `["a","b"]`, slots 0
                    // and 1 are queued, and slot 2 returns null, which stops the loop.
                    do
                    {
                        queue.Enqueue(new NativeBrowserTestCase() { DeviceIndex = index++, Config = _config.TestCases[kvp.Key], Name = kvp.Key, Test = kvp.Value });
                    }
                    while (UdidForTest(kvp.Key, index) != null);
                }
            }

            // Workers pull from the shared queue until it is empty, so at most `Concurrency` cases
            // run at once. A concurrency of zero runs no tests.
            for (int i = 0; i < _config.Concurrency; i++)
            {
                workers.Add(Task.Run(async () =>
                {
                    NativeBrowserTestCase testCase;
                    while (queue.TryDequeue(out testCase))
                    {
                        await ExecuteTestCase(testCase);
                    }
                }));                
            }

            await Task.WhenAll(workers.ToArray());

            _log.Info("All tests have completed.");

            switch (_config.LogCaptureMode)
            {
                case NativeBrowserSelfTestLogCaptureMode.BeforeAndAfter:
                case NativeBrowserSelfTestLogCaptureMode.After:
                    _log.Info("Capturing system logs.");
                    await SystemLogCapture("After");
                    break;
            }

            // Workers have finished by now, but the lock keeps the read consistent with the writes
            // made under it.
            lock (_mutex)
            {
                if (_failedWithDeviceError)
                {
                    _log.Failure("Test execution aborted due to failed test run.");
                }
            }
        }

        private async Task ExecuteTestCase(NativeBrowserTestCase testCase)
        {
            // Counts completed rounds. In `Continue` mode a failed round still counts, so all
            // `Iterations` rounds are attempted.
            int i = 0;

            // Kept outside the loop so the outer handler can name the round that failed. It is
            // still null if the failure happens before the first round starts.
            string displayName = null;

            // Starts as an already completed task, so the final await is a no-op unless a failure
            // capture was started.
            var logCapture = Tasks.Completed;

            try
            {
                while (i < _config.Iterations)
                {
                    var udid = UdidForTest(testCase.Name, testCase.DeviceIndex);

                    displayName = string.Format("{0}[{1}][{2}]", testCase.Name, udid ?? "any", i);

                    _log.Info(string.Format("Starting test {0}", displayName));

                    // Each round gets a fresh linked source, so the timeout covers only this round
                    // while a global abort still cancels it.
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        try
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(_config.TestTimeoutSeconds));

                            await testCase.Test(testCase.Config, testCase.DeviceIndex, cts.Token);

                            _log.Success(string.Format("{0} passed.", displayName));
                        }
                        catch (Exception exception)
                        {
                            // Turns a bare cancellation into a message that says whether a timeout
                            // or a global abort caused it.
                            var wrappedException = WrapCancelException(exception, cts.Token);

                            if (_config.ErrorMode == NativeBrowserSelfTestErrorMode.Continue)
                            {
                                _log.Failure(displayName, wrappedException);
                            }
                            else
                            {
                                // Any mode other than `Continue` ends this case. The outer handler
                                // then decides whether the whole run stops.
                                throw wrappedException;
                            }
                        }
                    }

                    i++;
                }
            }
            catch (Exception exception)
            {
                _log.Failure(displayName, exception);

                lock (_mutex)
                {
                    // With `StopAll` every error stops the run. With `StopOnMessage` it stops only
                    // if the error message contains `StopMessage`. Any other mode ends just this
                    // case.
                    bool fail = false;

                    switch (_config.ErrorMode)
                    {
                        case NativeBrowserSelfTestErrorMode.StopAll:
                            {
                                fail = true;
                                break;
                            }

                        case NativeBrowserSelfTestErrorMode.StopOnMessage:
                            {
                                fail = exception.Message.Contains(_config.StopMessage);
                                break;
                            }
                    }

                    // The failure capture is skipped when the run is stopping, and only started
                    // here; it is awaited after the lock is released because C# forbids `await`
                    // inside a `lock`.
                    if (_config.LogCaptureOnError && !fail)
                    {
                        logCapture = SystemLogCapture("Failure");
                    }

                    if (fail)
                    {
                        _failedWithDeviceError = true;
                        // Cancels running rounds through their linked tokens. Cases still queued
                        // are dequeued afterwards and start with an already canceled token.
                        _cts.CancelSilently();
                    }
                }
            }

            await logCapture;
        }

        private Exception WrapCancelException(Exception ex, CancellationToken testCancel)
        {
            // Other exception types, including an `OperationCanceledException` that is not a
            // `TaskCanceledException`, pass through unchanged.
            if (!(ex is TaskCanceledException))
            {
                return ex;
            }

            // The global check comes first because canceling `_cts` also cancels the linked
            // per-round token, which would otherwise be reported as a timeout.
            if (_cts.IsCancellationRequested)
            {
                return new Exception("The test was canceled because all tests were aborted.", ex);
            }

            if (testCancel.IsCancellationRequested)
            {
                return new Exception(
                    string.Format("The test was canceled because the timeout of {0} seconds elapsed.",
                        _config.TestTimeoutSeconds), ex);
            }

            return new Exception("Unexpected task cancellation.", ex);
        }

        private Task SystemLogCapture(string reason)
        {
            // Captures only the devices explicitly listed in the configuration.
            return _log.SystemLogCapture(_testedDevices, _outputPath, reason, _hub);
        }

        /// <summary>
        /// Returns null when the test is not configured or the index is past the end of its list;
        /// the do-while in `Run` uses this to find the last slot.
        /// </summary>
        private string UdidForTest(string testName, int index)
        {
            NativeBrowserSelfTestCaseConfiguration config;
            if (_config.TestCases.TryGetValue(testName, out config))
            {
                if (index >= config.Udids.Count)
                {
                    return null;
                }

                return config.Udids[index];
            }

            return null;
        }

        /// <summary>
        /// Builds the closure stored in `_tests`. It finds the device, retains it, opens a client,
        /// waits for initialization, runs the scenario and finally releases the device.
        /// </summary>
        private NativeBrowserTest Test(string testName, DeviceOperatingSystem os, NativeBrowserScenario scenario)
        {
            return async (caseConfig, index, cancel) =>
            {
                var uris = caseConfig.Uris;

                var udid = UdidForTest(testName, index);

                // A case that names no device runs on any available device of its system.
                var device = _devices.FirstOrDefault(d => udid == null ? d.OperatingSystem == os && d.Enabled && d.Availability == DeviceAvailabilityStatus.Available : d.VendorUniqueIdentifier == udid);
                if (device == null)
                {
                    throw new Exception($"Unable to find device with UDID {udid}");
                }

                // When no UDID was configured, the chosen device's UDID is used from here on for
                // the client.
                udid = device.VendorUniqueIdentifier;

                var ticket = _api.RetainDevice(device);
                if ( ticket == null )
                {
                    throw new Exception($"Unable to retain device {udid}");
                }

                // The `using` sits inside the `try`, so the client is disposed before the device
                // is released, even when the scenario throws.
                try
                {
                    using (var driver = new NativeBrowserTestClient(_host, os, udid, ticket, cancel))
                    {
                        await driver.Initialized;
                        return await scenario(driver, uris, cancel);
                    }
                }
                finally
                {
                    _api.ReleaseDevice(device);
                }
            };
        }

        /// <summary>
        /// For each URI in order, it navigates, waits one second, then reads the document. The
        /// first failure logs the URI and rethrows, so later URIs are not visited.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioDocument(NativeBrowserTestClient driver, List<string> uris, CancellationToken cancel)
        {
            var results = new List<string>();

            foreach (var uri in uris)
            {
                try
                {
                    await driver.Navigate(uri, cancel);

                    // A fixed one-second pause between navigating and reading.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancel);

                    var doc = await driver.GetDocument(cancel);

                    results.Add(doc);
                }
                catch
                {
                    _log.Failure($"GetDocument failure for {uri}");
                    throw;
                }
            }

            return new Dictionary<string, object>()
            {
                { "document", results }
            };
        }

        /// <summary>
        /// Same navigate-and-wait flow as the document scenario, but it injects the inventory
        /// script before reading the inventory.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioInventory(NativeBrowserTestClient driver, List<string> uris, CancellationToken cancel)
        {
            var results = new List<string>();

            foreach (var uri in uris)
            {
                try
                {
                    await driver.Navigate(uri, cancel);

                    await Task.Delay(TimeSpan.FromSeconds(1), cancel);

                    await driver.InjectInventoryScript(cancel);

                    var result = await driver.GetInventory(cancel);

                    results.Add(result);
                }
                catch
                {
                    _log.Failure($"Inventory failure for {uri}");
                    throw;
                }
            }

            return new Dictionary<string, object>()
            {
                { "inventory", results }
            };
        }

        /// <summary>
        /// Like the inventory scenario, but it reads the inventory 100 times per URI and keeps only
        /// the last result.
        /// </summary>
        private async Task<Dictionary<string, object>> ScenarioInventoryRepeat(NativeBrowserTestClient driver, List<string> uris, CancellationToken cancel)
        {
            var results = new List<string>();

            foreach (var uri in uris)
            {
                try
                {
                    await driver.Navigate(uri, cancel);

                    await Task.Delay(TimeSpan.FromSeconds(1), cancel);

                    await driver.InjectInventoryScript(cancel);

                    string result = null;

                    // The repeated calls apply load to the device, and each call can be canceled
                    // by the round's token.
                    for (int i = 0; i < 100; i++)
                    {
                        result = await driver.GetInventory(cancel);
                    }

                    results.Add(result);
                }
                catch
                {
                    _log.Failure($"Inventory failure for {uri}");
                    throw;
                }
            }

            return new Dictionary<string, object>()
            {
                { "inventory", results }
            };
        }
    }
}
