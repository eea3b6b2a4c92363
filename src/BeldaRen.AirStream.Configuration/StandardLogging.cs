/*
 * Builds and installs the process-wide NLog configuration. For the application, Appium and iOS
 * device loggers it sets up rolling log files, plus separate Error and Fatal files. For tests it
 * sets up a single file with console and debugger output. Every file target comes from
 * GetFileTarget, which applies the shared layout and the archive limits set in the static
 * constructor. After setup, EnableTrace can add or remove the Trace level at run time, and
 * Initialize can start a loopback UDP listener that calls it when a datagram arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Diagnostics;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Framework.OSX;
using BeldaRen.AirStream.Framework.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace BeldaRen.AirStream.Configuration
{
	public static class StandardLogging
	{
		private static readonly Logger _log;

		private static readonly string _standardLayout;
		public const string AppiumOutputPrefix = "Appium ";

		public const string LongDateFormat = "yyyy-MM-dd HH:mm:ss.ffff";

		public static string GetLongDate()
		{
			return DateTime.Now.ToString(LongDateFormat);
		}

		/// <summary>
		/// Archive cap for files that pass no maxArchives, though GetFileTarget never lets it fall
		/// below 5.
		/// </summary>
		[Configurable]
		public static int MaxArchiveFiles { get; set; }

		/// <summary>
		/// Byte size after which a file is rolled into an archive, unless the caller passes its own
		/// size.
		/// </summary>
		[Configurable]
		public static int ArchiveAboveSize { get; set; }

		static StandardLogging()
		{
			_log = LogManager.GetCurrentClassLogger();
			// Every line starts with the process id, and the onexception part appends exception
			// text only when the event carries an exception.
			_standardLayout = Platform.Pid + " ${longdate} ${logger:shortName=true} [${threadid}] ${message}" +
			                  "${onexception:${newline}${async-exception-formatter:format=ToString}${newline}}";
			MaxArchiveFiles = 5;
			ArchiveAboveSize = 5242880; // 5 MB
			// Registered once here, before any configuration that uses _standardLayout is applied.
			AsyncExceptionLayoutRenderer.Register();
		}

		public static void InitializeForTest(string applicationIdentifier = null, ILoggingOptions options = null)
		{
			var loggingConfig = new LoggingConfiguration();
			var level = LogLevel.Debug;
			if (options == null)
				options = new DefaultOptions();
			if (options.IsTraceEnabled)
				level = LogLevel.Trace;
			var fileTarget = new AsyncTargetWrapper(GetFileTarget(options, "Test"));
			loggingConfig.AddTarget("file", fileTarget);
			loggingConfig.LoggingRules.Add(new LoggingRule("*", level, fileTarget));
			SetupDebugLogging(loggingConfig);

			// Assigning the configuration replaces any earlier one and makes it take effect.
			LogManager.Configuration = loggingConfig;
		}

		/// <summary>
		/// Rules are evaluated in the order they are added, which is why the specialised loggers
		/// are registered before the catch-all ones.
		/// </summary>
		public static void Initialize(string applicationIdentifier = null, ILoggingOptions options = null)
		{
			var loggingConfig = new LoggingConfiguration();
			var level = LogLevel.Debug;
			if (options == null)
				options = new DefaultOptions();
			if (options.IsTraceEnabled)
				level = LogLevel.Trace;

			var appiumFile = GetFileTarget(options, "Appium");
			loggingConfig.AddTarget("appium-file", appiumFile);
			// Matches only loggers whose name starts with "Appium ".
			loggingConfig.LoggingRules.Add(new LoggingRule(AppiumOutputPrefix + "*", level, appiumFile));

			// The ${logger} file name gives each ios-device-* logger its own file, kept small at 1
			// MB with a single archive.
			var iosLogFile = GetFileTarget(options, "${logger}", 1, 1048576, "${longdate} ${message}");
			loggingConfig.AddTarget("file", iosLogFile);
			loggingConfig.LoggingRules.Add(new LoggingRule("ios-device-*", level, iosLogFile));

			// Serves the exact logger name ios-device, with the same one-archive limit but the
			// default size.
			var iosDeviceFile = GetFileTarget(options, "${logger}", 1, layout: "${longdate} ${message}");
			loggingConfig.AddTarget("file", iosDeviceFile);

			loggingConfig.LoggingRules.Add(new LoggingRule("ios-device", level, iosDeviceFile));

			// Makes every rule added so far final, so Appium and iOS device events stop there and
			// never reach the catch-all, Error or Fatal files below.
			foreach (var rule in loggingConfig.LoggingRules)
				rule.Final = true;
			var executingAssembly = Assembly.GetEntryAssembly();
			// Uses the argument first, then the entry assembly name, and "AirStream" when there is
			// no entry assembly.
			var appIdentifier = applicationIdentifier ?? (executingAssembly != null ? executingAssembly.GetName().Name : "AirStream");
			var fileTarget = GetFileTarget(options, appIdentifier);
			loggingConfig.AddTarget("file", fileTarget);

			// This rule is not final, so evaluation continues to the Error and Fatal rules.
			loggingConfig.LoggingRules.Add(new LoggingRule("*", level, fileTarget));


			var errorFile = GetFileTarget(options, "Error");
			loggingConfig.AddTarget("error-file", errorFile);
			// Minimum level is Error, so both Error and Fatal events land here, and Fatal ones are
			// also copied to the Fatal file.
			loggingConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Error, errorFile));

			var fatalFile = GetFileTarget(options, "Fatal");
			loggingConfig.AddTarget("fatal-file", fatalFile);
			loggingConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Fatal, fatalFile));

			LogManager.Configuration = loggingConfig;

			if (options.IsUdpTraceListenerEnabled)
			{
				// A background thread, so the listener never keeps the process alive.
				var thread = new Thread(StartEmergencyTraceListener)
				{
					Name = "Emergency trace listener",
					IsBackground = true
				};
				thread.Start();
			}
		}

		/// <summary>
		/// The path from options is made absolute. With DefaultOptions and name "Error", the log is
		/// Logs/Error.log and the archives are two-digit numbered files such as Error00.log.
		/// Explicit maxArchives and archiveAboveSize override the shared settings.
		/// </summary>
		public static AsyncTargetWrapper GetFileTarget(ILoggingOptions options, string filename, int? maxArchives = null,
			int? archiveAboveSize = null, string layout = null)
		{
			var logBasePath = Path.GetFullPath(options.GetLogFileBasePath(filename));
			var fileTarget = new FileTarget
			{
				FileName = logBasePath + ".log",
				Layout = layout ?? _standardLayout,
				ArchiveAboveSize = archiveAboveSize ?? ArchiveAboveSize,
				MaxArchiveFiles = maxArchives ?? Math.Max(MaxArchiveFiles, 5),
				ArchiveNumbering = ArchiveNumberingMode.Rolling,
				ArchiveFileName = logBasePath + "{##}.log"
			};
			// Writes are queued through an async wrapper so the logging caller does not block on
			// file I/O.
			return new AsyncTargetWrapper(fileTarget);
		}

		/// <summary>
		/// Enabling adds Trace only to rules that already log Debug, so the Error and Fatal rules
		/// are untouched. Disabling strips Trace from every rule, including rules that started at
		/// Trace.
		/// </summary>
		public static void EnableTrace(bool enabled)
		{
			var config = LogManager.Configuration;
			_log.Info("Setting emergency trace state {0}", enabled);
			foreach (var rule in config.LoggingRules)
			{
				if (enabled && rule.IsLoggingEnabledForLevel(LogLevel.Debug))
					rule.EnableLoggingForLevel(LogLevel.Trace);
				else
					rule.DisableLoggingForLevel(LogLevel.Trace);
			}
			// Reassigning the same configuration makes NLog reapply the changed rules to existing
			// loggers.
			LogManager.Configuration = config;
		}

		/// <summary>
		/// Extra test-only outputs at Debug and above.
		/// </summary>
		private static void SetupDebugLogging(LoggingConfiguration config)
		{
			var console = new ColoredConsoleTarget { Layout = _standardLayout };
			config.AddTarget("console", console);
			config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, console));

			var debugger = new DebuggerTarget { Layout = _standardLayout };
			config.AddTarget("debug", debugger);
			config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, debugger));
		}

		private static void StartEmergencyTraceListener()
		{
			LibPThread.SetNativeThreadName();
			// Port 0 on loopback lets the OS pick a free port that is reachable only from this
			// machine.
			using (var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				_log.Info("Emergency trace control listening on udp:{0}", ((IPEndPoint)udpClient.Client.LocalEndPoint).Port);
				// The port also goes to stderr so it can be found without opening the log files.
				Console.Error.WriteLine("Emergency trace control listening on udp:{0}", ((IPEndPoint)udpClient.Client.LocalEndPoint).Port);
				while (true)
				{
					// Receive overwrites this with the sender's address.
					var endPoint = new IPEndPoint(IPAddress.Any, 0);
					try
					{
						var data = udpClient.Receive(ref endPoint);
						// A single byte toggles trace: any non-zero value enables it and zero
						// disables it.
						if (data.Length == 1)
							EnableTrace(data[0] != 0);
						// Two bytes dump DisposalCounter debug info to stderr, with the flag set
						// when the first byte equals 1; other lengths are ignored.
						if (data.Length == 2)
						{
							DisposalCounter.DumpDebugInfo(Console.Error, data[0] == 1);
						}
					}
					catch (SocketException ex)
					{
						// A socket error is logged and ends the listener thread.
						_log.Error(ex);
						return;
					}
				}
			}
		}

		#region Default Options

		private class DefaultOptions : ILoggingOptions
		{
			public bool IsTraceEnabled
			{
				get
				{
					var defaultConfig = AirStreamConfiguration.Default;
					// Returns false when no default configuration exists or the key is absent.
					return defaultConfig != null && defaultConfig.GetBool("IsTraceEnabled", false);
				}
			}

			public bool IsUdpTraceListenerEnabled => true;

			public string GetLogFileBasePath(string name)
			{
				// Each name becomes a file base path under the AirStream logs folder.
				return Path.Combine(AirStreamPath.Logs, name);
			}
		}

		#endregion
	}
}
