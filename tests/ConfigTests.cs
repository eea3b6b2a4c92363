/*
 * Run writes a DeviceConnect.config into a per-instance data folder, creates an application domain
 * and calls Library.Run inside it through a proxy. Library sets the environment variables, sends
 * console output to one writer and invokes the named method by reflection. It returns that
 * method's text followed by the console text, or the base exception's type and message. After
 * unloading, the tests read the log files that the method left in the data folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BeldaRen.AirStream.Configuration;
using BeldaRen.AirStream.Framework.Licensing;
using Xunit;

namespace DeviceConnect.Tests
{
    /// <summary>
    /// The library keeps its settings in statics, as in the programs that start with it: each test runs it in an
    /// application domain of its own, with the two environment variables and a config file of its own.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// A new folder per test instance holds the config file, the logs and the pid file, so one
        /// test's files never reach another test.
        /// </summary>
        private readonly string _data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dcdata-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Deriving from MarshalByRefObject makes CreateInstanceAndUnwrap return a proxy, so each
        /// call runs inside the new domain against that domain's statics.
        /// </summary>
        public class Library : MarshalByRefObject
        {
            /// <summary>
            /// One writer collects both console streams for the whole call. EmergencyTrace reads it
            /// while the call is still running.
            /// </summary>
            private readonly StringWriter _output = new StringWriter();

            public string Run(string dataPath, string test)
            {
                Environment.SetEnvironmentVariable("DEVICECONNECT_DATA_PATH", dataPath);
                // When the data path is withheld, the bin path is cleared as well, which lets a
                // test check the missing-variable error.
                Environment.SetEnvironmentVariable("DEVICECONNECT_BIN_PATH", dataPath == null ? null : AppDomain.CurrentDomain.BaseDirectory);
                var output = _output;
                Console.SetOut(output);
                Console.SetError(output);

                try
                {
                    return (string)typeof(Library).GetMethod(test).Invoke(this, new object[0]) + output;
                }
                catch (Exception ex)
                {
                    // GetBaseException reaches past the TargetInvocationException from Invoke to
                    // the library's own exception.
                    return ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message + "\n" + output;
                }
                finally
                {
                    // Flushing in finally writes pending log lines before the domain is unloaded
                    // and the test reads the files.
                    NLog.LogManager.Flush();
                }
            }

            public string Settings()
            {
                var config = AirStreamConfiguration.Default;
                // The values are joined with bars in a fixed order that the expected string in
                // SettingsComeFromTheConfigFileOrTheirDefaults mirrors. Keys that the config
                // leaves out show their defaults.
                return string.Join("|", config.GetString("Greeting"), config.GetString("Missing", "fallback"), config.GetInt("Count"), config.GetInt("Missing", 7),
                    config.GetBool("Enabled"), AirStreamHubConfiguration.Port, AirStreamHubConfiguration.DeviceIdleTimeoutMinutes, AgentConfiguration.AndroidSigningAlias,
                    InfluxDbConfiguration.Server.Host, InfluxDbConfiguration.Server.Port, InfluxDbConfiguration.ReadUser.Password, DomainConfiguration.ConnectionString,
                    TestConfiguration.User, AirStreamGatewayConfiguration.XcodeLocations.Last()) + "\n";
            }

            public string MissingRequired()
            {
                return AirStreamHubConfiguration.Address;
            }

            public string LoadSettings()
            {
                var transient = AirStreamConfiguration.LoadConfigurationSettings();
                // The CLI type is looked up by name at run time, so its static Trace property is
                // read in this domain after the set keys have been applied.
                var trace = Type.GetType("BeldaRen.DeviceConnect.Cli.NativeBrowserTestClient, BeldaRen.DeviceConnect.Cli").GetProperty("Trace").GetValue(null);
                return $"{trace}|{StandardLogging.MaxArchiveFiles}|{AirStreamConfiguration.TraceAll}|{string.Join(",", transient)}\n";
            }

            public string Logging()
            {
                StandardLogging.Initialize("App", new Options(AirStreamConfiguration.Default.GetString("LogPath")));
                var log = NLog.LogManager.GetLogger("Test");
                log.Trace("trace before");
                log.Error(new AggregateException(new InvalidOperationException("inner failure")), "an error");
                log.Fatal("a fatal line");
                StandardLogging.EnableTrace(true);
                log.Trace("trace after");
                return "";
            }

            public string EmergencyTrace()
            {
                StandardLogging.Initialize("App", new Options(AirStreamConfiguration.Default.GetString("LogPath"), true));
                var log = NLog.LogManager.GetLogger("Test");
                var error = _output;

                // Waits up to 100 times 50 ms, about five seconds, for the listener to print its
                // udp port.
                for (var i = 0; i < 100 && !error.ToString().Contains("udp:"); i++)
                {
                    Thread.Sleep(50);
                }

                var port = int.Parse(error.ToString().Split(new[] { "udp:" }, StringSplitOptions.None)[1].Trim());
                // After a one-byte datagram is sent to that port, the next loop waits up to five
                // seconds for trace to turn on.
                new UdpClient().Send(new byte[] { 1 }, 1, "127.0.0.1", port);

                for (var i = 0; i < 100 && !log.IsTraceEnabled; i++)
                {
                    Thread.Sleep(50);
                }

                log.Trace("trace switched on");
                return "";
            }

            public string License()
            {
                StandardLogging.Initialize("App", new Options(AirStreamConfiguration.Default.GetString("LogPath")));
                var missing = StandardLicense.GetLicense().VerifyLicense(LicenseEntitlements.DeviceConnect);
                var path = Path.Combine(AirStreamConfiguration.Default.GetString("LogPath"), "license.json");
                // The signature in this file does not verify, and the next file carries a past
                // expiration, so the three checks yield Missing, InvalidSignature and Expired.
                File.WriteAllText(path, "{ \"Object\": { \"Customer\": \"Farm\", \"Expiration\": \"2099-01-01T00:00:00Z\", \"Entitlements\": \"DeviceConnect\" }, \"Signature\": \"c2lnbmF0dXJl\" }");
                var unsigned = StandardLicense.GetLicense(path).VerifyLicense(LicenseEntitlements.DeviceConnect);
                File.WriteAllText(path, "{ \"Object\": { \"Customer\": \"Farm\", \"Expiration\": \"2001-01-01T00:00:00Z\", \"Entitlements\": \"DeviceConnect\" }, \"Signature\": \"c2lnbmF0dXJl\" }");
                var expired = StandardLicense.GetLicense(path).VerifyLicense(LicenseEntitlements.DeviceConnect);
                // The key is returned as base64 so the test can check its length and compare it
                // across two runs.
                return $"{missing}|{unsigned}|{expired}|{Convert.ToBase64String(AirStreamConfiguration.Default.AuthenticationSecretKey)}";
            }
        }

        [Serializable]
        public class Options : ILoggingOptions
        {
            private readonly string _path;

            public Options(string path, bool udp = false)
            {
                _path = path;
                IsUdpTraceListenerEnabled = udp;
            }

            public bool IsTraceEnabled => false;

            public bool IsUdpTraceListenerEnabled { get; }

            /// <summary>
            /// Returns a base path per log name; App.log, Error.log and Fatal.log, which the tests
            /// read, sit in this folder.
            /// </summary>
            public string GetLogFileBasePath(string name) => Path.Combine(_path, name);
        }

        private string Run(string test, string settings = "", bool withDataPath = true)
        {
            // LogPath always points to the data folder and one connection string is always
            // present. Settings is spliced in as extra appSettings lines built by Setting.
            File.WriteAllText(Path.Combine(_data, "DeviceConnect.config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                $"    <add key=\"LogPath\" value=\"{_data}\" />\n{settings}  </appSettings>\n" +
                "  <connectionStrings>\n    <add name=\"BeldaRen.AirStream\" connectionString=\"Server=db;Database=farm\" />\n  </connectionStrings>\n</configuration>\n");

            var domain = AppDomain.CreateDomain(test, null, AppDomain.CurrentDomain.SetupInformation);

            try
            {
                var library = (Library)domain.CreateInstanceAndUnwrap(typeof(Library).Assembly.FullName, typeof(Library).FullName);
                return library.Run(withDataPath ? _data : null, test);
            }
            finally
            {
                // Unloading in finally discards the domain's statics even when the call throws, so
                // the next Run starts clean.
                AppDomain.Unload(domain);
            }
        }

        private static string Setting(string key, string value) => $"    <add key=\"{key}\" value=\"{value}\" />\n";

        [Fact]
        public void SettingsComeFromTheConfigFileOrTheirDefaults()
        {
            var settings = Setting("Greeting", "hello") + Setting("Count", "42") + Setting("Enabled", "true") + Setting("HubPort", "10160") +
                Setting("Influx.User.Read", "reader:p:w") + Setting("XCodeLocations", "/Applications/Xcode.app/, /opt/Xcode10.app");

            // Count 42 and Enabled True come from the file, while the two Missing lookups return
            // their fallbacks, fallback and 7.
            Assert.Equal("hello|fallback|42|7|True|10160|30|test|localhost|8086|p:w|Server=db;Database=farm|admin|/opt/Xcode10.app\n", Run("Settings", settings));
            Assert.Equal("ConfigurationErrorsException: Required configuration key is absent: HubAddress\n", Run("MissingRequired"));
            // StartsWith is used because the captured console text follows the exception line.
            Assert.StartsWith("Exception: DEVICECONNECT_DATA_PATH environment variable must be set.", Run("Settings", withDataPath: false));
        }

        [Fact]
        public void SetKeysConfigureTheStaticPropertiesThatAllowIt()
        {
            // Keys beginning with set name a static property to assign. An unknown type, an
            // unknown property and a property that does not allow setting each print their own
            // message.
            var settings = Setting("set NativeBrowserTestClient.Trace", "true") + Setting("set StandardLogging.MaxArchiveFiles", "9") +
                Setting("set AirStreamConfiguration.TraceAll", "true") + Setting("set NoSuchType.Trace", "true") +
                Setting("set StandardLogging.NoSuchProperty", "1") + Setting("set AgentConfiguration.AndroidSigningAlias", "other");

            var output = Run("LoadSettings", settings);

            // Of all the set keys, only AirStreamConfiguration.TraceAll appears in the transient
            // list that LoadConfigurationSettings returns.
            Assert.StartsWith("True|9|True|AirStreamConfiguration.TraceAll\n", output);
            Assert.Contains("Configuration set NativeBrowserTestClient.Trace=true", output);
            Assert.Contains("Configuration set StandardLogging.MaxArchiveFiles=9", output);
            Assert.Contains("Unable to find type for configuration NoSuchType.Trace", output);
            Assert.Contains("Unable to find property for configuration StandardLogging.NoSuchProperty on BeldaRen.AirStream.Configuration.StandardLogging.", output);
            Assert.Contains("Property is not available for configuration AgentConfiguration.AndroidSigningAlias.", output);
        }

        [Fact]
        public void LogsAreWrittenWithTheStandardLayoutAndTraceCanBeSwitchedOn()
        {
            Run("Logging");

            var app = File.ReadAllText(Path.Combine(_data, "App.log"));
            // Trace lines are dropped until EnableTrace(true), so only the later trace line
            // reaches App.log.
            Assert.DoesNotContain("trace before", app);
            Assert.Contains(" Test [", app);
            // The AggregateException wrapper is not written; its inner exception follows the
            // message line instead.
            Assert.Contains("] an error\nSystem.InvalidOperationException: inner failure", app);
            Assert.DoesNotContain("AggregateException", app);
            Assert.Contains("trace after", app);
            Assert.Contains("a fatal line", File.ReadAllText(Path.Combine(_data, "Error.log")));
            // Error.log also receives fatal lines, while Fatal.log receives no error-level lines.
            Assert.DoesNotContain("an error", File.ReadAllText(Path.Combine(_data, "Fatal.log")));

            Assert.Contains("Emergency trace control listening on udp:", Run("EmergencyTrace"));
            Assert.Contains("trace switched on", File.ReadAllText(Path.Combine(_data, "App.log")));
        }

        [Fact]
        public void APidFileIsWrittenOnceAndRefusedWhileItExists()
        {
            var pidFile = Path.Combine(_data, "run", "app.pid");

            // This runs in the test's own domain because it needs no settings. The run subfolder
            // is not created here, so Load has to create it before writing the current process id.
            new StandardPidFileModule(pidFile).Load();

            Assert.Equal(Process.GetCurrentProcess().Id.ToString(), File.ReadAllText(pidFile));
            Assert.Throws<PidFileExistsException>(() => new StandardPidFileModule(pidFile).Load());
            File.Delete(pidFile);
        }

        [Fact]
        public void EveryLicenseIsRefusedAndTheSecretKeyIsKept()
        {
            var first = Run("License").Split('|');
            Assert.Equal(new[] { "Missing", "InvalidSignature", "Expired" }, first.Take(3));
            var fatal = File.ReadAllText(Path.Combine(_data, "Fatal.log"));
            Assert.Contains("No license was found. Please contact BeldaRen to obtain a valid license.", fatal);
            Assert.Contains("Unable to verify license: InvalidSignature", fatal);
            Assert.Contains("Unable to verify license: Expired", fatal);

            // The key decodes to 16 bytes. A second run in a fresh domain returns the same key, so
            // the key is kept outside the domain's statics.
            Assert.Equal(16, Convert.FromBase64String(first[3]).Length);
            Assert.Equal(first[3], Run("License").Split('|')[3]);
        }
    }
}
