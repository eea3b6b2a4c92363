using System;
using System.Linq;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration objects for Gateway applications.
	/// </summary>
	public static class AirStreamGatewayConfiguration
	{
		/// <summary>
		/// Every setting is read from this shared instance on first access of its property and then
		/// kept for the life of the process, so later changes to the configuration are not seen.
		/// </summary>
		private static readonly AirStreamConfiguration _config;

		private static readonly Lazy<int> _logBufferByteSize;

		private static readonly Lazy<string> _gatewayName;

		private static readonly Lazy<string> _publicAddress;

		private static readonly Lazy<int> _publicPort;

		private static readonly Lazy<bool> _traceActivityMonitor;

		static readonly Lazy<string[]> _xcodeLocations;

		private static readonly Lazy<bool> _enableMinicap;
		private static readonly Lazy<string> _listenUnixPath;

		static AirStreamGatewayConfiguration ()
		{
			_config = AirStreamConfiguration.Default;

			// The default is 2*1024*1024 = 2,097,152 bytes for each device.
			_logBufferByteSize = new Lazy<int> (() => _config.GetInt ("Gateway.DeviceLogBufferByteSize", 2*1024*1024));

			_gatewayName = new Lazy<string> (() => _config.GetString ("GatewayName", "Internal Gateway"));

			_publicAddress = new Lazy<string> (() => _config.GetString ("GatewayPublicAddress"));

			_listenUnixPath = new Lazy<string> (() => _config.GetString ("GatewayListenUnixPath"));

			// -1 is returned when GatewayPublicPort is not set, so callers can tell an absent port
			// from a configured one.
			_publicPort = new Lazy<int> (() => _config.GetInt ("GatewayPublicPort", -1));

			_traceActivityMonitor = new Lazy<bool> (() => _config.GetBool ("Gateway.ActivityMonitorTrace"));

			// A comma-separated list, with each entry trimmed of spaces and trailing slashes. For
			// example, " /Applications/Xcode.app/ , /opt/Xcode*.app" gives
			// "/Applications/Xcode.app" and "/opt/Xcode*.app". An empty entry such as "a,,b" stays
			// in the list as an empty string.
			_xcodeLocations =
				new Lazy<string[]> (
					() =>
						_config.GetString ("XCodeLocations", "/Applications/Xcode*.app").Split (',')
							.Select (t => t.Trim ().TrimEnd ('/'))
							.ToArray ()
				);

			_enableMinicap = new Lazy<bool> (() => _config.GetBool ("minicap"));
		}

		/// <summary>
		///     Gets the size of the buffer (in bytes) allocated for logging a single managed device's system log.
		/// </summary>
		public static int DeviceLogBufferByteSize { get { return _logBufferByteSize.Value; } }

		/// <summary>
		///     Gets the display friendly name for the Gateway.
		/// </summary>
		public static string GatewayName { get { return _gatewayName.Value; } }

		/// <summary>
		///     Gets the Remote Public address of where the Gateway can be accessed.
		/// </summary>
		public static string PublicAddress { get { return _publicAddress.Value; } }

		public static int PublicPort { get { return _publicPort.Value; } }

		/// <summary>
		///     Outputs debug trace log entries for the activity monitor subsystem
		/// </summary>
		public static bool TraceActivityMonitor { get { return _traceActivityMonitor.Value; } }

		/// <summary>
		///     Gets the directories where Xcode is expected to be installed.  There can be a wildcard (*) placed at the end
		///     for the directory name for the Xcode version to accommodate multiple possible Xcodes.
		/// </summary>
		public static string[] XcodeLocations { get { return _xcodeLocations.Value; } }

		/// <summary>
		///     Gets whether or not to enable the minicap feature. Defaults to off.
		/// </summary>
		public static bool EnableMinicap { get { return _enableMinicap.Value; } }

		/// <summary>
		///     Gets the Unix Domain socket path which the gateway should listen on.
		/// </summary>
		/// <value>The listen unix path.</value>
		public static string ListenUnixPath { get { return _listenUnixPath.Value; } }
	}
}
