using System;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration objects for Hub applications.
	/// </summary>
	public static class AirStreamHubConfiguration
	{
		/// <summary>
		/// Each Lazy below uses the default thread-safe mode, which caches an exception from its
		/// factory. A bad or missing value therefore fails on every access, not only the first.
		/// </summary>
		private static readonly AirStreamConfiguration _config;

		private static readonly Lazy<int> _hubPort;

		private static readonly Lazy<string> _hubAddress;

		private static readonly Lazy<bool> _debugHubLeak;

		private static readonly Lazy<int> _deviceIdleTimeoutMinutes;

		static AirStreamHubConfiguration ()
		{
			_config = AirStreamConfiguration.Default;

			// int.Parse throws a FormatException on the first read of Port if HubPort is not an
			// integer, and that exception is cached.
			_hubPort = new Lazy<int> (() => int.Parse (_config.GetRequiredString ("HubPort")));
			_hubAddress = new Lazy<string> (() => _config.GetRequiredString ("HubAddress"));
			_debugHubLeak = new Lazy<bool> (() => _config.GetBool ("Debug.HubLeak"));
			// The default of 30 minutes applies only when the key is absent.
			_deviceIdleTimeoutMinutes = new Lazy<int> (() => _config.GetInt ("DeviceIdleTimeoutMinutes", 30));
		}

		/// <summary>
		///     Gets the IP address of the Hub to which the current process can and should communicate.
		/// </summary>
		public static string Address { get { return _hubAddress.Value; } }

		/// <summary>
		///     Gets the port of the Hub to which the current process can and should communicate.
		/// </summary>
		public static int Port { get { return _hubPort.Value; } }

		public static bool DebugLeak { get { return _debugHubLeak.Value; } }

		/// <summary>
		///     The amount of time in minutes that a device may sit idle before the Hub removes its Gateway/Display association
		/// </summary>
		/// <remarks>
		///     Defaults to 30 minutes.
		/// </remarks>
		public static int DeviceIdleTimeoutMinutes { get { return _deviceIdleTimeoutMinutes.Value; } }
	}
}
