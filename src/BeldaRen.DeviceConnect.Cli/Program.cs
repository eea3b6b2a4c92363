/*
 * Command-line client that connects to a device hub on a fixed port, logs in, and runs device,
 * application, user and report commands given as options. Main takes host, user and password from
 * the connection section of a config file or from the leading arguments. It then queues the
 * remaining options for RunCommands, which dequeues them one at a time and dispatches each through
 * RunCommand. Static fields carry state from one command to the next: the connection and session,
 * selected device, last app name, OS filter, version and flags such as bulk, retry and preserve.
 * Options that set state must therefore come before the commands that read it, and some commands
 * take their own sub-options off the same queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Protocol.Cpp;
using BeldaRen.AirStream.Framework.Serialization;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Hub.Protocol.Extensions;
using BeldaRen.AirStream.Hub.Protocol.Models;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.TimeZones;
using Nen;
using Nen.Collections;
using Nen.Reflection;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Framework.Text;

namespace BeldaRen.DeviceConnect.Cli
{
	/// <summary>
	/// Holds all command state in static fields, so the commands of one run share a single
	/// connection and the settings made by earlier options.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Hub port used for every connection, including the stress and concurrency tests; the
		/// desktop viewer link also embeds it in the hub address.
		/// </summary>
		private static readonly Int32 HubPort = 10160;
		/// <summary>
		/// Created lazily by EnsureConnection and disposed by Disconnect; only valid while
		/// _isConnected is true.
		/// </summary>
		private static DeviceConnectApi _api;
		/// <summary>
		/// Result of the last login; supplies the current user for retention checks and the session
		/// token for viewer launches.
		/// </summary>
		private static IUserSession _session;
		/// <summary>
		/// Value of -device: matched as ID, serial, name or name prefix for single-device commands,
		/// and as a wildcard pattern when bulk mode is on.
		/// </summary>
		private static String _deviceName;
		/// <summary>
		/// Last app descriptor passed to GetApp; a later command with an empty app name reuses it.
		/// </summary>
		private static String _appName;
		private static String _host;
		private static String _username;
		private static String _password;
		/// <summary>
		/// Set instead of _password when the credential parses as a GUID; Connect uses the API-key
		/// login whenever this is non-null.
		/// </summary>
		private static String _apikey;
		/// <summary>
		/// Viewer scale from -scale, passed to the desktop viewer only when set.
		/// </summary>
		private static Decimal? _scale;
		private static String _orientation;
		private static String _client;
		private static String _version;

		/// <summary>
		/// Raised only for the duration of Run and AutoConnectViewer, so the desktop viewer link
		/// asks for an automatic connection only from those commands.
		/// </summary>
		private static Boolean _autoconnect;
		private static Boolean _debug;
		private static Boolean _debugwait;

		/// <summary>
		/// True only between a successful Connect and the next Disconnect; guards every use of
		/// _api.
		/// </summary>
		private static Boolean _isConnected;
		/// <summary>
		/// Set by -preserve and passed to every later uninstall.
		/// </summary>
		private static Boolean _preserveData;
		/// <summary>
		/// Set by -continue; after that, a CliException from a command is printed and the run goes
		/// on instead of exiting.
		/// </summary>
		private static Boolean _continue;
		/// <summary>
		/// Set by -nativeautomation; adds a launch option to installs, a flag to viewer links and a
		/// support check in InstallApplicationCore.
		/// </summary>
		private static Boolean _nativeAutomation;
		/// <summary>
		/// Set by -os; narrows app lookups, app lists and device lists to one operating system.
		/// </summary>
		private static DeviceOperatingSystem? _os;
		/// <summary>
		/// Ticket from the most recent RetainDevice call; Forward retains a device first when this
		/// is still null.
		/// </summary>
		private static IDeviceAccessTicket _ticket;
		/// <summary>
		/// Set once a port is forwarded, so that RunCommands blocks forever after the last command
		/// and the proxies keep running.
		/// </summary>
		private static Boolean _hasForwardedPorts;
		/// <summary>
		/// Set by -bulk; GetDevices then treats _deviceName as a wildcard pattern over all devices,
		/// and single-device commands refuse to run.
		/// </summary>
		private static Boolean _bulkOperations;
		/// <summary>
		/// Set by -retry; lets InstallApplicationCore make a second, forced install after a
		/// recoverable failure.
		/// </summary>
		private static Boolean _retry;
		/// <summary>
		/// When null, output goes to the console. When set through SetOutput, it receives all
		/// PrintLine output, and RunCommands also skips its final exit.
		/// </summary>
		private static TextWriter _output;
		/// <summary>
		/// Application list cached by GetAllApplications; reset to null after every upload or
		/// delete so that later lookups see the change.
		/// </summary>
		private static IApplication[] _appsCache;

		public static void Main(String[] args)
		{
			// Counts how many of server, user and token the config file supplied; each one stands
			// in for one leading positional argument.
			int legacyConfigArgs = 0;

			var initialConfigPath = AirStreamPath.CliClientConfig;

			// Ctrl+C ends the process with exit code 1 instead of letting the default cancel
			// handling run.
			Console.CancelKeyPress += (sender, e) => Platform.Exit(1);

			if (initialConfigPath != null && File.Exists(initialConfigPath))
			{
				// Only the first section named connection, compared without regard to case, is
				// read; missing keys leave the fields null.
				var section = IniParser.Parse(initialConfigPath).FirstOrDefault(s => s.Name.Equals("connection", StringComparison.InvariantCultureIgnoreCase));
				if (section != null)
				{
					_host = section.Values.GetOrDefault("server");
					if (!String.IsNullOrEmpty(_host))
						legacyConfigArgs++;

					_username = section.Values.GetOrDefault("user");
					if (!String.IsNullOrEmpty(_username))
						legacyConfigArgs++;

					_password = section.Values.GetOrDefault("token");
					if (!String.IsNullOrEmpty(_password))
						legacyConfigArgs++;
				}
			}

			// Make sure we do have enough arguments!
			if (args.Length + legacyConfigArgs < 2)
				Help();

			// Parses every argument, the leading connection values included. Three values minus
			// those supplied by the config are skipped below as connection values; with a config
			// giving server and user, for example, one argument is skipped.
			var options = CommandOption.Parse(args);
			// Get the connection values first
			int startIndex = 3 - legacyConfigArgs;

			// Unless the config supplied all three values, the leading arguments are read and
			// override whatever the config set.
			if (legacyConfigArgs < 3)
			{
				// Compact form user:password@host consumes one argument. For "u:p@h", columnIndex
				// is 1 and atIndex is 3, giving host "h", user "u" and password "p". LastIndexOf
				// lets the password contain '@', while IndexOf means the user name cannot contain
				// ':'.
				if (args[0].Contains("@"))
				{
					// In this case it may not use space separated arguments, but rather
					// username:password@host format

					var atIndex = args[0].LastIndexOf("@");
					var columnIndex = args[0].IndexOf(":");

					// Both separators must be present, otherwise the run stops with exit code -1.
					if (atIndex < 0 || columnIndex < 0)
					{
						PrintLine("Host name, username, or password/apikey not specified.");
						Platform.Exit(-1);
					}

					_host = args[0].Substring(atIndex + 1);
					_username = args[0].Remove(columnIndex);
					_password = (args[0].Remove(atIndex).Substring(columnIndex + 1));
					startIndex = 1;
				}
				else
				{
					// Space-separated form needs host, user and password as the first three
					// arguments; fewer than three shows usage.
					if (args.Length < 3)
						Help();
					else
					{
						_host = args[0];
						_username = args[1];
						_password = args[2];
					}
				}
			}

			Guid _;
			// A credential that parses as a GUID is taken as an API key, so Connect logs in with
			// LoginWithApiKey instead of a password.
			if (Guid.TryParse(_password, out _))
			{
				_apikey = _password;
				_password = null;
			}

			// Commands start after the connection arguments; with none left, usage is shown.
			var commandOptions = options.Skip(startIndex).ToArray();
			if (!commandOptions.Any())
				Help();

			try
			{
				// The queue is shared with the handlers, so a command can dequeue its own
				// sub-options before the next command is read.
				RunCommands(new Queue<CommandOption>(commandOptions));
				if (_api != null)
					_api.Dispose();
			}
			catch (Exception ex)
			{
				// Exceptions that RunCommands does not catch land here and abort the whole run
				// with exit code -1. These include ArgumentNullException from RequireArgument,
				// plain exceptions from failed installs and service errors.
				PrintLine(GetExceptionString(ex));
				Platform.Exit(-1);
			}
			// Ensure logs are flushed.
			finally
			{
				// Runs on success and failure alike, so that log entries written before an exit
				// are flushed.
				NLog.LogManager.Flush();
			}
		}

		// Works with the _output to print a line if provided
		private static void PrintLine(String format,
			params Object[] args)
		{
			// Uses composite formatting, so literal braces in the format must be doubled; the
			// overload below prints a value as it is.
			if (_output == null)
				Console.WriteLine(format, args);
			else
				_output.WriteLine(format, args);
		}

		private static void PrintLine(String value)
		{
			if (_output == null)
				Console.WriteLine(value);
			else
				_output.WriteLine(value);
		}

		/// <summary>
		/// Redirects PrintLine output to the writer; once it is set, RunCommands returns without
		/// calling Platform.Exit(0).
		/// </summary>
		public static void SetOutput(TextWriter writer)
		{
			_output = writer;
		}

		/// <summary>
		///   Gets a debug friendly string representing the exception.  If the exception is an AggregateException, each inner
		///   exception will be written as well.
		/// </summary>
		/// <param name="ex"></param>
		/// <returns></returns>
		private static String GetExceptionString(Exception ex)
		{
			var agg = ex as AggregateException;
			if (agg != null)
			{
				var builder = new StringBuilder();
				builder.AppendLine(ex.ToString());
				return builder.ToString();
			}
			return ex.ToString();
		}

		private static void RunCommands(Queue<CommandOption> options)
		{
			// Each command is dequeued before it runs, so its handler sees only the options after
			// it.
			while (options.Count > 0)
			{
				var next = options.Dequeue();
				try
				{
					RunCommand(next, options);
				}
				catch (CliException ex)
				{
					// Without -continue given earlier, the first CliException ends the process
					// with -1 and later commands never run. -continue only affects commands that
					// come after it.
					PrintLine(ex.Message);
					if (!_continue)
					{
						Platform.Exit(-1);
						return;
					}
				}
			}
			// Keep main thread alive.
			if (_hasForwardedPorts)
				Thread.Sleep(Timeout.Infinite);
			// The process exits with 0 only when writing to the console; with a custom writer,
			// control returns to Main.
			if (_output == null)
				Platform.Exit(0);
		}

		private static void RunCommand(CommandOption option, Queue<CommandOption> options)
		{
			// Credential options drop any open connection, so the next command reconnects with the
			// new values through EnsureConnection.
			if (option.Command == "-host")
			{
				_host = option.Parameter;
				Disconnect();
			}
			else if (option.Command == "-password")
			{
				// Clears the API key, because Connect chooses the API-key login whenever _apikey
				// is non-null; -api below does the reverse.
				_apikey = null;
				_password = option.Parameter;
				Disconnect();
			}
			else if (option.Command == "-username")
			{
				_username = option.Parameter;
				Disconnect();
			}
			else if (option.Command == "-api")
			{
				_password = null;
				_apikey = option.Parameter;
				Disconnect();
			}
			else if (option.Command == "-upload")
			{
				UploadCommand(option, options);
			}
			else if (option.Command == "-download")
			{
				Download(option.Parameter);
			}
			else if (option.Command == "-deleteapp")
			{
				DeleteApp(option.Parameter);
			}
			else if (option.Command == "-deleteallapps")
			{
				DeleteAllApps(option.Parameter);
			}
			else if (option.Command == "-debug")
			{
				// Flag options such as -debug, -continue, -bulk, -preserve, -nativeautomation and
				// -retry only set state; they affect later commands, never earlier ones.
				_debug = true;
			}
			else if (option.Command == "-debugwait")
			{
				_debugwait = true;
			}
			else if (option.Command == "-version")
			{
				Version(option.Parameter);
			}
			else if (option.Command == "-ping")
			{
				Ping();
			}
			else if (option.Command == "-continue")
			{
				_continue = true;
			}
			else if (option.Command == "-os")
			{
				OS(option.Parameter);
			}
			else if (option.Command == "-bulk")
			{
				_bulkOperations = true;
			}
			else if (option.Command == "-detail")
			{
				Detail();
			}
			else if (option.Command == "-applist" || option.Command == "-al")
			{
				AppList(option.Parameter);
			}
			else if (option.Command == "-devicelist" || option.Command == "-dl")
			{
				DeviceList(option, options);
			}
			else if (option.Command == "-help")
			{
				Help();
			}
			else if (option.Command == "-timezones")
			{
				Timezones();
			}
			else if (option.Command == "-install")
			{
				Install(option.Parameter);
			}
			else if (option.Command == "-uninstall")
			{
				Uninstall(option.Parameter);
			}
			else if (option.Command == "-preserve")
			{
				_preserveData = true;
			}
			else if (option.Command == "-launch")
			{
				Launch(option.Parameter);
			}
			else if (option.Command == "-log")
			{
				Log(option.Parameter);
			}
			else if (option.Command == "-device" || option.Command == "-d")
			{
				SetDevice(option.Parameter);
			}
			else if (option.Command == "-retain")
			{
				Retain();
			}
			else if (option.Command == "-release")
			{
				Release();
			}
			else if (option.Command == "-reboot")
			{
				Reboot();
			}
			else if (option.Command == "-renamedevice")
			{
				RenameDevice(option.Parameter);
			}
			else if (option.Command == "-forward")
			{
				Forward(option.Parameter);
			}
			else if (option.Command == "-touch")
			{
				Touch(option.Parameter);
			}
			else if (option.Command == "-enable")
			{
				Enable(option.Parameter);
			}
			else if (option.Command == "-disable")
			{
				Disable(option.Parameter);
			}
			else if (option.Command == "-reset")
			{
				// Commands that receive the queue take their sub-options (for example
				// -uninstallall, -usbhub, -format or -o) from it, as long as those sub-options
				// directly follow them.
				Reset(options);
			}
			else if (option.Command == "-usbhubportmode")
			{
				UsbHubPortMode(options, option.Parameter);
			}
			else if (option.Command == "-usbhubreboot")
			{
				UsbHubReboot(options, option.Parameter);
			}
			else if (option.Command == "-gateways")
			{
				Gateways(options);
			}
			else if (option.Command == "-retry")
			{
				Retry();
			}
			else if (option.Command == "-run" || option.Command == "-r")
			{
				Run(option.Parameter);
			}
			else if (option.Command == "-connect")
			{
				ConnectViewer(option.Parameter);
			}
			else if (option.Command == "-autoconnect")
			{
				AutoConnectViewer(option.Parameter);
			}
			else if (option.Command == "-scale")
			{
				Scale(option.Parameter);
			}
			else if (option.Command == "-orientation")
			{
				Orientation(option.Parameter);
			}
			else if (option.Command == "-client")
			{
				Client(option.Parameter);
			}
			else if (option.Command == "-nativeautomation")
			{
				NativeAutomation();
			}
			else if (option.Command == "-user")
			{
				User(option, options);
			}
			else if (option.Command == "-userimport")
			{
				ImportUsers(option.Parameter);
			}
			else if (option.Command == "-userexport")
			{
				ExportUsers(option, options);
			}
			else if (option.Command == "-apitoken")
			{
				PrintApiToken();
			}
			else if (option.Command == "-history")
			{
				ExportAllHistory(options);
			}
			else if (option.Command == "-usage")
			{
				ExportAllUsage(options);
			}
			else if (option.Command == "-asidl")
			{
				GenerateInterfaceDefinitions();
			}
			else if (option.Command == "-pause")
			{
				// Writes to the console directly, even when output has been redirected with
				// SetOutput.
				Console.WriteLine("Press enter to continue...");
				Console.ReadLine();
			}
			else if (option.Command == "-stresstest")
			{
				StressTest();
			}
			else if (option.Command == "-concurrencytest1")
			{
				ConcurrencyTest1();
			}
			else if (option.Command == "-concurrencytest2")
			{
				ConcurrencyTest2();
			}
			else if (option.Command == "-appium-self-test")
			{
				AppiumSelfTest(option.Parameter);
			}
			else if (option.Command == "-native-browser-self-test")
			{
				NativeBrowserSelfTest(option.Parameter);
			}
			else
			{
				// Any option that is not recognised raises a CliException, so with -continue it is
				// reported and skipped.
				throw new CliException("UnknownOption", "Unknown option {0}", option);
			}
		}

		private static void Help()
		{
			var self = Process.GetCurrentProcess();

			// The usage lines show the four accepted forms of the leading connection arguments.
			PrintLine("Usage: " + self.ProcessName + " <host> <username> <password> [options]");
			PrintLine("Usage: " + self.ProcessName + " <host> <username> <api key> [options]");
			PrintLine("Usage: " + self.ProcessName + " <username>:<password>@<host> [options]");
			PrintLine("Usage: " + self.ProcessName + " <username>:<api key>@<host> [options]");
			PrintLine("Version: " + Build.Version);
			// The detailed help is an embedded resource; GetResource throws FileNotFoundException
			// if it is missing.
			using (var stream = GetResource("help.txt"))
				using (var reader = new StreamReader(stream))
					PrintLine(reader.ReadToEnd());
			// Help ends by exiting with code 1, including when -help is given as a command.
			Platform.Exit(1);
		}

		/// <summary>
		///   Gets the <see cref="IAirStreamHubService" /> connection
		/// </summary>
		/// <returns></returns>
		private static IAirStreamHubService Hub
		{
			// Reading Hub connects and logs in on first use, so commands that only touch Hub need
			// no explicit EnsureConnection.
			get
			{
				EnsureConnection();
				return _api.Hub;
			}
		}

		/// <summary>
		/// Connects once and reuses the same _api until Disconnect. If Connect throws, _isConnected
		/// stays false, so the next call tries again.
		/// </summary>
		private static void EnsureConnection()
		{
			if (_isConnected)
				return;
			_api = Connect();
			_isConnected = true;
		}

		/// <summary>
		/// Clears the flag before disposing, so an exception from Dispose still leaves the state
		/// marked as disconnected.
		/// </summary>
		private static void Disconnect()
		{
			if (!_isConnected)
				return;
			_isConnected = false;
			_api.Dispose();
			_api = null;
		}

		/// <summary>
		/// Connects to _host on HubPort, then logs in with the password or, when _apikey is set,
		/// the API key, storing the session in _session. On any failure the partly opened API is
		/// disposed before the exception is rethrown.
		/// </summary>
		private static DeviceConnectApi Connect()
		{
			var api = new DeviceConnectApi();
			try
			{
				api.Connect(_host, HubPort);
				if (_apikey == null)
					_session = api.Login(_username, _password);
				else
					_session = api.LoginWithApiKey(_username, _apikey);
			}
			catch
			{
				api.Dispose();
				throw;
			}
			return api;
		}

		/// <summary>
		/// Only connects and logs in; a failure shows up as an exception from Connect.
		/// </summary>
		private static void Ping()
		{
			EnsureConnection();
		}

		private static void GenerateInterfaceDefinitions()
		{
			// Builds metadata for the assemblies that hold the peer type and the hub and gateway
			// service interfaces, passing ClientDependency.Mobile, and prints it as indented JSON.
			var module = new MetaModule(new[]
				{
					typeof (AirStreamPeer).Assembly,
					typeof (IAirStreamHubService).Assembly,
					typeof (IAirStreamGatewayService).Assembly,
				}, ClientDependency.Mobile);

			PrintLine("{0}", Json.SerializePretty(module, true));
		}

		/// <summary>
		/// Opens 1000 connections on parallel threads, each logging in with the current credentials
		/// and printing its index or its exception, then joins all threads before printing Done.
		/// GetOneDevice runs first, so DeviceNotFound is thrown when no device is available.
		/// </summary>
		private static void StressTest()
		{
			EnsureConnection();
			EnsureSingleOperation("StressTest");
			var device = GetOneDevice(DeviceOperatingSystem.Auto);

			var threads = new List<Thread>();
			for (int i = 0; i < 1000; i++)
			{
				// Copies the loop variable, because a for-loop variable is shared by all lambdas;
				// without this, threads could print the same or a later index.
				var counter = i;
				var thread = new Thread(() =>
					{
						try
						{
							// Each thread owns its own API instance, disposed when it finishes, so
							// threads share no connection state.
							using (var api = new DeviceConnectApi())
							{
								api.Connect(_host, HubPort);
								if (_apikey == null)
									api.Login(_username, _password);
								else
									api.LoginWithApiKey(_username, _apikey);
								PrintLine("{0} done", counter);
							}
						}
						catch (Exception ex)
						{
							PrintLine("{0} exception: {1}", counter, GetExceptionString(ex));
						}
					});
				threads.Add(thread);
				thread.Start();
			}
			foreach (var thread in threads)
			{
				thread.Join();
			}

			PrintLine("Done");
		}

		/// <summary>
		/// Collects the devices, the applications and the current user's API token, then runs the
		/// tester against the hub and blocks until it completes.
		/// </summary>
		private static void AppiumSelfTest(String options)
		{
			EnsureConnection();

			var devices = _api.GetAllDevices();
			var apps = _api.GetAllApplications(false);
			var apiToken = _api.GetMyApiToken();

			using (var tester = new AppiumSelfTester(_api.Hub, options, _host, devices, apps, _username, apiToken))
				tester.Run().Wait();
		}

		/// <summary>
		/// Runs the browser self-test against the shared API and blocks on its task until it
		/// completes.
		/// </summary>
		private static void NativeBrowserSelfTest(String options)
		{
			EnsureConnection();

			using (var tester = new NativeBrowserSelfTester(_api, options, _host))
				tester.Run().Wait();
		}

		/// <summary>
		/// Runs the concurrency test with a fixed account and device serial.
		/// </summary>
		private static void ConcurrencyTest1()
		{
			ConcurrencyTestCore("user1@mail.example", "<user1-password>", "01bb499f0b22f1da");
		}

		/// <summary>
		/// Same test as above, with a second fixed account and serial.
		/// </summary>
		private static void ConcurrencyTest2()
		{
			ConcurrencyTestCore("user2@mail.example", "<user2-password>", "DLXLNGEWFCM9");
		}

		/// <summary>
		/// Logs in once, then 5000 times opens a new connection, resumes the session by its token
		/// and checks that the resumed user is the same. It stops at the first mismatch. Each round
		/// also looks up the device with the given serial, and First throws if that device is not
		/// listed.
		/// </summary>
		private static void ConcurrencyTestCore(string username, string pass, string serial)
		{
			IUserSession session;
			using (var api = new DeviceConnectApi())
			{
				api.Connect(_host, HubPort);
				session = api.Login(username, pass);
			}

			for (int i = 0; i < 5000; i++)
			{
				using (var api = new DeviceConnectApi())
				{
					api.Connect(_host, HubPort);
					// The resumed session replaces the old one, so each round resumes from the
					// latest token.
					var s = api.ResumeSession(session.SessionToken);
					if (session.User.UserName == s.User.UserName)
					{
						PrintLine("Session {0} resumed", session.User.UserName);
						session = s;
					}
					else
					{
						PrintLine("ERROR WRONG USER RECEIVED: {0} sent, {1} received", session.User.UserName, s.User.UserName);
						return;
					}

					var _ = api.GetAllDevices().Where(d => d.SerialNumber == serial).First();
				}
			}

			PrintLine("Complete");
		}

		/// <summary>
		/// Single-device commands call this so that they refuse to run once -bulk has been given.
		/// </summary>
		private static void EnsureSingleOperation(string command)
		{
			if (_bulkOperations)
				throw new CliException("NotSupported", "Command '{0}' not supported for bulk operations", command);
		}

		/// <summary>
		/// Dequeues options from the front of the queue only while their command is in the given
		/// list, compared in lower case. It stops at the first other option, so sub-options must
		/// directly follow their command. For a queue of -format json, -o out.csv, -device x with
		/// names -format and -o, the first two are removed and -device stays. A repeated option
		/// overwrites the earlier entry, and keys keep the option's own text.
		/// </summary>
		private static Dictionary<string, CommandOption> GetAndRemoveArguments(Queue<CommandOption> options, params string[] arguments)
		{
			var retVal = new Dictionary<String, CommandOption>();
			var args = new HashSet<string>(arguments.Select(t => (t ?? "").ToLowerInvariant()));
			while (options.Count > 0)
			{
				var next = options.Peek();
				if (!args.Contains((next.Command ?? "").ToLowerInvariant()))
					break;
				options.Dequeue(); // remove it.
				retVal[next.Command] = next;
			}
			return retVal;
		}

		/// <summary>
		/// Throws ArgumentNullException, not CliException, so a missing argument is not covered by
		/// -continue unless the caller catches it.
		/// </summary>
		private static CommandOption RequireArgument(Dictionary<string, CommandOption> args, string name)
		{
			CommandOption ret;
			if (!args.TryGetValue(name, out ret))
			{
				throw new ArgumentNullException(name, name + " is required.");
			}
			return ret;
		}

		private static string RequireStringArgument(Dictionary<string, CommandOption> args, string name)
		{
			return RequireArgument(args, name).Parameter;
		}

		private static int RequireIntArgument(Dictionary<string, CommandOption> args, string name)
		{
			return ParseInt(RequireArgument(args, name));
		}

		/// <summary>
		/// Non-numeric text raises a CliException naming the option and the expected numerical
		/// value.
		/// </summary>
		private static int ParseInt(CommandOption option)
		{
			var val = option.Parameter;
			int parsed;
			if (Int32.TryParse(val, out parsed))
				return parsed;
			throw new CliException(option, "numerical value");
		}

		/// <summary>
		///   Valid dates have a format of YYYY-MM-DD or YYYY/MM/DD or YYYY\MM\DD
		/// </summary>
		/// <param name="option"></param>
		/// <returns></returns>
		private static DateTime ParseDate(CommandOption option)
		{
			// The pattern is not anchored, so IsMatch succeeds when the date appears anywhere in
			// the text. Split then yields at most three chunks, and any trailing text in the last
			// chunk makes int.Parse fail.
			var regex = new Regex(@"\d{4}[-/\\]\d{2}[-/\\]\d{2}");
			if (option.Parameter != null && regex.IsMatch(option.Parameter))
			{
				var chunks = option.Parameter.Split(new char[] { '-', '/', '\\' }, 3);
				try
				{
					// An impossible month or day, or extra text, throws inside the try; the catch
					// falls through to the format error below.
					var date = new DateTime(int.Parse(chunks[0]), int.Parse(chunks[1]), int.Parse(chunks[2]));
					// The new DateTime has an unspecified kind, which ToUniversalTime treats as
					// local time, so the result is local midnight of that day expressed in UTC.
					date = date.ToUniversalTime();
					return date;
				}
				catch { }
			}
			throw new CliException(option, "YYYY-MM-DD format");
		}

		private static Stream GetResource(string filename)
		{
			// Resource names are the assembly's namespace prefix plus the file name, so help.txt
			// must be embedded under that namespace.
			var strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeldaRen.DeviceConnect.Cli." + filename);
			if (strm == null)
				throw new FileNotFoundException(String.Format("Unable to find resource '{0}'", filename));
			return strm;
		}

		/// <summary>
		/// Returns null unless native automation is on; callers must handle the null case.
		/// </summary>
		private static IPropertyValue[] GetApplicationOptions()
		{
			if (_nativeAutomation)
				return PropertyValue.CreateArray(ApplicationLaunchOptions.NativeAutomation, "true");

			return null;
		}

		/// <summary>
		/// Deletes every app whose file name equals the argument, or whose application identifier
		/// ends with it, both compared without case. The list is fetched with true, not taken from
		/// the cache, and the count printed is the number of matches.
		/// </summary>
		private static void DeleteAllApps(string filename)
		{
			EnsureConnection();
			var apps = _api.GetAllApplications(true);
			if (apps == null)
				return;

			apps = apps
				.Where(a => String.Equals(a.FileName, filename, StringComparison.InvariantCultureIgnoreCase) || (a.ApplicationIdentifier ?? "").EndsWith(filename, StringComparison.InvariantCultureIgnoreCase))
				.ToArray();

			foreach (var app in apps)
				_api.DeleteApplication(app);

			_appsCache = null;
			PrintLine("{0} {1} app(s) deleted.", filename, apps.Length);
		}

		/// <summary>
		/// Resolves the app against the -device device when one is set, so only apps of that
		/// device's OS can match.
		/// </summary>
		private static void DeleteApp(string app)
		{
			EnsureConnection();
			var appObject = GetApp(app, GetSpecifiedDevice());
			_api.DeleteApplication(appObject);
			_appsCache = null;
		}

		/// <summary>
		/// Writes the original upload into the current directory; GetFileName drops any directory
		/// part stored with the app.
		/// </summary>
		private static void Download(string appName)
		{
			EnsureConnection();
			var appObject = GetApp(appName, GetSpecifiedDevice());
			byte[] data = _api.DownloadOriginal(appObject);
			File.WriteAllBytes(Path.GetFileName(appObject.FileName), data);
		}

		/// <summary>
		/// Accepts only existing .ipa or .apk files, with the extension compared in lower case. The
		/// file is streamed to the server under its own name, and the cache is cleared so the new
		/// app can be found.
		/// </summary>
		private static IApplication Upload(string path)
		{
			EnsureConnection();
			// Validate the file path first
			if (!File.Exists(path))
				throw new CliException("InvalidPath", "Application path '{0}' does not exist.", path);

			// Ensure the apk/ipa extension matches the operating system
			var ext = Path.GetExtension(path).ToLowerInvariant();
			if (ext != ".ipa" && ext != ".apk")
				throw new CliException("InvalidFileType", "File type '{0}' not allowed.", ext);

			using (var file = File.OpenRead(path))
			{
				var result = _api.Upload(file, Path.GetFileName(path));
				_appsCache = null;
				return result;
			}
		}

		/// <summary>
		/// A -name option directly after -upload renames the new app; a blank name is rejected
		/// after the upload has already happened.
		/// </summary>
		private static IApplication UploadCommand(CommandOption option, Queue<CommandOption> options)
		{
			var app = Upload(option.Parameter);

			var args = GetAndRemoveArguments(options, "-name");
			CommandOption nameArg;
			if (args.TryGetValue("-name", out nameArg))
			{
				var name = nameArg.Parameter;
				if (String.IsNullOrWhiteSpace(name))
					throw new CliException("InvalidApplicationName", "Invalid application name.");

				_api.RenameApplication(app.Id, name);
			}
			return app;
		}

		/// <summary>
		/// Lists applications once per cache lifetime; uploads and deletes clear the cache.
		/// </summary>
		private static IApplication[] GetAllApplications()
		{
			if (_appsCache == null)
				_appsCache = _api.GetAllApplications(false);
			return _appsCache;
		}

		/// <summary>
		/// An empty descriptor falls back to the last one used, and a non-empty one becomes the new
		/// default. A path to an existing file is uploaded and its new ID is remembered, so a later
		/// command without an app reuses that upload. Otherwise the cached list is narrowed by -os
		/// and by the device's OS, then matched by ID, then by name through MatchApp.
		/// </summary>
		private static IApplication GetApp(String app, IDevice forDevice, bool installedApplicationsOnly = false)
		{
			EnsureConnection();

			if (String.IsNullOrWhiteSpace(app))
				app = _appName;
			else
				_appName = app;

			if (String.IsNullOrWhiteSpace(app))
				throw new CliException("InvalidApp", "Invalid app specified.");

			if (File.Exists(app))
			{
				var file = Upload(app);
				_appName = file.Id.ToString();
				return file;
			}
			else
			{
				var apps = GetAllApplications();
				if (apps == null)
					throw new CliException("NoUploadedApps", "No uploaded apps.");

				if (_os != null)
					apps = apps.Where(a => a.OperatingSystem == _os.Value).ToArray();

				if (forDevice != null)
					apps = apps.Where(a => a.OperatingSystem == forDevice.OperatingSystem).ToArray();

				// IDs are compared as strings without case, so a full GUID in any case selects
				// that exact app before any name matching.
				var exact = apps.FirstOrDefault(a => String.Compare(a.Id.ToString(), app, true) == 0);
				if (exact != null)
					return exact;

				try
				{
					return MatchApp(app, apps);
				}
				catch (CliException ex)
				{
					// For uninstall, an ambiguous name is retried against the apps installed on
					// the device, fetched with IncludeInstalledApplications. This needs a device;
					// without one, a DeviceRequired error replaces the ambiguity error.
					if (ex.Code == "AmbiguousMatch" && installedApplicationsOnly)
					{
						if (forDevice == null)
							// Cannot complete.
							throw new CliException("DeviceRequired", "This operation requires a device to be specified.");
						var options = new IQueryOption[] { QueryOption.Create("IncludeInstalledApplications", true) };
						forDevice = _api.GetDevice(forDevice.Id, options);

						return MatchApp(app, forDevice.InstalledApplications);
					}

					throw;
				}
			}
		}

		/// <summary>
		/// Drops apps without a display name and groups the rest by name, newest first in each
		/// group. Three tiers are tried in order: exact name, name prefix, then prefix of the last
		/// dot-separated segment, all without case. The first tier with exactly one group wins and
		/// GetAppByVersion picks the build; several groups throw AmbiguousMatch, and no match in
		/// any tier throws NoMatches.
		/// </summary>
		private static IApplication MatchApp(string descriptor, IApplication[] apps)
		{
			// Filter by ones with display names
			apps = apps.Where(a => !String.IsNullOrEmpty(a.DisplayName)).ToArray();

			// Order by version first, then build version and finally version counter so we preference the newest apps.
			var groups = apps
				.OrderByDescending(a => a.Version)
				.ThenByDescending(a => a.BuildVersion)
				.ThenByDescending(a => a.VersionCounter)
				.GroupBy(a => a.DisplayName)
				.ToArray();

			// Exact match
			var matches = groups.Where(a => string.Compare(a.Key, descriptor, true) == 0).ToArray();
			// Grouping is case-sensitive, so names differing only in case form separate groups and
			// make the exact tier ambiguous.
			if (matches.Length == 1)
			{
				return GetAppByVersion(matches[0]);
			}
			if (matches.Length > 1)
			{
				throw new CliException("AmbiguousMatch", "{0} apps match that name.", matches.Length);
			}

			var lowerName = descriptor.ToLower();
			matches = groups.Where(a => a.Key.ToLower().StartsWith(lowerName)).ToArray();
			if (matches.Length == 1)
			{
				return GetAppByVersion(matches[0]);
			}
			if (matches.Length > 1)
			{
				throw new CliException("AmbiguousMatch", "{0} apps start with that name.", matches.Length);
			}

			// Since the app name can be identical, we allow users to specify prefix for the displayname as from device onject it does not have prefix (i.e.: it only has 'real' package name).
			// That requires us to also search using last chunk of app name
			matches = groups.Where(a => a.Key.ToLower().Split(new[] { '.' }).Last().StartsWith(lowerName)).ToArray();
			// For a group named com.example.reader, the descriptor "read" fails the earlier tiers
			// but matches here on the segment "reader".
			if (matches.Length == 1)
			{
				return GetAppByVersion(matches[0]);
			}

			if (matches.Length > 1)
			{
				throw new CliException("AmbiguousMatch", "{0} apps start with that name after a dot separator.", matches.Length);
			}

			throw new CliException("NoMatches", "No apps match that name.");
		}

		/// <summary>
		/// Without -version, the first app of the group, which is the newest after MatchApp's sort,
		/// is returned. Otherwise each app gets the key Version/BuildVersion#Counter, such as
		/// 2.1/45#3. _version is tried as the whole key, then as a counter once '#' is removed,
		/// then as a key prefix without case. So "#3" or "3" selects counter 3, and "2.1" matches
		/// every 2.1 build, which is ambiguous when there are several.
		/// </summary>
		private static IApplication GetAppByVersion(IGrouping<string, IApplication> group)
		{
			if (_version == null)
				return group.First();

			var appsWithVersion = group.Select(g => new { App = g, Version = String.Concat(g.Version, "/", g.BuildVersion, "#", g.VersionCounter) }).ToArray();

			// by full App Version + BuildNumber if available, then show results ordered by newest
			var appsWithExactVersion = appsWithVersion.Where(a => a.Version == _version).ToArray();
			if (appsWithExactVersion.Length == 1)
				return appsWithExactVersion[0].App;

			if (appsWithExactVersion.Length > 1)
				throw new CliException("AmbiguousMatch", "{0} {1} apps have that version.", appsWithExactVersion.Length, group.Key);

			// by version counter, used to differentiate duplicate versions
			int versionCounter;
			// A purely numeric version such as "2" is tried as a counter before the prefix match,
			// so it can select counter 2 rather than a version starting with 2.
			if (Int32.TryParse(_version.Replace("#", ""), out versionCounter))
			{
				var appWithTheCounter = group.FirstOrDefault(a => a.VersionCounter == versionCounter);
				if (appWithTheCounter != null)
					return appWithTheCounter;

			}
			// partial match against the App Version + BuildNumber, show the newest first
			appsWithExactVersion = appsWithVersion.Where(a => a.Version.ToLower().StartsWith(_version.ToLower())).ToArray();
			if (appsWithExactVersion.Length == 1)
				return appsWithExactVersion[0].App;

			if (appsWithExactVersion.Length > 1)
				throw new CliException("AmbiguousMatch", "{0} {1} apps start with that version.", appsWithExactVersion.Length, group.Key);

			throw new CliException("VersionMismatch", "No versions of {0} match version {1}", group.Key, _version);
		}

		/// <summary>
		/// Filter words are separated by commas or spaces. Each is either an OS name, which keeps
		/// that OS, or text that must appear in the display name; apps without a display name pass
		/// the text filter. Results are grouped by OS, and within that by name plus version,
		/// showing one line per group.
		/// </summary>
		private static void AppList(String filter)
		{
			EnsureConnection();

			var apps = _api.GetAllApplications(false);
			if (apps == null)
			{
				PrintLine("No uploaded apps.");
				return;
			}

			if (!String.IsNullOrEmpty(filter))
			{
				var filters = filter
					.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(p => p.ToLower());

				foreach (var part in filters)
				{
					DeviceOperatingSystem osFilter;
					if (Utility.TryParseEnumName(part, true, out osFilter))
						apps = apps.Where(a => a.OperatingSystem == osFilter).ToArray();
					else
						apps = apps.Where(a => a.DisplayName == null || a.DisplayName.ToLower().Contains(part)).ToArray();
				}
			}

			if (_os != null)
				apps = apps.Where(a => a.OperatingSystem == _os.Value).ToArray();

			if (apps.Length == 0)
			{
				PrintLine("No uploaded apps.");
				return;
			}

			var operatingSystems = apps
				.OrderBy(a => a.DisplayName)
				.ThenByDescending(a => a.Version)
				.ThenByDescending(a => a.BuildVersion)
				.Select(a => new
				{
					App = a,
					NameAndVersion = a.DisplayName + " " + a.Version
				})
				.GroupBy(a => a.App.OperatingSystem)
				.OrderBy(a => a.Key)
				.ToArray();

			foreach (var operatingSystem in operatingSystems)
			{
				PrintLine("{0}:", operatingSystem.Key);
				foreach (var g in operatingSystem.GroupBy(a => a.NameAndVersion))
				{
					var appInfos = g.First().App;
					var count = g.Count();
					// When several uploads share a name and version, for example three, the line
					// shows " #<counter> of 3", where the counter is that of the first app in the
					// group.
					var countString = count > 1 ? " #" + appInfos.VersionCounter + " of " + count : "";
					PrintLine(" {0} {1}{2} (min {3}, uploaded {4}) {5}", appInfos.DisplayName, appInfos.Version + "/" + appInfos.BuildVersion, countString, appInfos.MinimumOperatingSystemVersion, appInfos.CreatedDate, appInfos.Id);
				}
			}
		}

		/// <summary>
		/// If the device lacks native automation support while the flag is on, _continue is cleared
		/// so the error stops the run even with -continue. A failed install is retried once with
		/// ForceInstall only when -retry is set and the failure is recoverable. Any remaining
		/// failure throws a plain Exception, which RunCommands does not catch.
		/// </summary>
		private static void InstallApplicationCore(IDevice device, IApplication app)
		{
			if (_nativeAutomation && !device.SupportsNativeAutomation())
			{
				_continue = false;
				throw new CliException("NotSupported", "The device {0} does not support native automation.", device.Name);
			}
			var result = _api.InstallApplication(device, app, GetApplicationOptions(), false);

			if (result.IsSuccess)
				return;

			if (_retry && result.Recoverable)
			{
				// Copies the launch options, or starts an empty list, so that ForceInstall can be
				// added for the forced second attempt.
				var options = GetApplicationOptions() == null ? new List<IPropertyValue>() : GetApplicationOptions().ToList();
				options.Add(PropertyValue.Create("ForceInstall", true));
				result = _api.InstallApplication(device, app, options.ToArray(), true);
				if (result.IsSuccess)
					return;
			}

			throw new Exception(result.Message);
		}

		/// <summary>
		/// Spaces are removed, so "2.1 / 45" is stored as "2.1/45" for comparison with the version
		/// keys in GetAppByVersion.
		/// </summary>
		private static void Version(string version)
		{
			if (String.IsNullOrWhiteSpace(version))
				throw new CliException("InvalidVersion", "Invalid version specified.");

			_version = version.Replace(" ", "");
		}

		private static void Retry()
		{
			_retry = true;
		}

		/// <summary>
		/// Re-fetches each device by ID to print its full record; in bulk mode this covers every
		/// device that matches the pattern.
		/// </summary>
		private static void Detail()
		{
			var devices = GetDevices(DeviceOperatingSystem.Auto);

			foreach (var d in devices)
			{
				var device = _api.GetDevice(d.Id, null);
				PrintLine("ID: {0}", device.Id);
				PrintLine("Availability: {0}", device.Availability);
				PrintLine("Name: {0}", device.Name);
				PrintLine("Model: {0} {1}", device.FriendlyModel, device.Model);
				PrintLine("OS: {0} {1}", device.OperatingSystem, device.OperatingSystemVersion);
				PrintLine("MAC: {0}", device.MacAddress);
				PrintLine("Serial: {0}", device.SerialNumber);
				PrintLine("Manufacturer: {0}", device.Manufacturer);
				PrintLine("Vendor ID: {0}", device.VendorUniqueIdentifier);
				PrintLine("Vendor Device Name: {0}", device.VendorDeviceName);
				PrintLine("Battery: {0} {1}%", device.BatteryStatus, device.BatteryPercentCharged);
				PrintLine("Disk: {0}/{1} mb", device.DiskSpace, device.DiskSpaceUsed);
				if (!String.IsNullOrEmpty(device.RetainedByDisplayName))
					PrintLine("Retained By: {0}", device.RetainedByDisplayName);
				if (!String.IsNullOrEmpty(device.Location))
					PrintLine("Location: {0}", device.Location);
				if (device.SlotNumber != null)
					PrintLine("Slot: {0}", device.SlotNumber);
				if (!device.Enabled)
					PrintLine("Status: Disabled");
				if (device.InstalledApplications != null)
				{
					PrintLine("Applications installed:");
					foreach (var app in device.InstalledApplications)
						PrintLine("{0}", app.DisplayName);
				}
			}
		}

		/// <summary>
		/// The OS name is parsed without regard to case; an invalid name lists the valid names,
		/// leaving out Unknown.
		/// </summary>
		private static void OS(string os)
		{
			DeviceOperatingSystem val;
			if (Utility.TryParseEnumName(os, true, out val))
				_os = val;
			else
				throw new CliException("InvalidOS", "Invaid os filter specified.  Valid filters: " + String.Join(", ", Enum.GetNames(typeof(DeviceOperatingSystem)).Where(s => s != "Unknown")));
		}

		/// <summary>
		/// Lists non-deleted devices sorted by name, each with a prebuilt text line used for both
		/// display and free-text filtering. By default only Available devices appear.
		/// Comma-separated words in the parameter adjust this: a status name sets the status
		/// filter, an OS name narrows by OS, and all drops the status filter. simple prints names
		/// only, delimited prints tab-separated columns, and enabled or disable filter on Enabled.
		/// inuse keeps retained devices, available keeps unretained devices the user may retain,
		/// and any other word must appear in the text line.
		/// </summary>
		private static void DeviceList(CommandOption devicelist, Queue<CommandOption> options)
		{
			EnsureConnection();
			// Create a source dataset
			var allDevices = _api.GetAllDevices()
				.Where(t => !t.Deleted)
				.OrderBy(d => d.Name)
				.Select(d => new { Device = d, Text = string.Format(" {0} ({1} {2} {3} {4} {5}){6}", d.Name, d.FriendlyModel, d.OperatingSystem, d.OperatingSystemVersion, d.SerialNumber, d.Enabled ? "Enabled" : "Disabled", (d.RetainedById != null && d.RetainedById != Guid.Empty) ? " [" + d.RetainedByDisplayName + "]" : "") }).ToArray();

			// Default options
			bool simpleOutput = true;
			bool delimitedOutput = false;
			DeviceAvailabilityStatus? statusFilter = DeviceAvailabilityStatus.Available;
			bool? enabledFilter = null;

			// Filtering
			var filterArguments = devicelist.Parameter;
			if (!String.IsNullOrEmpty(filterArguments))
			{
				var filters = filterArguments
					.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(p => p.ToLower());

				foreach (var part in filters)
				{
					DeviceAvailabilityStatus statusArg;
					DeviceOperatingSystem osFilter;
					// Status names are tried before OS names, so a word that parses as both is
					// taken as a status.
					if (Utility.TryParseEnumName(part, true, out statusArg))
					{
						statusFilter = statusArg;
					}
					else if (Utility.TryParseEnumName(part, true, out osFilter))
					{
						allDevices = allDevices.Where(d => d.Device.OperatingSystem == osFilter).ToArray();
					}
					else if (part == "all")
					{
						statusFilter = null;
					}
					else if (part == "simple")
					{
						simpleOutput = false;
					}
					else if (part == "delimited")
					{
						delimitedOutput = true;
					}
					else if (part == "enabled")
					{
						enabledFilter = true;
					}
					else if (part == "disable")
					{
						enabledFilter = false;
					}
					else if (part == "inuse")
					{
						allDevices = allDevices.Where(d => d.Device.RetainedById != null).ToArray();
					}
					else if (part == "available")
					{
						// Relies on _session, which EnsureConnection at the top of this method has
						// set.
						allDevices = allDevices.Where(d => d.Device.CanUserRetain(_session.User))
							.Where(d => d.Device.RetainedById == null).ToArray();
					}
					else
					{
						allDevices = allDevices.Where(d => d.Text.ToLower().Contains(part)).ToArray();
					}
				}
			}

			// The status filter is applied after all words are read, so the last status word, or
			// all, decides which status is kept.
			allDevices = allDevices.Where(d =>
			{
				if (statusFilter != null)
				{
					if (d.Device.Availability != statusFilter)
						return false;
				}
				return true;
			}).ToArray();

			if (_os != null)
				allDevices = allDevices.Where(d => d.Device.OperatingSystem == _os.Value).ToArray();

			if (enabledFilter != null)
				allDevices = allDevices.Where(d => d.Device.Enabled == enabledFilter.Value).ToArray();

			// Output options
			var outputOptions = GetAndRemoveArguments(options, "-format", "-o");
			if (outputOptions.ContainsKey("-format"))
			{
				var flatRows = allDevices.Select(t => new DeviceListExportModel(t.Device)).ToArray();
				var s = SerializeExport(outputOptions, flatRows);
				FileOrConsole(outputOptions, s);
				return;
			}

			if (delimitedOutput)
			{
				// Print a list of columns first
				var columns = (typeof(IDeviceDescription).GetVariables()).ToList();
				columns.AddRange(typeof(IDevice).GetVariables());
				columns.RemoveAll(v => v.Name.EndsWith("Applications"));
				PrintLine("{0}", String.Join("\t", columns.Select(v => v.Name)));
				foreach (var d in allDevices)
				{
					PrintLine("{0}", String.Join("\t", columns.Select(v => String.Format("{0}", v.GetValue(d.Device)))));
				}
			}
			else
			{
				if (allDevices.Length == 0)
				{
					PrintLine("No devices detected.");
				}
				else
				{
					// Busy devices are shown under Available, and the groups are printed in
					// descending order of status value.
					foreach (var group in allDevices.GroupBy(d => d.Device.Availability == DeviceAvailabilityStatus.Busy ? DeviceAvailabilityStatus.Available : d.Device.Availability).OrderByDescending(g => g.Key))
					{
						if (simpleOutput)
							PrintLine("{0}:", group.Key);
						foreach (var device in group)
						{
							if (simpleOutput)
								PrintLine(device.Text);
							else
								PrintLine(device.Device.Name);
						}
					}
				}
			}
		}

		/// <summary>
		/// Works on exactly one device and passes the filter text to the server unchanged.
		/// </summary>
		private static void Log(string filterSpec)
		{
			EnsureConnection();
			EnsureSingleOperation("Log");
			var device = GetOneDevice(DeviceOperatingSystem.Auto);
			PrintLine(_api.GetLogBuffer(device.Id, filterSpec));
		}

		/// <summary>
		/// Rejects an empty name, so _deviceName is either null or non-empty, which IsDevicePresent
		/// and GetSpecifiedDevice rely on.
		/// </summary>
		private static void SetDevice(string device)
		{
			if (String.IsNullOrEmpty(device))
				throw new CliException("InvalidDevice", "Invalid device specified.");
			_deviceName = device;
		}

		private static bool IsDevicePresent()
		{
			// So doing it like this allows us to verify tha the device was null in the config file
			return _deviceName != null;
		}

		/// <summary>
		/// Escapes the pattern, then turns * into any run of characters and ? into at most one
		/// character; the result is anchored and ignores case. For example, lab-* matches Lab-01
		/// but not MyLab-01.
		/// </summary>
		private static Regex WildcardsToRegex(string wildcardPattern)
		{
			var start = Regex.Escape(wildcardPattern)
			                 .Replace(@"\*", ".*")
			                 .Replace(@"\?", ".?");

			return new Regex("^" + start + "$", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Without bulk mode, returns the single device from GetOneDevice. In bulk mode -device is
		/// required and is used as a wildcard over every device name, and the matches are then
		/// filtered by OS, availability and enabled state.
		/// </summary>
		private static IEnumerable<IDevice> GetDevices(DeviceOperatingSystem suggestedDeviceOS = DeviceOperatingSystem.Auto, Boolean includeOffline = false, Boolean includeDisabled = false)
		{
			if (!_bulkOperations)
				return new[] { GetOneDevice(suggestedDeviceOS, includeOffline, includeDisabled) };

			if (String.IsNullOrEmpty(_deviceName))
				throw new CliException("DeviceRequired", "The -device (or -d) option is required for bulk operations.");

			EnsureConnection();

			var devices = _api.GetAllDevices()
				.OrderBy(d => d.Name).ToArray();

			var regex = WildcardsToRegex(_deviceName);
			return FilterDevices(
				devices.Where(d => regex.IsMatch(d.Name)),
				suggestedDeviceOS,
				includeOffline,
				includeDisabled);
		}

		/// <summary>
		/// Auto means any OS. Unavailable devices are dropped unless includeOffline is set, and
		/// disabled devices unless includeDisabled is set. The filters are deferred until the
		/// result is enumerated.
		/// </summary>
		private static IEnumerable<IDevice> FilterDevices(IEnumerable<IDevice> devices, DeviceOperatingSystem os, bool includeOffline, bool includeDisabled)
		{
			if (os != DeviceOperatingSystem.Auto)
				devices = devices.Where(t => t.OperatingSystem == os);

			if (!includeOffline)
				devices = devices.Where(d => d.Availability != DeviceAvailabilityStatus.Unavailable);

			if (!includeDisabled)
				devices = devices.Where(d => d.Enabled);

			return devices;
		}

		/// <summary>
		/// Returns null in bulk mode or when no device is named, so app lookups then skip the
		/// device OS filter.
		/// </summary>
		private static IDevice GetSpecifiedDevice()
		{
			if (_bulkOperations)
				return null;


			if (String.IsNullOrEmpty(_deviceName))
				return null;

			return GetOneDevice();
		}

		/// <summary>
		/// With no name, returns the first device by name that passes the filters, or throws
		/// DeviceNotFound. With a name, online devices are searched before offline ones, so an
		/// online match wins over an offline one with the same name; the suggested OS is not
		/// applied in that case. An offline or disabled match is then rejected unless allowed.
		/// </summary>
		private static IDevice GetOneDevice(DeviceOperatingSystem suggestedDeviceOS = DeviceOperatingSystem.Auto, Boolean includeOffline = false, Boolean includeDisabled = false)
		{
			EnsureConnection();
			var devices = _api.GetAllDevices()
				.OrderBy(d => d.Name).ToArray();

			IDevice one = null;

			// No device specified, try to get an available device.
			if (String.IsNullOrEmpty(_deviceName))
			{
				// First see if there are any "available" devices 
				devices = FilterDevices(devices, suggestedDeviceOS, includeOffline, includeDisabled).ToArray();
				one = devices.FirstOrDefault();
				if (one != null)
					return one;

				throw new CliException("DeviceNotFound", "No devices available.");
			}

			one = GetDeviceCore(devices.Where(d => d.Availability != DeviceAvailabilityStatus.Unavailable).ToArray());
			if (one == null)
			{
				one = GetDeviceCore(devices.Where(d => d.Availability == DeviceAvailabilityStatus.Unavailable).ToArray());
				if (one == null)
					throw new CliException("DeviceNotFound", "Device '{0}' not found.", _deviceName);
			}

			if (!includeOffline && one.Availability == DeviceAvailabilityStatus.Unavailable)
				throw new CliException("DeviceInaccessible", "Device '{0}' is offline.", _deviceName);

			if (!includeDisabled && !one.Enabled)
				throw new CliException("DeviceInaccessible", "Device '{0}' is disabled.", _deviceName);

			return one;
		}

		/// <summary>
		/// Tries the ID, then the serial number, then the exact name, then a name prefix, each
		/// without case, returning the first hit in name order. So "pho" returns Phone A before
		/// Phone B, but only if no device has "pho" as its ID, serial or full name.
		/// </summary>
		private static IDevice GetDeviceCore(IDevice[] devices)
		{
			var one = devices.FirstOrDefault(d => string.Compare(d.Id.ToString(), _deviceName, true) == 0);
			if (one != null)
				return one;

			one = devices.FirstOrDefault(d => string.Compare(d.SerialNumber, _deviceName, true) == 0);
			if (one != null)
				return one;

			one = devices.FirstOrDefault(d => String.Compare(d.Name, _deviceName, true) == 0);
			if (one != null)
				return one;

			one = devices.FirstOrDefault(d => d.Name.StartsWith(_deviceName, StringComparison.CurrentCultureIgnoreCase));

			return one;
		}

		/// <summary>
		/// Resolves the app once per device with that device's OS, so in bulk mode each device can
		/// get the build that matches its platform.
		/// </summary>
		private static void Install(string app)
		{
			EnsureConnection();

			foreach (var device in GetDevices())
			{
				var appObject = GetApp(app, device);
				InstallApplicationCore(device, appObject);
			}
		}

		/// <summary>
		/// Passes installedApplicationsOnly so that an ambiguous name can be resolved against the
		/// apps installed on the device; data is kept when -preserve was given earlier.
		/// </summary>
		private static void Uninstall(string app)
		{
			EnsureConnection();
			foreach (var device in GetDevices())
			{
				var appObject = GetApp(app, device, true);
				_api.UninstallApplication(device, appObject, _preserveData);
			}
		}

		/// <summary>
		/// In bulk mode only the ticket from the last retained device is kept for Forward.
		/// </summary>
		private static void Retain()
		{
			EnsureConnection();
			foreach (var device in GetDevices())
			{
				_ticket = _api.RetainDevice(device);
			}
		}

		private static void Release()
		{
			EnsureConnection();
			foreach (var device in GetDevices())
			{
				_api.ReleaseDevice(device);
			}
		}

		private static void Launch(string app)
		{
			EnsureConnection();
			foreach (var device in GetDevices())
			{
				_api.LaunchApplication(device, GetApp(app, device));
			}
		}

		private static void Reboot()
		{
			EnsureConnection();
			foreach (var device in GetDevices())
			{
				_api.RebootDevice(device);
			}
		}

		/// <summary>
		/// Allows offline and disabled devices, since renaming does not need the device to be
		/// usable.
		/// </summary>
		private static void RenameDevice(string name)
		{
			EnsureConnection();
			EnsureSingleOperation("RenameDevice");

			var device = GetOneDevice(DeviceOperatingSystem.Auto, true, true);
			var oldName = device.Name;
			_api.UpdateDeviceName(device, name);
			PrintLine("{0} renamed to {1}", oldName, name);
		}

		/// <summary>
		/// The parameter is a local port and an optional device port separated by a single space;
		/// the device port defaults to the local one. So 8080 forwards 8080 to 8080, and "9000 80"
		/// forwards local 9000 to device 80. Extra spaces produce an empty entry that fails
		/// parsing. A device is retained first when there is no ticket yet.
		/// </summary>
		private static void Forward(string portStr)
		{
			EnsureConnection();
			if (_ticket == null)
				Retain();

			var ports = portStr.Trim().Split(' ');

			int port;
			if (!int.TryParse(ports[0], out port))
				throw new CliException("InvalidPort", "Invalid port number: {0}.", ports[0]);

			var devicePort = port;

			if (ports.Length > 1 && !int.TryParse(ports[1], out devicePort))
				throw new CliException("InvalidPort", "Invalid port number: {0}.", ports[1]);

			// The proxy keeps running after this method returns; the flag below makes RunCommands
			// wait forever instead of exiting.
			var proxy = new DeviceConnectProxy(_ticket, _host);
			proxy.Start(port, devicePort);

			// Keep main thread alive.
			_hasForwardedPorts = true;
		}

		/// <summary>
		/// Creates an empty file, or truncates an existing one.
		/// </summary>
		private static void Touch(string path)
		{
			File.WriteAllText(path, "");
		}

		private static void PrintDeviceLine(IDevice device, string status)
		{
			PrintLine(String.Format(" {0} ({1} {2} {3} {4} {5})", device.Name, device.FriendlyModel, device.OperatingSystem, device.OperatingSystemVersion, device.SerialNumber, status));
		}

		/// <summary>
		/// A device name in the parameter replaces _deviceName for later commands as well. Offline
		/// and disabled devices are included so they can be enabled.
		/// </summary>
		private static void Enable(string deviceName)
		{
			if (!String.IsNullOrEmpty(deviceName))
				SetDevice(deviceName);

			var devices = GetDevices(DeviceOperatingSystem.Auto, true, true).ToArray();

			if (devices.Length == 0)
				throw new CliException("DeviceNotFound", "No devices found to enable.");

			foreach (var device in devices)
			{
				_api.EnableDevice(device);
				PrintDeviceLine(device, "Enabled");
			}
		}

		/// <summary>
		/// Disabled devices are excluded, so with a named device that is already disabled
		/// GetOneDevice throws DeviceInaccessible.
		/// </summary>
		private static void Disable(string deviceName)
		{
			if (!String.IsNullOrEmpty(deviceName))
				SetDevice(deviceName);

			var devices = GetDevices(DeviceOperatingSystem.Auto, true, false).ToArray();

			if (devices.Length == 0)
				throw new CliException("DeviceNotFound", "No devices found to disable.");

			foreach (var device in devices)
			{
				_api.DisableDevice(device);
				PrintDeviceLine(device, "Disabled");
			}
		}

		/// <summary>
		/// -uninstallall and -reboot directly after -reset map to true, and their absence to null
		/// rather than false. A failure on one device is printed and the loop goes on to the next
		/// device.
		/// </summary>
		private static void Reset(Queue<CommandOption> options)
		{
			var allOptions = GetAndRemoveArguments(options, "-uninstallall", "-reboot");
			var uninstallAll = allOptions.ContainsKey("-uninstallall") ? true : (bool?)null;
			var reboot = allOptions.ContainsKey("-reboot") ? true : (bool?)null;
			var devices = GetDevices();

			foreach (var device in devices)
			{
				try
				{
					// Wait wraps failures in AggregateException; GetBaseException below unwraps
					// them for a readable message.
					Hub.ResetDevice(device.Id, uninstallAll, reboot).Wait();
					PrintLine(string.Format("Device {0} reset.", device.Name));
				}
				catch (Exception ex)
				{
					var inner = ex.GetBaseException();
					PrintLine("Error reseting device. {0}", inner.Message);
				}
			}
		}

		// Turn USB port on/off
		private static void UsbHubPortMode(Queue<CommandOption> options, String stateName)
		{
			// With a device set, the state is applied to that device's port, offline devices
			// included. Otherwise -usbhub and -usbhubport must directly follow. Errors, including
			// a missing required argument, are printed rather than ending the run. When a device
			// is set, any following -usbhub options stay in the queue.
			EnsureSingleOperation("UsbHubPortMode");
			var device = IsDevicePresent() ? GetOneDevice(DeviceOperatingSystem.Auto, true) : null;
			var state = UsbHubPortStateResolver.FromName(stateName, "state");

			try
			{
				if (device != null)
				{
					Hub.UsbHubSetDeviceState(device.Id, state).Wait();
					PrintLine("The usb port has been updated.");
					return;
				}

				var usbOptions = GetAndRemoveArguments(options, "-usbhub", "-usbhubport");
				var hubSerial = RequireStringArgument(usbOptions, "-usbhub");
				var usbHubPort = RequireIntArgument(usbOptions, "-usbhubport");

				Hub.UsbHubSetDeviceState(hubSerial, usbHubPort, state).Wait();
				PrintLine("The usb port has been updated.");
			}
			catch (Exception ex)
			{
				var baseEx = ex.GetBaseException();
				PrintLine("Error updating usb port. {0}", baseEx.Message);
			}
		}

		// Reboot USB Hub
		private static void UsbHubReboot(Queue<CommandOption> options, String usbHubSerialNumber)
		{
			// Blocks until the hub confirms the reboot; the parameter is the hub's serial number.
			Hub.UsbHubReboot(usbHubSerialNumber).Wait();
		}

		/// <summary>
		/// With -format, every port entry of every hub is flattened into one export. Otherwise a
		/// tree is printed, with one line per gateway, hub and port. Either way, -o redirects the
		/// result to a file.
		/// </summary>
		private static void Gateways(Queue<CommandOption> options)
		{
			var gateways = Hub.GatewayList().Result;

			var reportArguments = GetAndRemoveArguments(options, "-format", "-o");
			if (reportArguments.ContainsKey("-format"))
			{
				var hubs = gateways.Where(t => t.UsbHubList != null)
					.SelectMany(t => t.UsbHubList)
					.Where(t => t.Devices != null)
					.SelectMany(t => t.Devices)
					.ToArray();

				var s = SerializeExport(reportArguments, hubs);
				FileOrConsole(reportArguments, s);
				return;
			}

			var builder = new StringBuilder();
			foreach (var gateway in gateways)
			{
				// A gateway without a public address is shown as local.
				builder.AppendFormat("Gateway: {0} ({1}:{2})\n", gateway.PairingRequest.Name, gateway.PairingRequest.PublicAddress ?? "local", gateway.PairingRequest.PublicPort);
				if (gateway.UsbHubList != null)
				{
					foreach (var hub in gateway.UsbHubList)
					{
						if (hub.IsErrored)
						{
							builder.AppendFormat("\tUsb Hub: {0} (error: {1})\n", hub.SerialNumber, hub.ErrorMessage);
						}
						else
						{
							builder.AppendFormat("\tUsb Hub: {0} (firmware: {1}, 5volt: {2}, uptime: {3})\n", hub.SerialNumber, hub.Firmware, hub.FiveVoltNow, hub.Uptime);
							if (hub.Devices != null)
							{
								foreach (var device in hub.Devices.OrderBy(t => t.UsbHubPortNumber))
								{
									builder.AppendFormat("\t\tPort {0} (state: {1}", device.UsbHubPortNumber, device.State);
									switch (device.State)
									{
										case UsbHubPortState.NoDevice:
											builder.AppendFormat(")\n");
											break;
										case UsbHubPortState.Locked:
											builder.AppendFormat(", charge time: {0}, charging profile: {1}, amperage: {2})\n", device.ChargingTime, device.ChargingProfile, device.Milliamps);
											break;
										case UsbHubPortState.Device:
											builder.AppendFormat(", serial number: {0}, amperage: {1})\n", device.SerialNumber ?? "{none}", device.Milliamps);
											break;
									}
								}
							}
						}
					}
				}
			}

			FileOrConsole(reportArguments, builder.ToString());
		}

		/// <summary>
		/// Finds the user by GUID ID or by user name and throws if none matches. It then consumes
		/// the -details, -usage, -history and -password options that directly follow, in order,
		/// stopping at the first other option. -usage and -history taken here are scoped to this
		/// user and never reach the global handlers.
		/// </summary>
		private static void User(CommandOption userCommand, Queue<CommandOption> options)
		{
			var userId = userCommand.Parameter;
			if (String.IsNullOrWhiteSpace(userId))
				throw new ArgumentNullException("user", "Invalid user identifier. Either email or user ID guid must be given.");

			EnsureConnection();

			Guid guid;
			IUser[] users;
			string searchMode;
			if (Guid.TryParse(userId, out guid))
			{
				users = _api.Hub.QueryUsers(
					new[] { QueryCriteria.Equal("Id", guid) },
					null)
					.Result;
				searchMode = "ID";
			}
			else
			{
				users = _api.Hub.QueryUsers(
					new[] { QueryCriteria.Equal("UserName", userId) },
					null)
					.Result;
				searchMode = "Email";
			}

			// A null query result is treated as an empty list, so it leads to the not-found error
			// rather than a null reference.
			var user = (users ?? new IUser[0]).FirstOrDefault();
			if (user == null)
				throw new ArgumentOutOfRangeException("user", String.Format("Unable to locate user with {0} of '{1}'", searchMode, userId));

			while (options.Count > 0)
			{
				var option = options.Peek();
				Action<IUser, CommandOption, Queue<CommandOption>> handler = null;
				switch (option.Command.ToLowerInvariant())
				{
					case "-details":
						handler = UserDetails;
						break;
					case "-usage":
						handler = UserUsage;
						break;
					case "-history":
						handler = UserHistory;
						break;
					case "-password":
						handler = UserPassword;
						break;
				}
				if (handler == null)
					break;
				option = options.Dequeue();
				handler(user, option, options);
			}
		}

		/// <summary>
		/// Defaults to the list format, so a single user prints as labelled fields unless -format
		/// is given.
		/// </summary>
		private static void UserDetails(IUser user, CommandOption command, Queue<CommandOption> options)
		{
			var reportArguments = GetAndRemoveArguments(options, "-format", "-o");

			var info = new UserExport(user);
			var s = SerializeExport(reportArguments, new[] { info }, "list");
			FileOrConsole(reportArguments, s);
		}

		private static void UserUsage(IUser user, CommandOption command, Queue<CommandOption> options)
		{
			Dictionary<String, CommandOption> export;
			var req = GetHistoryRequest(options, out export, userId: user.Id);
			ExportUsage(export, req);
		}

		private static void UserHistory(IUser user, CommandOption command, Queue<CommandOption> options)
		{
			Dictionary<String, CommandOption> export;
			var req = GetHistoryRequest(options, out export, userId: user.Id);
			ExportHistory(export, req);
		}

		/// <summary>
		/// The option's parameter is the new password, sent together with the user; a failure
		/// prints the server's message.
		/// </summary>
		private static void UserPassword(IUser user, CommandOption command, Queue<CommandOption> options)
		{
			var result = _api.Hub.UpdateUser(user, command.Parameter).Result;
			PrintLine(result.IsSuccess ? "Successfully updated password." : result.Message);
		}

		/// <summary>
		/// Reads the CSV file into user export records and sends them to the server in one call,
		/// printing each line the server returns.
		/// </summary>
		private static void ImportUsers(string file)
		{
			if (!File.Exists(file))
				throw new FileNotFoundException(String.Concat("File not found: '", file, "'"));

			EnsureConnection();
			var csv = File.ReadAllText(file);

			// 2. Deserialize into user exports
			var objs = Csv.Deserialize<UserExport>(csv);

			// 3. Send array to server.
			var result = _api.Hub.UserImport(objs.Cast<IUserExport>().ToArray()).Result;
			if (result != null && result.Data != null)
			{
				foreach (var line in result.Data)
					PrintLine(line);
			}
			PrintLine("User import complete.");
		}

		/// <summary>
		/// The parameter is the output file; when blank, the export is printed. Only -format is
		/// taken from the queue here, and the default is CSV.
		/// </summary>
		private static void ExportUsers(CommandOption exportCommand, Queue<CommandOption> options)
		{
			EnsureConnection();
			var file = exportCommand.Parameter;

			// 1. Query server for users
			var result = _api.Hub.UserExport().Result;
			if (!result.IsSuccess)
			{
				PrintLine("Error: " + result.Message);
				return;
			}

			var arguments = GetAndRemoveArguments(options, "-format");

			var exportString = SerializeExport(arguments, result.Data);

			// 3. Save to file.
			if (String.IsNullOrWhiteSpace(file))
				PrintLine(exportString);
			else
				File.WriteAllText(file, exportString);
		}

		private static void PrintApiToken()
		{
			EnsureConnection();
			PrintLine(_api.Hub.GetMyApiToken(false).Result);
		}

		/// <summary>
		/// Installs the app and opens a viewer with autoconnect on. With no device named, the app
		/// is resolved first and its OS picks the device, since GetApp does not filter by device OS
		/// when the device is null.
		/// </summary>
		private static void Run(String appName)
		{
			EnsureConnection();
			EnsureSingleOperation("Run");
			var device = GetSpecifiedDevice();
			var app = GetApp(appName, device);

			if (device == null)
				device = GetOneDevice(app.OperatingSystem);

			InstallApplicationCore(device, app);
			_autoconnect = true;
			ConnectViewer(device, app);
			// Resets the flag so that later viewer commands do not inherit the automatic
			// connection.
			_autoconnect = false;

		}

		private static void ConnectViewer(String app)
		{
			EnsureSingleOperation("ConnectViewer");
			var device = GetOneDevice();
			ConnectViewer(device, GetApp(app, device));
		}

		private static void AutoConnectViewer(String app)
		{
			_autoconnect = true;
			ConnectViewer(app);
			_autoconnect = false;
		}

		/// <summary>
		/// Refuses a device retained by another user. When -client is unset, the web viewer is used
		/// on Mono and the desktop viewer elsewhere; web and https pick the web viewer, desktop
		/// picks the desktop viewer, and any other value is an error.
		/// </summary>
		private static void ConnectViewer(IDevice device, IApplication app)
		{
			EnsureConnection();

			if (device.RetainedById != null)
			{
				if (!_session.User.Id.Equals(device.RetainedById))
				{
					PrintLine("The device has been retained by another user.");
					return;
				}
			}

			if (string.IsNullOrEmpty(_client))
			{
				if (Platform.IsMono)
				{
					ConnectWebViewer(device, app);
				}
				else
				{
					ConnectDesktopViewer(device, app);
				}
			}
			else if (_client == "web" || _client == "https")
			{
				ConnectWebViewer(device, app);
			}
			else if (_client == "desktop")
			{
				ConnectDesktopViewer(device, app);
			}
			else
				throw new CliException("InvalidOption", "\"{0}\" is not a valid value for the -client parameter", _client);
		}

		/// <summary>
		/// Unset or web gives http, and https gives https. Host, IDs and an access token derived
		/// from the session token are URL-encoded into the launch URL, which Process.Start hands to
		/// the system's handler.
		/// </summary>
		private static void ConnectWebViewer(IDevice device, IApplication app)
		{
			string protocol;
			if (string.IsNullOrEmpty(_client) || (_client == "web"))
			{
				protocol = "http";
			}
			else if (_client == "https")
			{
				protocol = "https";
			}
			else
				throw new CliException("InvalidOption", "\"{0}\" is not a valid value for the -client parameter", _client);

			var host = HttpUtility.UrlEncode(_host);
			var deviceId = HttpUtility.UrlEncode(device.Id.ToString());
			var appId = HttpUtility.UrlEncode(app.Id.ToString());
			var accessToken = HttpUtility.UrlEncode(_api.CreateAccessTokenForSessionToken(_session.SessionToken));

			var url = string.Format("{0}://{1}/Device/LaunchViewer?deviceId={2}&applicationId={3}&accessToken={4}", protocol, host, deviceId, appId, accessToken);

			if (_nativeAutomation)
				url += "&useNativeAutomation=true";

			PrintLine("Running {0} on {1}", app.DisplayName, device.FriendlyModel);

			if (_debug)
				PrintLine("Launching " + url);

			Process.Start(url);
		}

		/// <summary>
		/// Needs a registered URL scheme handler. The hub address, application ID and session token
		/// are URL-encoded, while the GUID device ID and the port number are safe as they are.
		/// Optional keys are added only when their settings are on.
		/// </summary>
		private static void ConnectDesktopViewer(IDevice device, IApplication app)
		{
			if (!IsDesktopViewerInstalled())
			{
				PrintLine("Trust must be installed to view devices.");
				return;
			}

			// SessionToken needs escaped, else '+' gets turned into ' ' at the url handler.
			var dictionary = new Dictionary<String, String>();
			dictionary["deviceId"] = device.Id.ToString();
			dictionary["hubAddress"] = HttpUtility.UrlEncode(_host + ":" + HubPort);
			dictionary["remotePort"] = app.RemotePort.ToString();
			dictionary["applicationId"] = HttpUtility.UrlEncode(app.Id.ToString());
			dictionary["sessionToken"] = HttpUtility.UrlEncode(_session.SessionToken);
			if (_scale != null)
				dictionary["scale"] = _scale.Value.ToString();
			if (!String.IsNullOrWhiteSpace(_orientation))
				dictionary["orientation"] = _orientation;
			if (_autoconnect)
				dictionary["autoconnect"] = "true";
			if (_debug)
				dictionary["debug"] = "true";
			if (_debugwait)
				dictionary["debugwait"] = "true";
			if (_nativeAutomation)
				dictionary["nativeautomation"] = "true";

			var queryString = string.Join("&", dictionary.Select(k => k.Key + "=" + k.Value));
			var url = "airstream://launchApp?" + queryString;

			PrintLine("Running {0} on {1}", app.DisplayName, device.FriendlyModel);
			if (_debug)
				PrintLine("Launching " + url);

			Process.Start(url);
		}

		/// <summary>
		/// Always false on Mono. On Windows it checks for the class root key with a URL Protocol
		/// value, which is how custom URL schemes are registered.
		/// </summary>
		private static bool IsDesktopViewerInstalled()
		{
			if (Platform.IsMono)
				return false;
			using (var key = Registry.ClassesRoot.OpenSubKey("airstream"))
			{
				if (key == null)
					return false;

				if (key.GetValue("URL Protocol") == null)
					return false;
				return true;
			}
		}

		/// <summary>
		/// decimal.Parse throws FormatException on bad input, which is not a CliException, so
		/// -continue does not cover it.
		/// </summary>
		private static void Scale(string percent)
		{
			_scale = decimal.Parse(percent);
		}

		private static void Orientation(string orientation)
		{
			_orientation = orientation;
		}

		private static void NativeAutomation()
		{
			_nativeAutomation = true;
		}

		private static void Client(string client)
		{
			_client = client;
		}

		/// <summary>
		/// The sub-options shared by history and usage reports; they must directly follow the
		/// report command.
		/// </summary>
		private static Dictionary<string, CommandOption> GetAndRemoveReportArguments(Queue<CommandOption> options)
		{
			return GetAndRemoveArguments(options, "-o", "-from", "-to", "-days", "-timezone", "-format");
		}

		/// <summary>
		/// Sets RequireDevice on the request; -device, when given, narrows the report to that
		/// device.
		/// </summary>
		private static void ExportAllHistory(Queue<CommandOption> options)
		{
			EnsureConnection();
			Dictionary<String, CommandOption> arguments;
			var req = GetHistoryRequest(options, out arguments, requireDevice: true);
			ExportHistory(arguments, req);
		}

		/// <summary>
		/// Adds one date column per requested time zone to each entry before serialising; with no
		/// -timezone, no columns are added.
		/// </summary>
		private static void ExportHistory(Dictionary<String, CommandOption> arguments, IEventHistoryRequest request)
		{
			EnsureConnection();
			var history = _api.GetEventHistory(request).Events;

			DateTimeZone[] tz;
			var options = GetReportFlattenDefinition(arguments, out tz);

			foreach (var entry in history)
				entry.DateAugmented = GetReportDateTimes("Date", entry.Date, tz);

			var s = SerializeExport(arguments, options, history);
			FileOrConsole(arguments, s);
		}

		/// <summary>
		/// Like ExportAllHistory, but for usage summaries, and refused in bulk mode.
		/// </summary>
		private static void ExportAllUsage(Queue<CommandOption> options)
		{
			EnsureConnection();
			EnsureSingleOperation("ExportAllUsage");
			Dictionary<String, CommandOption> arguments;
			var req = GetHistoryRequest(options, out arguments, requireDevice: true);
			ExportUsage(arguments, req);
		}

		private static void ExportUsage(Dictionary<String, CommandOption> arguments, IEventHistoryRequest request)
		{
			EnsureConnection();
			var usageSummaries = _api.GetDeviceUsageSummary(request);

			DateTimeZone[] tz;
			var options = GetReportFlattenDefinition(arguments, out tz);

			foreach (var entry in usageSummaries)
			{
				// Each summary gets start and end columns for every zone, so two zones add four
				// columns.
				entry.StartDateAugmented = GetReportDateTimes("Start Date", entry.StartDate, tz);
				entry.EndDateAugmented = GetReportDateTimes("End Date", entry.EndDate, tz);
			}

			var s = SerializeExport(arguments, options, usageSummaries);
			FileOrConsole(arguments, s);
		}

		private static String SerializeExport<T>(Dictionary<String, CommandOption> arguments, T[] objs, String defaultFormat = "csv")
		{
			return SerializeExport(arguments, null, objs, defaultFormat);
		}

		/// <summary>
		/// The format comes from -format, or from defaultFormat when -format is absent. csv and
		/// list honour flatDef; json does not use it. Any other format throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private static String SerializeExport<T>(Dictionary<String, CommandOption> arguments, Dictionary<String, String[]> flatDef, T[] objs, String defaultFormat = "csv")
		{
			var format = arguments.ContainsKey("-format") ? arguments["-format"].Parameter : defaultFormat;
			switch (format.ToLowerInvariant())
			{
				case "csv":
					return Csv.Serialize(objs, flatDef);
				case "json":
					return JsonConvert.SerializeObject(objs, Formatting.Indented);
				case "list":
					return SerializeList(objs, flatDef);
				default:
					throw new ArgumentOutOfRangeException("options", "Unknown format requested: '" + format + "'");
			}
		}

		/// <summary>
		/// Prints "No items." for an empty array. Item headers appear only when there are several
		/// items, and a blank line separates items: with three items, blank lines follow items 1
		/// and 2, not item 3.
		/// </summary>
		private static String SerializeList<T>(T[] objs, Dictionary<String, String[]> flatDef)
		{
			if (objs.Length == 0)
				return "No items.";

			var properties = Csv.GetSerializeProperties(typeof(T), flatDef);
			var multiple = objs.Length > 1;
			var sb = new StringBuilder();
			var itemCount = 1;
			foreach (var obj in objs)
			{
				if (multiple)
					sb.AppendLine("Item " + itemCount++);
				foreach (var p in properties)
					sb.AppendLine(String.Format("\t{0}:\t{1}", p.DisplayName, Csv.GetPropertyValue(obj, p, false)));

				if (multiple && itemCount <= objs.Length)
					sb.AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns null when no zones were requested. Otherwise it maps "name (zone ID)" to the
		/// date converted into each zone; Instant.FromDateTimeUtc requires a date of UTC kind.
		/// </summary>
		private static Dictionary<String, Object> GetReportDateTimes(String name, DateTime date, DateTimeZone[] tz)
		{
			if (tz == null)
				return null;
			return tz.ToDictionary(t => String.Format("{0} ({1})", name, t.Id),
				t => (Object)Instant.FromDateTimeUtc(date).InZone(t).ToDateTimeUnspecified());
		}

		/// <summary>
		/// On Mono, the zone ID is the target of the /etc/localtime link with the zoneinfo prefix
		/// removed. Elsewhere, the system's local zone is mapped to a TZDB ID. Failures ask for an
		/// explicit zone instead.
		/// </summary>
		private static DateTimeZone GetLocalDateTimeZone()
		{
			var provider = TzdbDateTimeZoneSource.Default;
			var cache = new DateTimeZoneCache(provider);

			if (Platform.IsMono)
			{
				var localTz = Platform.ReadLink("/etc/localtime");
				if (localTz == null || !localTz.StartsWith("/usr/share/zoneinfo/"))
					throw new Exception("Couldn't determine local timezone.");

				var tzInfo = localTz.Substring("/usr/share/zoneinfo/".Length);
				var zone = cache.GetZoneOrNull(tzInfo);
				if (zone == null)
					throw new CliException("MissingTimeZone", "Unable to determine local timezone for '{0}', use the explicit timezone instead.", tzInfo);
				return zone;
			}
			else
			{
				var mapped = provider.MapTimeZoneId(TimeZoneInfo.Local);
				if (mapped == null)
					throw new CliException("MissingTimeZone", "Unable to determine local timezone for '{0}', use the explicit timezone instead.", TimeZoneInfo.Local);
				var tzDateTimeZone = cache.GetZoneOrNull(mapped);
				if (tzDateTimeZone == null)
					throw new CliException("MissingTimeZone", "Unable to determine local timezone for '{0}', use the explicit timezone instead.", TimeZoneInfo.Local);
				return tzDateTimeZone;
			}
		}

		/// <summary>
		/// Zone names are separated by spaces, with local meaning the machine's zone, and
		/// duplicates are removed by ID, keeping the first. The result maps each augmented property
		/// to one column name per zone; for example, "UTC Europe/Paris" gives Date (UTC) and Date
		/// (Europe/Paris). An unknown zone throws NullReferenceException.
		/// </summary>
		private static Dictionary<String, String[]> GetReportFlattenDefinition(Dictionary<String, CommandOption> arguments, out DateTimeZone[] tz)
		{
			if (!arguments.ContainsKey("-timezone"))
			{
				tz = null;
				return null;
			}

			var zoneNames = arguments["-timezone"].Parameter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var provider = TzdbDateTimeZoneSource.Default;
			var cache = new DateTimeZoneCache(provider);

			tz = zoneNames.Select(t =>
			{
				if (string.Equals(t, "local", StringComparison.InvariantCultureIgnoreCase))
					return GetLocalDateTimeZone();
				var zone = cache.GetZoneOrNull(t);
				if (zone == null)
					throw new NullReferenceException("Unable to find timezone '" + t + "'");
				return zone;
			}).GroupBy(t => t.Id).Select(t => t.First()).ToArray();

			return new Dictionary<string, string[]>
			{
				{
					"StartDateAugmented", tz.Select(t => String.Format("Start Date ({0})", t.Id)).ToArray()
				},
				{
					"EndDateAugmented", tz.Select(t => String.Format("End Date ({0})", t.Id)).ToArray()
				},
				{
					"DateAugmented", tz.Select(t => String.Format("Date ({0})", t.Id)).ToArray()
				}
			};
		}


		/// <summary>
		/// With -o, the text is written to that file and confirmed; write errors become a
		/// CliException. Without -o, the text is printed.
		/// </summary>
		private static void FileOrConsole(Dictionary<String, CommandOption> arguments, String s)
		{
			var filePath = arguments.ContainsKey("-o") ? arguments["-o"].Parameter : null;
			if (filePath != null)
			{
				try
				{
					File.WriteAllText(filePath, s);
				}
				catch (Exception ex)
				{
					throw new CliException("IOError", "Unable to write file '{0}' because {1}", filePath, ex.Message);
				}
				PrintLine("File written.");
			}
			else
			{
				PrintLine(s);
			}
		}

		/// <summary>
		/// -days N starts at local midnight today minus N-1 days, so 1 means today only and 7
		/// starts six days back; it leaves ToDate unset and overrides -from and -to. A device named
		/// with -device overrides the deviceId argument.
		/// </summary>
		private static IEventHistoryRequest GetHistoryRequest(Queue<CommandOption> options,
			out Dictionary<string,
			CommandOption> arguments,
			Guid? userId = null, Guid? deviceId = null, Guid? applicationId = null , bool requireUser = false, bool requireDevice = false, bool requireApplication = false)
		{
			arguments = GetAndRemoveReportArguments(options);

			// Uses single-device lookup even in bulk mode, so _deviceName must name one device
			// here, not act as a pattern.
			var device = _deviceName == null ? null : GetOneDevice();

			DateTime? from = null;
			DateTime? to = null;

			if (arguments.ContainsKey("-days"))
			{
				var days = ParseInt(arguments["-days"]);
				var now = DateTime.Now;
				// Unlike ParseDate, this start date stays in local time and is not converted to
				// UTC.
				from = new DateTime(now.Year, now.Month, now.Day);
				from = from.Value.AddDays(-days + 1);
			}
			else
			{
				if (arguments.ContainsKey("-from"))
					from = ParseDate(arguments["-from"]);
				if (arguments.ContainsKey("-to"))
					to = ParseDate(arguments["-to"]);
			}

			var request = ServiceObjectFactory.New<IEventHistoryRequest>();
			request.FromDate = from;
			request.ToDate = to;
			request.InvolvesUserId = userId;
			request.DeviceId = deviceId;
			request.ApplicationId = applicationId;
			request.RequireUser = requireUser;
			request.RequireDevice = requireDevice;
			request.RequireApplication = requireApplication;

			if (device != null)
				request.DeviceId = device.Id;

			return request;
		}

		/// <summary>
		/// Prints every TZDB zone ID, in the form -timezone accepts.
		/// </summary>
		private static void Timezones()
		{
			foreach (var s in TzdbDateTimeZoneSource.Default.GetIds())
				PrintLine(s);
		}
	}
}
