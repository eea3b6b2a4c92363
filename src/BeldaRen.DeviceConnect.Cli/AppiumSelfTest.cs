using BeldaRen.AirStream.Configuration;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Framework.Threading;
using BeldaRen.AirStream.Framework.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Collections;
using BeldaRen.AirStream.Framework.Serialization;
using BeldaRen.AirStream.Gateway.Protocol;

namespace BeldaRen.DeviceConnect.Cli
{
    public class AppiumSelfTestCaseConfiguration
    {
        [JsonProperty("application")]
        public string Application { get; set; }

        [JsonProperty("udids")]
        public List<string> Udids { get; set; } = new List<string>();

        [JsonProperty("activities")]
        public List<string> Activities { get; set; } = new List<string>();
    }

    public class AppiumSelfTestConfiguration
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "AppiumSelfTest";

        [JsonProperty("verbose")]
        public bool Verbose { get; set; }

        [JsonProperty("errorMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AppiumSelfTestErrorMode ErrorMode { get; set; } = AppiumSelfTestErrorMode.StopDevice;

        [JsonProperty("logCaptureMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AppiumSelfTestLogCaptureMode LogCaptureMode { get; set; }

        [JsonProperty("logCaptureOnError")]
        public bool LogCaptureOnError { get; set; } = true;

        [JsonProperty("logCaptureInterval")]
        public TimeSpan? LogCaptureInterval { get; set; }

        /// <summary>
        /// Number of iterations to run per device.
        /// </summary>
        [JsonProperty("iterations")]
        public int Iterations { get; set; } = 1;

        /// <summary>
        /// Degree of concurrency to run test on each device.
        /// </summary>
        [JsonProperty("concurrency")]
        public int Concurrency { get; set; } = 1;

        /// <summary>
        /// The matched message that indicates the appium instance is complete and ready to be terminated.
        /// </summary>
        [JsonProperty("stopMessage")]
        public string StopMessage { get; set; }

        /// <summary>
        /// Maximum number of lines of an error's output to show in the console. Remaining lines are cropped and
        /// noted as being cropped. Defaults to 10.
        /// </summary>
        [JsonProperty("maxErrorLines")]
        public int MaxErrorLines { get; set; } = 10;

        /// <summary>
        /// Configures timeout for each device's test process.
        /// </summary>
        [JsonProperty("testTimeoutSeconds")]
        public int TestTimeoutSeconds { get; set; } = 600;

        /// <summary>
        /// Capabilities can be set via JSON configuration. Run 'mldc devices capabilities' to get the exact settings to
        /// use to tweak a test case.
        /// </summary>
        [JsonProperty("capabilities")]
        public Dictionary<string, object> Capabilities { get; set; }

        /// <summary>
        /// Test cases, each of which specify an application, a set of udids and an optional set of activities (defaults to
        /// main activity). Cases are run sequentially.
        /// </summary>
        [JsonProperty("testCases")]
        public Dictionary<string, AppiumSelfTestCaseConfiguration> TestCases { get; set; } = new Dictionary<string, AppiumSelfTestCaseConfiguration>();

        /// <summary>
        /// Configures output path template. Supported vars are:
        ///
        /// name - The name of the configuration or test (if set).
        /// date - The current date and time.
        /// </summary>
        [JsonProperty("outputPathTemplate")]
        public string OutputPathTemplate { get; set; } = "SelfTestOutput-{name}-{date}";

        /// <summary>
        /// Enables trace to catch unhandled exceptions on background threads. Specifying this false increases
        /// performance slightly at the cost of not catching unhandled exceptions on background threads.
        /// </summary>
        [JsonProperty("trace")]
        public bool Trace { get; set; }

        /// <summary>
        /// Provides a list of flags and key/value pairs for overriding values in the file.
        ///
        /// iterations<int> - can be specified as: iterations=10
        /// concurrency<int> - can be specified as: concurrency=1
        /// config<string> - can be specified as: config=foo.json
        /// maxerrorlines<int> - can be specified as: maxerrorlines=10
        /// udid-<app> - map's 'app' back to 'udid' - For example: udid-app/bin/Debug/mldc=069cc1db98a14fc99be18fe75542bcd5e7992cfa
        /// verbose - specifies 'verbose'
        /// </summary>
        public static AppiumSelfTestConfiguration Parse(string options)
        {
            // Flags form a set, so an option repeated verbatim counts once. A repeated "udid-x=y"
            // adds that udid only once.
            var flags = new HashSet<string>((options ?? "").Split(','));

            // If this is non-null, deserialize that from the file; the other options override its values.
            var configFile = GetOptionString(flags, "config");
            var config = configFile != null ? Json.Deserialize<AppiumSelfTestConfiguration>(File.ReadAllText(configFile)) : new AppiumSelfTestConfiguration();

            // Extract any key/value pairs that are in the form "udid-<app>" and map it back to udid in the initial parse.
            var udids = flags.Where(f => f.StartsWith("udid-")).Select(u => u.Split('=')).ToArray();

            config.Iterations = GetOptionInt32(flags, "iterations", config.Iterations);
            config.Concurrency = GetOptionInt32(flags, "concurrency", config.Concurrency);
            // OR keeps a true from the config file when the flag is absent; the flag can only turn
            // verbose on.
            config.Verbose |= flags.Contains("verbose");
            config.MaxErrorLines = GetOptionInt32(flags, "maxerrorlines", config.MaxErrorLines);

            foreach (var kv in udids)
            {
                // Replace strips every "udid-" in the key, not only the prefix.
                var app = kv[0].Replace("udid-", "");

                // Only the text between the first and second '=' is taken. A key with no '=' adds
                // no udid.
                config.TestCases.Activate(app).Udids.AddRange(kv.Skip(1).Take(1));
            }

            return config;
        }

        /// <summary>
        /// The value must contain no '='. "config=a=b" splits into three parts and yields null, so
        /// the default is kept.
        /// </summary>
        private static string GetOptionString(HashSet<string> flags, string name) => flags.Where(f => f.StartsWith($"{name}=")).Select(f => f.Split('=')).Select(c => c.Length == 2 ? c[1] : null).FirstOrDefault();

        private static int GetOptionInt32(HashSet<string> flags, string name, int defaultValue)
        {
            var value = GetOptionString(flags, name);

            if (value == null)
            {
                return defaultValue;
            }

            // int.Parse throws FormatException on a non-numeric value such as "iterations=ten".
            return int.Parse(value);
        }
    }

    public class AppiumSelfTesterLog
    {
        private readonly ILogger _log;
        private readonly AppiumSelfTestConfiguration _config;
        private readonly object _colorSync = new object();
        private readonly Stopwatch _timer = new Stopwatch();
        private int _systemCaptureCounter;

        public AppiumSelfTesterLog(ILogger log, AppiumSelfTestConfiguration config)
        {
            _log = log;
            _config = config;

            _timer.Start();
        }

        /// <summary>
        /// Hours come from TotalHours, so a run past a day keeps counting: 26h 3m 5s 7ms gives
        /// "26:03:05.007".
        /// </summary>
        private string Timestamp(TimeSpan elapsed) => $"{(int) elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}.{elapsed.Milliseconds:D3}";

        /// <summary>
        /// Colons cannot appear in Windows file names, so "01:02:03.004" becomes "01-02-03.004".
        /// </summary>
        private string FilenameTimestamp(TimeSpan elapsed) => Timestamp(elapsed).Replace(':', '-');

        /// <summary>
        /// Updates console with timestamp only, and canonical logging
        /// </summary>
        public void Info(string s)
        {
            _log.Info(s);

            // The lock keeps lines from concurrent workers from interleaving with coloured output.
            lock (_colorSync)
            {
                Console.WriteLine($"  {Timestamp(_timer.Elapsed)} {s}");
            }
        }

        /// <summary>
        /// Appends a green check and timestamp to the console and log, then continues on the same line in white.
        /// </summary>
        public void Success(string s)
        {
            var timestamp = Timestamp(_timer.Elapsed);

            lock (_colorSync)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write("✓");
                Console.ResetColor();
                Console.WriteLine(" " + timestamp + " " + s);
            }

            _log.Info(s);
        }

        /// <summary>
        /// Appends a red X and timestamp to the console and log, then continues on the same line.
        /// </summary>
        /// <param name="msg">Message to report as failure.</param>
        public void Failure(string msg)
        {
            var timestamp = Timestamp(_timer.Elapsed);

            // Split into lines, and respect maximum lines as specified at the command-line level.
            var lines = msg.Split('\n');
            // With 25 lines and MaxErrorLines 10, ten lines are printed and then the truncation
            // marker.
            var count = Math.Min(_config.MaxErrorLines, lines.Length);

            lock (_colorSync)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write("✗");
                Console.ResetColor();

                for (var i = 0; i < count; i++)
                {
                    // Continuation lines are indented to sit under the timestamp of the first
                    // line.
                    Console.WriteLine(i == 0 ? $" {timestamp} {lines[i]}" : $"    {lines[i]}");
                }

                if (lines.Length > count)
                {
                    Console.WriteLine("    [Output Truncated]");
                }
            }

            _log.Error(msg);
        }

        public void Failure(string testName, Exception ex)
        {
            var msg = _config.Verbose ? ex.ToString() : ex.Message;

            // A multi-line message (verbose stack trace) starts on its own line after "failed:".
            Failure(msg.Contains("\n") ? $"{testName} failed: \n{msg}" : $"{testName} failed: {msg}");

            _log.Error(ex, msg);
        }

        public async Task SystemLogCapture(IDevice[] devices, string baseDir, string reason, IAirStreamHubService hub)
        {
            var captureIndex = Interlocked.Increment(ref _systemCaptureCounter);

            // Output log captures to a subdirectory of the configured log output. 
            var path = Path.Combine(baseDir, $"Logs-{captureIndex:D4}-{reason}-{FilenameTimestamp(_timer.Elapsed)}");

            // Both sets of requests are issued before either is awaited. ToDictionary throws
            // ArgumentException if two devices share a VendorUniqueIdentifier.
            var deviceLogs = devices.ToDictionary(t => t.VendorUniqueIdentifier, t => hub.GetLogBuffer(t.Id));
            var appiumLogs = devices.ToDictionary(t => t.VendorUniqueIdentifier, t => hub.AppiumGetLogBuffer(t.Id));

            // Prepare directory in whatever form it takes (local or remote).
            Directory.CreateDirectory(path);

            // Fetch all the logs in parallel, we'll write sequentially so that if they all fail at least they're in
            // order in the log.

            try
            {
                // WhenAll throws on the first faulted or cancelled fetch. It is swallowed so that
                // every device still gets a file describing its own task's outcome.
                await Task.WhenAll(deviceLogs.Values);
            }
            catch
            {
            }

            foreach (var kv in deviceLogs)
            {
                WriteTaskOutput(Path.Combine(path, $"{AirStreamPath.CleanFilename(kv.Key)}.log"), kv.Value, t => t.SafeResult().Data);
            }

            // Now store the logs from appium.
            try
            {
                await Task.WhenAll(appiumLogs.Values);
            }
            catch
            {
            }

            foreach (var kv in appiumLogs)
            {
                WriteTaskOutput(Path.Combine(path, $"{AirStreamPath.CleanFilename(kv.Key)}-appium.log"), kv.Value, t => t.SafeResult());
            }
        }

        private static void WriteTaskOutput<T>(string file, Task<T> task, Func<Task<T>, string> get)
        {
            switch (task.Status)
            {
                case TaskStatus.Canceled:
                    File.WriteAllText(file, "Task cancelled.");
                    break;

                case TaskStatus.Faulted:
                    var message = $"Faulted:\n{task.Exception}";

                    File.WriteAllText(file, message);
                    break;

                // Only reached after WhenAll has finished, so the task here has run to completion.
                default:
                    var json = get(task);

                    File.WriteAllText(file, json);
                    break;
            }
        }

        /// <summary>
        /// Round-trip "O" format with colons removed, so the value can be used in a path.
        /// </summary>
        public static string FormatDateTime(DateTime dt) => dt.ToString("O").Replace(":", "");
    }
}
