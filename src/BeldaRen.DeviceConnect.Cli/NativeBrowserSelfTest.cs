/*
 * Holds the JSON-bound settings for a native browser self test, plus the output helper used while
 * it runs. Parse loads an optional JSON file named by a "config=" option. Comma-separated options
 * then override iterations, concurrency, verbosity and the error line limit, and add device ids to
 * named test cases. NativeBrowserSelfTesterLog stamps each message with the time since it was
 * created and writes it to the console under a lock, so a colored marker and its text stay
 * together when callers run concurrently. It also sends each message to the NLog logger, and saves
 * device log buffers fetched from the hub into numbered folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Async.IO;
using System.Net.Sockets;
using BeldaRen.AirStream.Hub.Protocol;
using NLog;
using System.Collections.Generic;
using BeldaRen.AirStream.Framework.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Framework.Threading;
using System.Diagnostics;
using Newtonsoft.Json.Converters;
using BeldaRen.AirStream.Framework.Collections;

namespace BeldaRen.DeviceConnect.Cli
{
    /// <summary>
    /// Udids starts as an empty list, so Parse can append device ids to a case that came with none.
    /// </summary>
    public class NativeBrowserSelfTestCaseConfiguration
    {
        [JsonProperty("uris")]
        public List<string> Uris { get; set; }

        [JsonProperty("application")]
        public string Application { get; set; }

        [JsonProperty("udids")]
        public List<string> Udids { get; set; } = new List<string>();

    }

    /// <summary>
    /// The initializers are the values Parse uses when no config file is given, for example one
    /// iteration with a concurrency of one.
    /// </summary>
    public class NativeBrowserSelfTestConfiguration
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "NativeBrowserSelfTest";

        /// <summary>
        /// StringEnumConverter reads and writes the enum by member name rather than by number.
        /// </summary>
        [JsonProperty("errorMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NativeBrowserSelfTestErrorMode ErrorMode { get; set; } = NativeBrowserSelfTestErrorMode.StopDevice;

        [JsonProperty("verbose")]
        public bool Verbose { get; set; }

        [JsonProperty("logCaptureOnError")]
        public bool LogCaptureOnError { get; set; } = true;

        [JsonProperty("logCaptureMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NativeBrowserSelfTestLogCaptureMode LogCaptureMode { get; set; }

        [JsonProperty("logCaptureInterval")]
        public TimeSpan? LogCaptureInterval { get; set; }

        [JsonProperty("iterations")]
        public int Iterations { get; set; } = 1;

        [JsonProperty("stopMessage")]
        public string StopMessage { get; set; }

        [JsonProperty("concurrency")]
        public int Concurrency { get; set; } = 1;

        [JsonProperty("maxErrorLines")]
        public int MaxErrorLines { get; set; } = 10;

        [JsonProperty("testTimeoutSeconds")]
        public int TestTimeoutSeconds { get; set; } = 600;

        [JsonProperty("outputPathTemplate")]
        public string OutputPathTemplate { get; set; } = "SelfTestOutput-{name}-{date}";

        [JsonProperty("capabilities")]
        public Dictionary<string, object> Capabilities { get; set; }

        [JsonProperty("testCases")]
        public Dictionary<string, NativeBrowserSelfTestCaseConfiguration> TestCases { get; set; } = new Dictionary<string, NativeBrowserSelfTestCaseConfiguration>();

        [JsonProperty("trace")]
        public bool Trace { get; set; }

        /// <summary>
        /// Returns the text after '=' of the first flag starting with "name=", or null if there is
        /// none. "iterations=5" gives "5", while "config=a=b" splits into three parts and gives
        /// null. Because the flags are a HashSet, which of several matching flags comes first is
        /// not defined.
        /// </summary>
        static string GetOptionString(HashSet<string> flags, string name)
        {
            return (from f in from f in flags
                              where f.StartsWith($"{name}=")
                              select f
                              let c = f.Split('=')
                              select c).Select(c =>
                              {
                                  if (c.Length == 2)
                                  {
                                      return c[1];
                                  }

                                  return null;
                              }).FirstOrDefault();
        }

        /// <summary>
        /// An absent option returns defaultValue. A value that is not a number makes Int32.Parse
        /// throw FormatException.
        /// </summary>
        static int GetOptionInt32(HashSet<string> flags, string name, int defaultValue)
        {
            var val = GetOptionString(flags, name);
            if (val == null)
            {
                return defaultValue;
            }

            return Int32.Parse(val);
        }

        public static NativeBrowserSelfTestConfiguration Parse(string options)
        {
            // A null option string counts as empty. Splitting on commas and loading into a HashSet
            // collapses repeated options.
            var parts = new HashSet<string>((options ?? "").Split(','));
            var configArg = GetOptionString(parts, "config");
            var config = configArg != null ? Json.Deserialize<NativeBrowserSelfTestConfiguration>(File.ReadAllText(configArg)) : new NativeBrowserSelfTestConfiguration();
            // Each "udid-<case>=<id>" option is split on '=' into the case part and the id.
            var ids = (from f in parts
                       where f.StartsWith("udid-")
                       select f
                       into u
                       select u.Split('=')).ToArray();

            // Command-line values override the file's values. Verbose can only be switched on,
            // never off, because of |=.
            config.Iterations = GetOptionInt32(parts, "iterations", config.Iterations);
            config.Concurrency = GetOptionInt32(parts, "concurrency", config.Concurrency);
            config.Verbose |= parts.Contains("verbose");
            config.MaxErrorLines = GetOptionInt32(parts, "maxerrorlines", config.MaxErrorLines);

            foreach (var kv in ids)
            {
                var name = kv[0].Replace("udid-", "");
                // "udid-safari=ABC" adds "ABC" to case "safari". Skip(1).Take(1) adds at most the
                // one value after '=', so a flag with no '=' adds no id.
                config.TestCases.Activate(name).Udids.AddRange(kv.Skip(1).Take(1));
            }

            return config;
        }
    }

    public class NativeBrowserSelfTesterLog
    {
        private readonly ILogger _log;
        private readonly NativeBrowserSelfTestConfiguration _config;
        private int _systemCaptureCounter;
        private readonly object _colorSync = new object();
        /// <summary>
        /// Started in the constructor, so every timestamp is the time since this log object was
        /// created.
        /// </summary>
        private readonly Stopwatch _timer = new Stopwatch();

        public NativeBrowserSelfTesterLog(ILogger log, NativeBrowserSelfTestConfiguration config)
        {
            _log = log;
            _config = config;
            _timer.Start();
        }

        /// <summary>
        /// Hours are not wrapped at 24: 26 h 5 min 3.042 s gives "26:05:03.042".
        /// </summary>
        string Timestamp(TimeSpan elapsed)
        {
            return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}.{elapsed.Milliseconds:D3}";

        }

        /// <summary>
        /// The same example becomes "26-05-03.042", which is usable in a file name.
        /// </summary>
        string FilenameTimestamp(TimeSpan elapsed)
        {
            return Timestamp(elapsed).Replace(':', '-');
        }

        public void Info(string s)
        {
            _log.Info(s);
            lock (_colorSync)
            {
                // The two leading spaces line the timestamp up with the one-character marker and
                // space that Success and Failure print.
                Console.WriteLine($"  {Timestamp(_timer.Elapsed)} {s}");
            }
        }

        public void Success(string s)
        {
            var ts = Timestamp(_timer.Elapsed);
            lock (_colorSync)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write("✓");
                Console.ResetColor();
                Console.WriteLine($" {ts} {s}");
            }
            _log.Info(s);
        }

        /// <summary>
        /// Only the first line gets the marker and timestamp; the rest are indented four spaces. At
        /// most MaxErrorLines lines reach the console, so a 25-line message with the default of 10
        /// shows 10 lines and then the truncation note. The full message still goes to the logger.
        /// </summary>
        public void Failure(string msg)
        {
            var ts = Timestamp(_timer.Elapsed);
            var lines = msg.Split('\n');
            var maxLines = Math.Min(_config.MaxErrorLines, lines.Length);

            lock (_colorSync)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write("✗");
                Console.ResetColor();
                for (var i = 0; i < maxLines; i++)
                {
                    Console.WriteLine(i == 0 ? $" {ts} {lines[i]}" : $"    {lines[i]}");
                }

                if (lines.Length > maxLines)
                {
                    Console.WriteLine("    [Output Truncated]");
                }
            }

            _log.Error(msg);
        }

        public void Failure(string testName, Exception ex)
        {
            // Verbose shows the whole exception with its stack trace, otherwise only its Message.
            // A multi-line message starts on its own line after "failed:".
            var msg = _config.Verbose ? ex.ToString() : ex.Message;
            Failure(msg.Contains("\n") ? $"{testName} failed: \n{msg}" : $"{testName} failed: {msg}");
            _log.Error(ex, msg);
        }

        public async Task SystemLogCapture(IDevice[] devices, string baseDir, string reason, IAirStreamHubService hub)
        {
            // The atomic counter gives concurrent captures distinct, ordered folder names. The
            // third capture with reason "error" at 1 min 5.2 s goes to
            // "Logs-0003-error-00-01-05.200".
            var captureIndex = Interlocked.Increment(ref _systemCaptureCounter);
            var path = Path.Combine(baseDir, $"Logs-{captureIndex:D4}-{reason}-{FilenameTimestamp(_timer.Elapsed)}");
            // Every log fetch starts before any is awaited, so they run together. ToDictionary
            // throws if two devices share a VendorUniqueIdentifier.
            var deviceLogs = devices.ToDictionary(t => t.VendorUniqueIdentifier, t => hub.GetLogBuffer(t.Id));

            Directory.CreateDirectory(path);

            try
            {
                // WhenAll waits for every fetch even when some fail. Swallowing the exception lets
                // each task's own status decide what goes into its file.
                await Task.WhenAll(deviceLogs.Values);
            }
            catch { }

            foreach (var kv in deviceLogs)
            {
                WriteTaskOutput(Path.Combine(path, kv.Key.CleanFilename() + ".log"), kv.Value, t => t.SafeResult().Data);
            }
        }

        /// <summary>
        /// Called only after WhenAll, so the task has finished. Cancelled and faulted tasks get a
        /// note, and any other status is written through get.
        /// </summary>
        static void WriteTaskOutput<T>(string file, Task<T> task, Func<Task<T>, string> get)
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
                default:
                    File.WriteAllText(file, get(task));
                    break;
            }
        }

        /// <summary>
        /// Uses the round-trip "O" format with every colon removed, so the time and offset parts
        /// lose their separators and the text can be used in a file name.
        /// </summary>
        public static string FormatDateTime(DateTime dt)
        {
            return dt.ToString("O").Replace(":", "");
        }
    }
}
